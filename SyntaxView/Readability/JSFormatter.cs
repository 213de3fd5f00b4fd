/*
 * Reformats script text in two passes. Tokenize cuts the text into tokens and records, for each
 * one, whether a line break came before it and which non-comment token preceded it. Format then
 * walks the tokens once and sets bNewLine or bSpace for Write to apply before the next text.
 * iDepth sets the indent, and a stack of open brackets tells blocks, object literals, groups and
 * conditions apart. These fields hold one run's state, so an instance formats one text at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Readability
{
    /// <summary>
    /// Lays out script or JSON one statement or property a line, indented by braces. Strings,
    /// regular-expression literals and comments are copied unchanged.
    /// </summary>
    internal class JSFormatter
    {
        // Words after which a "/" starts a regular expression and "+" or "-" is unary.
        private static readonly string[] ExpressionWords = { "return", "typeof", "case", "do", "else", "in", "of", "instanceof", "new", "delete", "void", "throw", "yield", "await" };
        /// <summary>
        /// The '(' after these words opens a condition: it is spaced from the word, and its ')'
        /// does not end a statement at a line break, so "if (x)" keeps a next-line body beside it.
        /// </summary>
        private static readonly string[] ConditionWords = { "if", "for", "while", "switch", "catch", "with" };
        /// <summary>
        /// Listed longest first, because Array.Find takes the first match: "&gt;&gt;&gt;=" must be
        /// found before "&gt;&gt;&gt;" or "&gt;&gt;".
        /// </summary>
        private static readonly string[] Operators = { ">>>=", "===", "!==", ">>>", "<<=", ">>=", "**=", "...", "=>", "==", "!=", "<=", ">=", "&&", "||", "??", "?.", "++", "--", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "<<", ">>", "**" };

        private StringBuilder sbOut;
        /// <summary>
        /// Marks what goes before the next write, either a line break or a single space; Write
        /// clears both flags.
        /// </summary>
        private bool bNewLine, bSpace;
        private int iDepth;

        /// <summary>
        /// Splits the text into tokens; each carries the value and type of the token before it,
        /// comments skipped. lstNewLine gets, per token, whether a line break preceded it.
        /// </summary>
        internal List<JSToken> Tokenize(string sText, List<bool> lstNewLine)
        {
            List<JSToken> lstTokens = new List<JSToken>();
            JSToken oLast = new JSToken();
            // Set by a '\n' in white space, handed to the next token, then cleared.
            bool bBreak = false;
            int i = 0;
            while (i < sText.Length)
            {
                char c = sText[i];
                char n = (i + 1 < sText.Length) ? sText[i + 1] : '\0';
                if (Char.IsWhiteSpace(c))
                {
                    bBreak |= (c == '\n');
                    i++;
                    continue;
                }
                int iStart = i;
                JSTokenTypes oType;
                if (c == '/' && n == '*')
                {
                    int iEnd = sText.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = (iEnd < 0) ? sText.Length : iEnd + 2;
                    oType = JSTokenTypes.Comment;
                }
                else if (c == '/' && n == '/')
                {
                    while (i < sText.Length && sText[i] != '\n' && sText[i] != '\r') i++;
                    // The loop stopped before the line break, so that break still counts for the
                    // next token.
                    oType = JSTokenTypes.LineComment;
                }
                else if (c == '"' || c == '\'' || c == '`')
                {
                    i = SkipLiteral(sText, i, c);
                    oType = JSTokenTypes.String;
                }
                else if (c == '/' && StartsExpression(oLast.Type, oLast.Value))
                {
                    // Reached only when the last non-comment token starts an expression: after "="
                    // or "return", "/a/g" is one Regex token, while after a name or ')' a "/"
                    // divides.
                    i = SkipLiteral(sText, i, '/');
                    while (i < sText.Length && Char.IsLetter(sText[i])) i++;
                    oType = JSTokenTypes.Regex;
                }
                else if (IsWordChar(c) || (c == '.' && Char.IsDigit(n)))
                {
                    // Numbers take their dots and exponent signs, e.g. 1.5e+3
                    while (i < sText.Length && (IsWordChar(sText[i]) || (Char.IsDigit(c) || c == '.') && (sText[i] == '.'
                        || ((sText[i] == '+' || sText[i] == '-') && (sText[i - 1] == 'e' || sText[i - 1] == 'E'))))) i++;
                    // The loop joins dots and exponent signs only when the token began with a
                    // digit or '.', so "1.5e+3" is one word but "a.b" is three tokens.
                    oType = JSTokenTypes.Word;
                }
                else if ("{}()[];,".IndexOf(c) >= 0)
                {
                    i++;
                    oType = (c == '{') ? JSTokenTypes.OpenBlock : (c == '}') ? JSTokenTypes.CloseBlock
                        : (c == '(' || c == '[') ? JSTokenTypes.OpenParen : (c == ')' || c == ']') ? JSTokenTypes.CloseParen
                        : (c == ';') ? JSTokenTypes.Semicolon : JSTokenTypes.Comma;
                }
                else
                {
                    // No match in the list gives a one-character operator, such as "=" or "?".
                    string sOp = Array.Find(Operators, o => String.CompareOrdinal(sText, i, o, 0, o.Length) == 0);
                    i += (sOp == null) ? 1 : sOp.Length;
                    oType = JSTokenTypes.Operator;
                }
                JSToken oToken = new JSToken();
                oToken.Value = sText.Substring(iStart, i - iStart);
                oToken.Type = oType;
                oToken.PreviousValue = oLast.Value;
                oToken.PreviousType = oLast.Type;
                lstTokens.Add(oToken);
                lstNewLine.Add(bBreak);
                bBreak = false;
                // Comments never become the previous token, so the regex test and the Previous
                // fields look past them.
                if (oType != JSTokenTypes.Comment && oType != JSTokenTypes.LineComment) oLast = oToken;
            }
            return lstTokens;
        }

        private static bool IsWordChar(char c)
        {
            return Char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '\\';
        }

        // Returns the index after a quoted or /regex/ literal starting at i; escapes and
        // [classes] are skipped, and a line break ends any but a template literal.
        private static int SkipLiteral(string sText, int i, char cQuote)
        {
            bool bClass = false;
            for (i++; i < sText.Length; i++)
            {
                char c = sText[i];
                // A backslash passes over the next character; inside a regex character class a '/'
                // does not end the literal, as in "/[/]/".
                if (c == '\\') i++;
                else if (c == '\n' && cQuote != '`') return i;
                else if (cQuote == '/' && (c == '[' || c == ']')) bClass = (c == '[');
                else if (c == cQuote && !bClass) return i + 1;
            }
            return sText.Length;
        }

        // True when the token ends nothing a value could follow: what comes next starts an
        // expression, so "/" opens a regular expression and "+"/"-" is unary.
        private static bool StartsExpression(JSTokenTypes oType, string sValue)
        {
            // For example, "return /x/" starts a regex while "a / b" divides, and after "i++" a
            // "/" divides too; brackets, braces, ';' and ',' fall through to true.
            switch (oType)
            {
                case JSTokenTypes.Word: return Array.IndexOf(ExpressionWords, sValue) >= 0;
                case JSTokenTypes.String:
                case JSTokenTypes.Regex:
                case JSTokenTypes.CloseParen: return false;
                case JSTokenTypes.Operator: return sValue != "++" && sValue != "--";
            }
            return true;
        }

        private void Write(string s)
        {
            if (bNewLine)
            {
                while (sbOut.Length > 0 && sbOut[sbOut.Length - 1] == ' ') sbOut.Length--;
                // Trailing spaces are dropped before the break, and no break leads the output.
                if (sbOut.Length > 0) sbOut.Append("\r\n");
                sbOut.Append(' ', 4 * iDepth);
            }
            else if (bSpace && sbOut.Length > 0 && sbOut[sbOut.Length - 1] != ' ')
            {
                sbOut.Append(' ');
            }
            bNewLine = bSpace = false;
            sbOut.Append(s);
        }

        public string Format(string sText)
        {
            List<bool> lstNewLine = new List<bool>();
            List<JSToken> lstTokens = Tokenize(sText, lstNewLine);
            // Per open brace or bracket: its kind ('{' block, 'o' object literal, '(' or '[' group,
            // 'c' the condition of if/for/while...) and the enclosing open "?" count and case state.
            Stack<(char Kind, int Ternary, bool InCase)> stkOpen = new Stack<(char, int, bool)>();
            // Open "?" count; whether lines under a case label are indented; a case label is pending
            int iTernary = 0;
            bool bInCase = false, bCase = false;
            // Kind of the group last closed by ')' or ']'; 'c' means a condition just ended.
            char cClosed = ' ';
            sbOut = new StringBuilder();
            bNewLine = bSpace = false;
            iDepth = 0;

            for (int ix = 0; ix < lstTokens.Count; ix++)
            {
                JSToken t = lstTokens[ix];
                JSToken oNext = (ix + 1 < lstTokens.Count) ? lstTokens[ix + 1] : null;
                string v = t.Value, sPrev = t.PreviousValue;
                JSTokenTypes oPrev = t.PreviousType;
                char cOpen = (stkOpen.Count > 0) ? stkOpen.Peek().Kind : ' ';
                // Also drives the break rule below: "a = 1" and "b = 2" on separate source lines
                // stay on separate lines, but only at top level or directly in a block.
                bool bValueBefore = oPrev == JSTokenTypes.Word || oPrev == JSTokenTypes.String || oPrev == JSTokenTypes.Regex;

                // A line break in the source between two values ends a statement without ';'
                if (lstNewLine[ix] && (t.Type == JSTokenTypes.Word || t.Type == JSTokenTypes.String) && (bValueBefore
                    || (oPrev == JSTokenTypes.CloseParen && cClosed != 'c')) && (cOpen == '{' || cOpen == ' '))
                    bNewLine = true;

                switch (t.Type)
                {
                    case JSTokenTypes.Comment:
                    case JSTokenTypes.LineComment:
                        // A comment keeps its own line if the source gave it one; a line comment
                        // always ends its line, or the next token would fall inside it.
                        bool bOwnLine = lstNewLine[ix] || bNewLine || sbOut.Length == 0;
                        bNewLine = bOwnLine;
                        bSpace = true;
                        Write(v);
                        bNewLine = bOwnLine || t.Type == JSTokenTypes.LineComment;
                        bSpace = true;
                        break;
                    case JSTokenTypes.Word:
                    case JSTokenTypes.String:
                    case JSTokenTypes.Regex:
                        // A word after a value, ')' or '}' gets a space; after an operator, the
                        // operator has already asked for one.
                        bSpace |= bValueBefore || oPrev == JSTokenTypes.CloseParen || oPrev == JSTokenTypes.CloseBlock;
                        // "default" counts as a label only when ':' follows it.
                        if (t.Type == JSTokenTypes.Word && (v == "case" || (v == "default" && oNext != null && oNext.Value == ":")))
                        {
                            if (bInCase) iDepth--;
                            // A label under an earlier one has just dropped its extra indent, so
                            // labels line up at the switch body's depth.
                            bCase = true;
                            bInCase = false;
                        }
                        Write(v);
                        break;
                    case JSTokenTypes.OpenBlock:
                        bSpace |= oPrev != JSTokenTypes.OpenParen;
                        Write(v);
                        // The brace opens an object literal when it follows '(', ',', the start,
                        // "return" or any operator but "=>"; after ')' or "=>" it opens a block.
                        bool bObject = oPrev == JSTokenTypes.OpenParen || oPrev == JSTokenTypes.Comma || oPrev == JSTokenTypes.None
                            || (oPrev == JSTokenTypes.Operator && sPrev != "=>") || sPrev == "return";
                        // The outer ternary count and case state are saved and reset, so a ':'
                        // inside is judged on its own level.
                        stkOpen.Push((bObject ? 'o' : '{', iTernary, bInCase));
                        iTernary = 0;
                        bInCase = false;
                        iDepth++;
                        bNewLine = true;
                        break;
                    case JSTokenTypes.CloseBlock:
                        // Only a brace pops; a stray '}' with a group on top leaves the stack
                        // alone.
                        if (cOpen == '{' || cOpen == 'o')
                        {
                            // Under a case label the last case's level closes too: in
                            // "switch(x){case 1:a()}" the '}' takes the depth from 2 back to 0.
                            iDepth -= bInCase ? 2 : 1;
                            (_, iTernary, bInCase) = stkOpen.Pop();
                        }
                        // An empty block stays "{}"
                        bNewLine = ix == 0 || lstTokens[ix - 1].Type != JSTokenTypes.OpenBlock;
                        Write(v);
                        // A break follows unless the next token continues the statement, as in "}
                        // else", "})", "}," or "}()".
                        bNewLine = oNext != null && oNext.Type != JSTokenTypes.Semicolon && oNext.Type != JSTokenTypes.Comma
                            && oNext.Type != JSTokenTypes.CloseParen && oNext.Type != JSTokenTypes.Operator && oNext.Value != "("
                            && oNext.Value != "else" && oNext.Value != "catch" && oNext.Value != "finally";
                        break;
                    case JSTokenTypes.OpenParen:
                        bool bCondition = Array.IndexOf(ConditionWords, sPrev) >= 0;
                        // A '(' is spaced after a condition word or a word like "return" or
                        // "typeof"; a call such as "f(" stays tight.
                        bSpace |= bCondition || Array.IndexOf(ExpressionWords, sPrev) >= 0;
                        Write(v);
                        stkOpen.Push((bCondition ? 'c' : v[0], iTernary, bInCase));
                        iTernary = 0;
                        bInCase = false;
                        break;
                    case JSTokenTypes.CloseParen:
                        // Only a group pops; a stray ')' leaves the stack alone.
                        if (cOpen == '(' || cOpen == '[' || cOpen == 'c')
                            (cClosed, iTernary, bInCase) = stkOpen.Pop();
                        bSpace = false;
                        Write(v);
                        break;
                    case JSTokenTypes.Semicolon:
                    case JSTokenTypes.Comma:
                        bSpace = false;
                        Write(v);
                        // ';' breaks the line in a block, an object literal or at top level, but
                        // inside parens it becomes "; ", as in "for (i = 0; i < n; i++)"; ','
                        // breaks only between object properties, so "[1,2]" becomes "[1, 2]".
                        if (t.Type == JSTokenTypes.Semicolon ? (cOpen == '{' || cOpen == 'o' || cOpen == ' ') : cOpen == 'o') bNewLine = true;
                        else bSpace = true;
                        break;
                    default:
                        // Member access stays tight on both sides, because the next word sees no
                        // value before it.
                        if (v == "." || v == "?.")
                        {
                            bSpace = false;
                            Write(v);
                        }
                        else if (v == "!" || v == "~" || v == "..." || ((v == "++" || v == "--" || v == "+" || v == "-") && StartsExpression(oPrev, sPrev)))
                        {
                            // Prefix operators stay against their operand
                            bSpace |= bValueBefore;
                            // Spaced from a value before it, as in "return -x", but never from its
                            // operand, since nothing asks for a space after it.
                            Write(v);
                        }
                        else if (v == "++" || v == "--")
                        {
                            bSpace = false;
                            Write(v);
                        }
                        else if (v == ":" && bCase)
                        {
                            // Ends a case label: the body starts on a new line one level deeper.
                            bSpace = bCase = false;
                            Write(v);
                            bNewLine = bInCase = true;
                            iDepth++;
                        }
                        else if (v == ":" && iTernary == 0)
                        {
                            // Property name or label
                            bSpace = false;
                            // With no '?' open at this level, ':' follows a property name or
                            // label, so "{a:1}" gives "a: 1".
                            Write(v);
                            bSpace = true;
                        }
                        else
                        {
                            // Binary operators get spaces on both sides, and each ':' closes an
                            // open '?', so "a?b:c" gives "a ? b : c".
                            if (v == "?") iTernary++;
                            if (v == ":") iTernary--;
                            bSpace = true;
                            Write(v);
                            bSpace = true;
                        }
                        break;
                }
            }
            return sbOut.ToString().TrimEnd();
        }
    }
}
