// Stand-in for the host program's helper class: the string, clipboard, link and encoding helpers
// the add-ins call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Fiddler
{
    public static class Utilities
    {
        [CodeDescription("Returns the text before the first cChar, or all of it when there is none.")]
        public static string TrimAfter(string sString, char cChar)
        {
            if (sString == null) return string.Empty;
            int ix = sString.IndexOf(cChar);
            return ix < 0 ? sString : sString.Substring(0, ix);
        }

        [CodeDescription("Returns the text after the last cChar, or all of it when there is none.")]
        public static string TrimBeforeLast(string sString, char cChar)
        {
            if (sString == null) return string.Empty;
            int ix = sString.LastIndexOf(cChar);
            return ix < 0 ? sString : sString.Substring(ix + 1);
        }

        [CodeDescription("Returns at most the first iMaxLength characters.")]
        public static string TrimTo(string sString, int iMaxLength)
        {
            if (sString == null) return string.Empty;
            return sString.Length <= iMaxLength ? sString : sString.Substring(0, Math.Max(0, iMaxLength));
        }

        [CodeDescription("Splits a command line on spaces; double quotes group words.")]
        public static string[] Parameterize(string sInput)
        {
            List<string> listParams = new List<string>();
            StringBuilder sbCurrent = new StringBuilder();
            bool bInQuotes = false, bHasParam = false;
            foreach (char c in sInput ?? string.Empty)
            {
                if (c == '"')
                {
                    bInQuotes = !bInQuotes;
                    bHasParam = true;
                }
                else if (char.IsWhiteSpace(c) && !bInQuotes)
                {
                    if (bHasParam) listParams.Add(sbCurrent.ToString());
                    sbCurrent.Length = 0;
                    bHasParam = false;
                }
                else
                {
                    sbCurrent.Append(c);
                    bHasParam = true;
                }
            }
            if (bHasParam) listParams.Add(sbCurrent.ToString());
            return listParams.ToArray();
        }

        [CodeDescription("Shows grey cue text in an empty text box that does not have the focus.")]
        public static void SetCueText(Control oControl, string sText)
        {
            // Drawn as a label over the box, so the box's own Text (and its TextChanged handlers) never see the cue.
            Label lblCue = new Label();
            lblCue.Text = sText;
            lblCue.AutoSize = true;
            lblCue.ForeColor = SystemColors.GrayText;
            lblCue.BackColor = Color.Transparent;
            lblCue.Location = new Point(1, 1);
            lblCue.Click += delegate { oControl.Focus(); };
            EventHandler fnUpdate = delegate { lblCue.Visible = (oControl.Text.Length == 0) && !oControl.Focused; };
            oControl.TextChanged += fnUpdate;
            oControl.GotFocus += fnUpdate;
            oControl.LostFocus += fnUpdate;
            oControl.Controls.Add(lblCue);
            fnUpdate(null, EventArgs.Empty);
        }

        [CodeDescription("Opens a link in the default browser.")]
        public static bool LaunchHyperlink(string sURL)
        {
            try
            {
                Process.Start(sURL);
                return true;
            }
            catch (Exception eX)
            {
                FiddlerApplication.ReportException(eX, "Cannot open link");
                return false;
            }
        }

        [CodeDescription("Puts text on the clipboard.")]
        public static bool CopyToClipboard(string sText)
        {
            try
            {
                Clipboard.SetText(sText ?? string.Empty);
                return true;
            }
            catch (Exception eX)
            {
                FiddlerApplication.ReportException(eX, "Cannot copy to clipboard");
                return false;
            }
        }

        [CodeDescription("Encoding of a body: the Content-Type charset, else the body's own declaration (byte order mark, charset or encoding attribute), else UTF-8.")]
        public static Encoding getEntityBodyEncoding(HTTPHeaders oHeaders, byte[] oBody)
        {
            Encoding oEncoding = null;
            if (oHeaders != null && oHeaders.Exists("Content-Type"))
            {
                oEncoding = EncodingFromDeclaration(oHeaders["Content-Type"], @"charset\s*=\s*[""']?([\w.:-]+)");
            }
            if (oEncoding == null && oBody != null && oBody.Length > 0)
            {
                if (oBody.Length > 2 && oBody[0] == 0xEF && oBody[1] == 0xBB && oBody[2] == 0xBF) return Encoding.UTF8;
                if (oBody.Length > 1 && oBody[0] == 0xFF && oBody[1] == 0xFE) return Encoding.Unicode;
                if (oBody.Length > 1 && oBody[0] == 0xFE && oBody[1] == 0xFF) return Encoding.BigEndianUnicode;
                string sStart = Encoding.ASCII.GetString(oBody, 0, Math.Min(oBody.Length, 4096));
                oEncoding = EncodingFromDeclaration(sStart, @"(?:charset|encoding)\s*=\s*[""']?([\w.:-]+)");
            }
            return oEncoding ?? Encoding.UTF8;
        }

        private static Encoding EncodingFromDeclaration(string sText, string sPattern)
        {
            Match oMatch = Regex.Match(sText, sPattern, RegexOptions.IgnoreCase);
            if (!oMatch.Success) return null;
            try
            {
                return Encoding.GetEncoding(oMatch.Groups[1].Value);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        [CodeDescription("Version of this program.")]
        public static Version ThisAssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        [CodeDescription("StartsWith, ignoring case.")]
        public static bool OICStartsWith(this string sString, string sPrefix)
        {
            return sString != null && sString.StartsWith(sPrefix, StringComparison.OrdinalIgnoreCase);
        }

        [CodeDescription("Contains, ignoring case.")]
        public static bool OICContains(this string sString, string sSubstring)
        {
            return sString != null && sString.IndexOf(sSubstring, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
