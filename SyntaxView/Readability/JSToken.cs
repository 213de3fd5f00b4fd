namespace Readability
{
    /// <summary>
    /// Parsed element/ text node
    /// </summary>
    internal class JSToken
    {
        /// <summary>
        /// Gets or sets the Text of this JavaScript token parsed
        /// </summary>
        public string Value
        {
            // Value and PreviousValue stay null, and Type and PreviousType hold the enum's zero
            // value, until they are set.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="JSTokenTypes"/> identifying this JavaScript token parsed
        /// </summary>
        public JSTokenTypes Type
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Text of the previously parsed JavaScript token
        /// </summary>
        public string PreviousValue
        {
            // Each token carries the preceding token's text and type, so this context can be read
            // without the earlier token.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="JSTokenTypes"/> identifying the previously parsed JavaScript token
        /// </summary>
        public JSTokenTypes PreviousType
        {
            get;
            set;
        }
    }
}
