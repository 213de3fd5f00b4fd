/*
 * Starts the editor. Main hooks handlers for unhandled exceptions and for resolving the Fiddler
 * assembly, then RunMain sets DPI awareness and visual styles and reads the script file name and
 * an optional error line into CONFIG. A machine-wide named mutex allows only one running instance,
 * and a second instance brings the first one's window forward instead of starting. The running
 * instance opens an analytics session, records two startup features, runs frmMain until it closes,
 * and then stops analytics.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FSE.Analytics;

namespace FSE
{
    static class Program
    {
        public const int SW_RESTORE = 9, SW_SHOW = 5, SW_HIDE = 0;
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] sArgs)
        {
            // Both handlers are attached before RunMain is called, so they are in place for any
            // failure or assembly load that RunMain's code triggers.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            
            RunMain(sArgs);
        }

        private static void RunMain(string[] args)
        {
            bool dpiAwareness = false;

            // Applies only on Windows major version 6 and up. The -dpiUnaware switch is matched
            // anywhere in the raw command line, ignoring case, and not only in args.
            if((Environment.OSVersion.Version.Major > 5) && (Environment.CommandLine.IndexOf("-dpiUnaware", StringComparison.OrdinalIgnoreCase) < 0))
            {
                SetProcessDPIAware();
                dpiAwareness = true;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            if (args.Length >= 1) // Filename, optionally followed by the error line.
            {
                CONFIG.OpenScriptFilename = args[0];
                if (args.Length > 1)
                {
                    try { CONFIG.iErrorLine = int.Parse(args[1]); }
                    catch { }
                }
            }
            using (Mutex m = new Mutex(false, @"Global\FSE2"))
            {
                // Waits at most 250 ms; failing to get the mutex means another instance on this
                // machine holds it.
                if (!m.WaitOne(250, false))
                {
                    IntPtr hWnd = FindWindow(null, "Fiddler ScriptEditor");
                    if (hWnd.ToInt32() != 0)
                    {
                        // A minimized window is restored first, because showing it alone would
                        // leave it minimized.
                        if (IsIconic(hWnd))
                        {
                            ShowWindowAsync(hWnd, SW_RESTORE);
                        }
                        ShowWindowAsync(hWnd, SW_SHOW);
                        SetForegroundWindow(hWnd);
                    }
                    else
                    {
                        MessageBox.Show("Fiddler ScriptEditor is already running on this machine.", "FSE Startup Aborted");
                    }
                }
                else
                {
                    AnalyticsFactory.Instance.Analytics.Start();
                    AnalyticsFactory.Instance.Analytics.TrackFeature(@"DpiAwareness", dpiAwareness ? @"On" : @"Off");
                    AnalyticsFactory.Instance.Analytics.TrackFeature(@"StartupMode", args.Length > 0 ? @"WithArguments" : @"WithoutArguments");

                    // Blocks until the main form closes; the Stop below is reached only when Run
                    // returns normally.
                    Application.Run(new frmMain());

                    AnalyticsFactory.Instance.Analytics.Stop();
                }
            }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs ue)
        {
            Exception eX = (Exception) ue.ExceptionObject;
            // Shows the details to the user first, then reports the exception and closes the
            // analytics session.
            ReportException(eX, "Oops.");
            AnalyticsFactory.Instance.Analytics.TrackException(eX);
            AnalyticsFactory.Instance.Analytics.Stop();
        }

        internal static void ReportException(Exception eX, string sTitle)
        {
            // The text combines the exception message, stack trace, inner exception and product
            // version, and sTitle becomes the dialog caption.
            MessageBox.Show(@"Fiddler ScriptEditor has encountered an unexpected problem.  If you believe this is a bug in FSE, please copy
this message by hitting CTRL+C, and submit a bug report using the Help | Send Feedback menu.

" + eX.Message + "\n" + eX.StackTrace + @"

" + eX.InnerException + @"

FSE v" + Application.ProductVersion, sTitle);
        }

        // Called whenever assembly resolution fails, but before an exception is thrown.
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName objAssemblyName = new AssemblyName(args.Name);

            // If resolution is for Fiddler.exe, load up the Fiddler.exe in the parent directory of FSE.exe
            if (objAssemblyName.Name == "Fiddler")
            {
                return Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location) /*FSE Folder*/, "..", "Fiddler.exe"));
            }

            // Returning null lets every other failed assembly lookup fail as usual.
            return null;
        }
    }

}
