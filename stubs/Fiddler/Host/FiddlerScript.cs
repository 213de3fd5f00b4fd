// Stand-in for the host program's script engine. It does not compile or run the script: when
// CustomRules changes on disk it announces the recompile, checks that braces balance (outside
// strings and comments) and reports the line of the first unbalanced brace as a compile error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Fiddler
{
    public delegate void RulesBeforeCompileHandler(string sFilename);

    public delegate void RulesCompileFailedHandler(string sErrorText, int iLineNumber, int iColumnNumber, int iEndColumnNumber);

    public class FiddlerScript
    {
        private FileSystemWatcher oWatcher;
        private Timer timerRecompile;

        [CodeDescription("Language of the rules script.")]
        public string Language
        {
            get { return "JScript"; }
        }

        [CodeDescription("Raised with the script's path before the script is compiled.")]
        public event RulesBeforeCompileHandler BeforeRulesCompile;

        [CodeDescription("Raised with the error text, line and columns when the script fails to compile.")]
        public event RulesCompileFailedHandler RulesCompileFailed;

        /// <summary>Watches CustomRules on disk; a change recompiles it on the UI thread half a second after the last write.</summary>
        internal void WatchCustomRules()
        {
            string sPath = CONFIG.GetPath("CustomRules");
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            timerRecompile = new Timer();
            timerRecompile.Interval = 500;
            timerRecompile.Tick += delegate { timerRecompile.Stop(); CompileRules(sPath); };
            oWatcher = new FileSystemWatcher(Path.GetDirectoryName(sPath), Path.GetFileName(sPath));
            oWatcher.SynchronizingObject = FiddlerApplication.UI;
            FileSystemEventHandler fnChanged = delegate { timerRecompile.Stop(); timerRecompile.Start(); };
            oWatcher.Changed += fnChanged;
            oWatcher.Created += fnChanged;
            oWatcher.Renamed += delegate { timerRecompile.Stop(); timerRecompile.Start(); };
            oWatcher.EnableRaisingEvents = true;
        }

        internal void CompileRules(string sPath)
        {
            if (!File.Exists(sPath)) return;
            if (BeforeRulesCompile != null) BeforeRulesCompile(sPath);
            string sError;
            int iLine, iColumn;
            // Only brace balance is checked; Fiddler itself compiles the script with JScript.NET,
            // so any other syntax or type error passes here and the status bar reports the script
            // as loaded.
            if (!CheckBraces(File.ReadAllText(sPath), out sError, out iLine, out iColumn))
            {
                FiddlerApplication.UI.sbpInfo.Text = "CustomRules.js failed to compile.";
                if (RulesCompileFailed != null) RulesCompileFailed(sError, iLine, iColumn, iColumn + 1);
                else MessageBox.Show(FiddlerApplication.UI, sError + " (line " + iLine + ")", "FiddlerScript compilation failed");
                return;
            }
            FiddlerApplication.UI.sbpInfo.Text = "CustomRules.js was loaded at: " + DateTime.Now.ToString();
        }

        /// <summary>Finds the first '}' without an opening brace, or a '{' whose block ends at a '}' indented less than the
        /// line that opened it, or else the last '{' left open; lines and columns are 1-based.</summary>
        internal static bool CheckBraces(string sScript, out string sError, out int iLine, out int iColumn)
        {
            Stack<int[]> stackOpen = new Stack<int[]>();
            int iCurLine = 1, iCurColumn = 0, iLineIndent = -1;
            char cQuote = '\0';
            bool bLineComment = false, bBlockComment = false;
            for (int ix = 0; ix < sScript.Length; ix++)
            {
                char c = sScript[ix];
                char cNext = ix + 1 < sScript.Length ? sScript[ix + 1] : '\0';
                iCurColumn++;
                if (c == '\n')
                {
                    iCurLine++;
                    iCurColumn = 0;
                    iLineIndent = -1;
                    bLineComment = false;
                    cQuote = '\0';
                }
                else if (iLineIndent < 0 && !bBlockComment && cQuote == '\0' && !char.IsWhiteSpace(c)) iLineIndent = iCurColumn - 1;
                if (c == '\n' || bLineComment) { }
                else if (bBlockComment)
                {
                    if (c == '*' && cNext == '/') { bBlockComment = false; ix++; iCurColumn++; }
                }
                else if (cQuote != '\0')
                {
                    if (c == '\\') { ix++; iCurColumn++; }
                    else if (c == cQuote) cQuote = '\0';
                }
                else if (c == '/' && cNext == '/') bLineComment = true;
                else if (c == '/' && cNext == '*') { bBlockComment = true; ix++; iCurColumn++; }
                else if (c == '"' || c == '\'') cQuote = c;
                else if (c == '{') stackOpen.Push(new int[] { iCurLine, iCurColumn, iLineIndent });
                else if (c == '}')
                {
                    if (stackOpen.Count == 0)
                    {
                        sError = "Syntax error: '}' without a matching '{'";
                        iLine = iCurLine;
                        iColumn = iCurColumn;
                        return false;
                    }
                    int[] arrOpen = stackOpen.Pop();
                    if (iLineIndent == iCurColumn - 1 && iLineIndent < arrOpen[2])
                    {
                        sError = "Expected '}': the '{' here is never closed";
                        iLine = arrOpen[0];
                        iColumn = arrOpen[1];
                        return false;
                    }
                }
            }
            if (stackOpen.Count > 0)
            {
                int[] arrOpen = stackOpen.Pop();
                sError = "Expected '}': the '{' here is never closed";
                iLine = arrOpen[0];
                iColumn = arrOpen[1];
                return false;
            }
            sError = null;
            iLine = iColumn = 0;
            return true;
        }
    }
}
