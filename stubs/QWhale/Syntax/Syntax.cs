// Stand-in for the third-party syntax editor control (namespaces QWhale.*): lexers, schemes and
// the code-completion repository, kept as plain holders; the stand-in draws no colours.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using QWhale.Syntax.CodeCompletion;

namespace QWhale.Syntax
{
    [Flags]
    public enum SyntaxOptions
    {
        None = 0
    }

    public class Parser
    {
        public int DefaultState { get; set; }
        public string XmlScheme { get; set; }
        public SyntaxOptions Options { get; set; }
    }

    public class LexStyle
    {
        public Color ForeColor { get; set; }
    }

    public class LexStyles
    {
        private readonly Dictionary<string, LexStyle> styles = new Dictionary<string, LexStyle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The scheme text is not parsed, so a style is made on first request.</summary>
        public LexStyle FindLexStyle(string name)
        {
            LexStyle style;
            if (!styles.TryGetValue(name, out style)) styles[name] = style = new LexStyle();
            return style;
        }
    }

    public class LexScheme
    {
        public LexStyles Styles { get; } = new LexStyles();
    }
}

namespace QWhale.Syntax.Lexer
{
    public interface ITextParsing
    {
        Parser Lexer { get; set; }
    }
}

namespace QWhale.Syntax.CodeCompletion
{
    public interface IReflectionRepository
    {
        void RegisterDefaultAssemblies();
        void RegisterAssembly(Assembly assembly);
        void RegisterType(string name, Type type, bool global);
    }

    /// <summary>The stand-in offers no code completion, so registrations are accepted and not kept.</summary>
    public class ReflectionRepository : IReflectionRepository
    {
        public void RegisterDefaultAssemblies()
        {
        }

        public void RegisterAssembly(Assembly assembly)
        {
        }

        public void RegisterType(string name, Type type, bool global)
        {
        }
    }
}

namespace QWhale.Syntax.Parsers
{
    public class JScriptNETParser : Parser
    {
        public char[] CodeCompletionChars { get; set; }
        public IReflectionRepository CompletionRepository { get; } = new ReflectionRepository();
    }
}

namespace QWhale.Syntax.Schemes
{
    public enum Languages
    {
        Html,
        Javascript,
        XML,
        VBScript
    }

    public class LanguageParser : Parser
    {
        public Languages Language { get; set; }
        public LexScheme Scheme { get; } = new LexScheme();
    }
}
