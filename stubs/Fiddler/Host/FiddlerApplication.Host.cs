// Stand-in for the host program's application object: the members the add-ins use from the
// desktop program (main window, report event, shutdown flag, error reporting, telemetry, script).
// The proxy engine members of this class live in ../Core.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Fiddler
{
    /// <summary>Raised with the selected sessions when the selection (or the shown tab) changes.</summary>
    public delegate void CalculateReportHandler(Session[] _arrSessions);

    public static partial class FiddlerApplication
    {
        [CodeDescription("The main window of the program.")]
        public static frmViewer UI;

        [CodeDescription("True while the program is shutting down.")]
        public static bool isClosing;

        [CodeDescription("The FiddlerScript object that compiles CustomRules.")]
        public static FiddlerScript scriptRules;

        [CodeDescription("Usage data sink; does nothing in this program.")]
        public static Telemetry oTelemetry = new Telemetry();

        [CodeDescription("Raised with the selected sessions when the session selection changes.")]
        public static event CalculateReportHandler CalculateReport;

        internal static void DoCalculateReport(Session[] arrSessions)
        {
            CalculateReportHandler oHandler = CalculateReport;
            if (oHandler == null) return;
            try
            {
                oHandler(arrSessions);
            }
            catch (Exception eX)
            {
                ReportException(eX, "CalculateReport failed");
            }
        }

        [CodeDescription("Shows an exception to the user.")]
        public static void ReportException(Exception eX, string sTitle)
        {
            string sMessage = eX.Message + "\n\n" + eX.StackTrace;
            Console.Error.WriteLine(sTitle + ": " + sMessage);
            if (null != UI && !isClosing && UI.IsHandleCreated)
            {
                UI.BeginInvoke(new MethodInvoker(delegate { MessageBox.Show(UI, sMessage, sTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }));
            }
        }
    }

    /// <summary>Stand-in for the usage tracker: records nothing and sends nothing.</summary>
    public class Telemetry
    {
        public void TrackFeature(string sCategory, string sAction, IDictionary<string, string> dictData)
        {
        }
    }
}
