/*
 * Reformats style sheet text in one pass. Characters of the current selector or declaration gather
 * in sbPart and are written to sbOut, indented four spaces per iDepth level, when a brace or ';'
 * ends them. iParens turns braces and semicolons inside parentheses into plain text. For example,
 * "a{color:red}" becomes "a {", "    color: red" and "}" on three lines.
 */
using System;
using System.Text;

namespace Readability
{
    /// <summary>
    /// Lays out a style sheet one selector, property or rule end a line, indented by braces.
    /// Strings and comments are copied unchanged; other runs of white space become one space.
    /// </summary>
    internal class CSSFormatter
    {
        public string Format(string sText)
        {
            StringBuilder sbOut = new StringBuilder();
            StringBuilder sbPart = new StringBuilder();
            int iDepth = 0, iParens = 0;
            for (int i = 0; i < sText.Length; i++)
            {
                char c = sText[i];
                if (c == '/' && i + 1 < sText.Length && sText[i + 1] == '*')
                {
                    // An unclosed comment runs to the end of the text.
                    int iEnd = sText.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    iEnd = (iEnd < 0) ? sText.Length : iEnd + 2;
                    string sComment = sText.Substring(i, iEnd - i);
                    // A comment between rules or properties gets its own line
                    if (sbPart.ToString().Trim().Length == 0)
                    {
                        AppendLine(sbOut, iDepth, sComment);
                        sbPart.Length = 0;
                    }
                    else sbPart.Append(sComment);
                    i = iEnd - 1;
                }
                else if (c == '"' || c == '\'')
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string; an unclosed string stops at the line break.
                    int j = i + 1;
                    while (j < sText.Length && sText[j] != c && sText[j] != '\n') j += (sText[j] == '\\') ? 2 : 1;
                    // Takes in the closing quote or line break; Min keeps the end in range when
                    // the text ends first.
                    j = Math.Min(j + 1, sText.Length);
                    sbPart.Append(sText, i, j - i);
                    i = j - 1;
                }
                else if (Char.IsWhiteSpace(c))
                {
                    if (sbPart.Length > 0 && sbPart[sbPart.Length - 1] != ' ') sbPart.Append(' ');
                }
                else if (iParens > 0 || (c != '{' && c != '}' && c != ';'))
                {
                    // A ';' inside url(data:...;base64,...) ends nothing
                    if (c == '(') iParens++;
                    if (c == ')' && iParens > 0) iParens--;
                    sbPart.Append(c);
                }
                else
                {
                    string sPart = sbPart.ToString().Trim();
                    sbPart.Length = 0;
                    if (c == '{')
                    {
                        // TrimStart turns an empty selector into a bare "{".
                        AppendLine(sbOut, iDepth++, (sPart + " {").TrimStart());
                        continue;
                    }
                    if (sPart.Length > 0)
                    {
                        int iColon = sPart.IndexOf(':');
                        // Applies only inside braces and never at position 0, so a top-level
                        // "a:hover" is untouched, while "color :red" becomes "color: red".
                        if (iDepth > 0 && iColon > 0)
                            sPart = sPart.Substring(0, iColon).TrimEnd() + ": " + sPart.Substring(iColon + 1).TrimStart();
                        AppendLine(sbOut, iDepth, (c == ';') ? sPart + ";" : sPart);
                    }
                    if (c == '}')
                    {
                        // A stray '}' at top level keeps the depth at zero.
                        if (iDepth > 0) iDepth--;
                        AppendLine(sbOut, iDepth, "}");
                    }
                }
            }
            // Text after the last brace or ';' is still written; the final line break is trimmed.
            if (sbPart.ToString().Trim().Length > 0) AppendLine(sbOut, iDepth, sbPart.ToString().Trim());
            return sbOut.ToString().TrimEnd();
        }

        private static void AppendLine(StringBuilder sbOut, int iDepth, string s)
        {
            sbOut.Append(' ', 4 * iDepth).Append(s).Append("\r\n");
        }
    }
}
