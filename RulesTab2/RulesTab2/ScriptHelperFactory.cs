using System;

namespace RulesTab2
{
    /// <summary>
    /// Hands out the script helper for the language the host's scriptRules reports.
    /// </summary>
    internal class ScriptHelperFactory
    {
        internal static readonly ScriptHelperFactory Instance = new ScriptHelperFactory();

        internal JScriptHelper GetHelper(string sLanguage)
        {
            if (string.Equals(sLanguage, "JScript", StringComparison.OrdinalIgnoreCase))
            {
                return new JScriptHelper();
            }
            throw new NotSupportedException("No script helper for the language " + sLanguage);
        }
    }
}
