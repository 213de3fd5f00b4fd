// Stand-in for the host program's settings class: the desktop members the add-ins read
// (font size, colours, script paths, help links). Engine settings live in ../Core.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Fiddler
{
    public static partial class CONFIG
    {
        [CodeDescription("Font size of the session list and inspectors, from the pref fiddler.ui.font.size.")]
        public static float flFontSize
        {
            get
            {
                float flSize;
                string sSize = FiddlerApplication.Prefs.GetStringPref("fiddler.ui.font.size", "8.25");
                return float.TryParse(sSize, NumberStyles.Float, CultureInfo.InvariantCulture, out flSize) && flSize > 0 ? flSize : 8.25f;
            }
        }

        [CodeDescription("Background colour of read-only editors.")]
        public static Color colorDisabledEdit = Color.FromArgb(0xF0, 0xF0, 0xF0);

        [CodeDescription("Path of CustomRules (user script) or SampleRules (script shipped beside the program).")]
        public static string GetPath(string sWhat)
        {
            switch (sWhat)
            {
                case "CustomRules":
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Fiddler2", "Scripts", "CustomRules.js");
                case "SampleRules":
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleRules.js");
            }
            // Any other key gives null in this stub, while the host's settings class also resolves
            // further names, such as Captures or Scripts, to folders.
            return null;
        }

        [CodeDescription("Base of the help links; REDIR is followed by a topic name. Points at this machine in this program.")]
        public static string GetUrl(string sWhat)
        {
            switch (sWhat)
            {
                case "REDIR":
                    return "http://localhost/redir/?id=";
            }
            return null;
        }
    }
}
