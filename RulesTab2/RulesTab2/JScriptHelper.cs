using System.Text.RegularExpressions;

namespace RulesTab2
{
    /// <summary>
    /// Knows how handlers are declared in a JScript.NET rules script.
    /// </summary>
    internal class JScriptHelper
    {
        /// <summary>
        /// Matches the declaration of a handler, e.g. "static function OnBeforeRequest(oSession: Session)".
        /// </summary>
        internal Regex ComposeRegexMatchingSignatureOf(string methodName)
        {
            return new Regex(@"\bstatic\s+function\s+" + Regex.Escape(methodName) + @"\s*\([^)]*\)");
        }
    }
}
