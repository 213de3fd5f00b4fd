namespace Readability
{
    /// <summary>
    /// Kinds of <see cref="JSToken"/> the <see cref="JSFormatter"/> tokenizer produces
    /// </summary>
    internal enum JSTokenTypes
    {
        None,
        Word,
        String,
        Regex,
        Comment,
        LineComment,
        Operator,
        OpenBlock,
        CloseBlock,
        OpenParen,
        CloseParen,
        Semicolon,
        Comma
    }
}
