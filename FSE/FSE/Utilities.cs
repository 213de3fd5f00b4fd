/*
 * Wraps clipboard copy and hyperlink launch so that a failure is reported to analytics and shown
 * to the user in a message box, then turned into a false return instead of an exception.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace FSE
{
    class Utilities
    {
        /// <summary>
        /// Sets system clipboard contents to the given text.
        /// </summary>
        public static bool CopyToClipboard(string sText)
        {
            DataObject o = new DataObject();
            o.SetData(DataFormats.Text, sText);
            try
            {
                // Passing true keeps the text on the clipboard after the application exits.
                Clipboard.SetDataObject(o, true);
                return true;
            }
            catch (System.Exception eX)
            {
                Analytics.AnalyticsFactory.Instance.Analytics.TrackException(eX);

                MessageBox.Show(@"Please disable any clipboard monitoring tools and try again." + "\n\n" + eX.Message, @".NET Framework Bug");
                return false;
            }
        }

        public static bool LaunchHyperlink(string sURL)
        {
            // Process.Start hands the URL to the shell; the returned Process, if any, is disposed
            // at once because it is not used.
            try { using (Process.Start(sURL)) { } return true; }
            catch (System.Exception eX)
            {
                Analytics.AnalyticsFactory.Instance.Analytics.TrackException(eX);

                System.Windows.Forms.MessageBox.Show(@"Your web browser is not correctly configured to launch hyperlinks.

To see this content, visit:
	" + sURL + @"
...in your web browser.

Error: " + (eX.Message), "Error");
                return false;
            }
        }
    }
}
