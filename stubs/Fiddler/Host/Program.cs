// Stand-in for the host program's start-up: opens the main window, loads the add-ins from
// Scripts/ and Inspectors/ beside Fiddler.exe, and captures traffic through the proxy engine
// stand-in on 127.0.0.1 (port 8888, or the pref fiddler.network.proxy.port).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Fiddler
{
    internal static class Program
    {
        private const string sPortPref = "fiddler.network.proxy.port";

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // An add-in's control that throws on the UI thread is reported; the host keeps running.
            Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e) { FiddlerApplication.ReportException(e.Exception, "Unhandled exception"); };
            frmViewer oViewer = new frmViewer();
            FiddlerApplication.UI = oViewer;
            FiddlerApplication.scriptRules = new FiddlerScript();

            string sBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (Type oType in GetAddinTypes(Path.Combine(sBaseDir, "Scripts"), typeof(IFiddlerExtension)))
            {
                IFiddlerExtension oExtension = (IFiddlerExtension)CreateAddin(oType);
                if (oExtension != null) oViewer.listExtensions.Add(oExtension);
            }
            List<Inspector2> listInspectors = new List<Inspector2>();
            foreach (Type oType in GetAddinTypes(Path.Combine(sBaseDir, "Inspectors"), typeof(Inspector2)))
            {
                Inspector2 oInspector = (Inspector2)CreateAddin(oType);
                if (oInspector != null) listInspectors.Add(oInspector);
            }
            listInspectors.Sort(delegate(Inspector2 o1, Inspector2 o2) { return o1.GetOrder().CompareTo(o2.GetOrder()); });
            foreach (Inspector2 oInspector in listInspectors)
            {
                oViewer.AddInspector(oInspector);
            }
            FiddlerApplication.Prefs.AddWatcher("fiddler.ui.font.size", delegate
            {
                foreach (Inspector2 oInspector in oViewer.listInspectors) oInspector.SetFontSize(CONFIG.flFontSize);
            });

            foreach (IFiddlerExtension oExtension in oViewer.listExtensions)
            {
                try
                {
                    oExtension.OnLoad();
                }
                catch (Exception eX)
                {
                    Console.Error.WriteLine(oExtension.GetType() + ".OnLoad failed: " + eX);
                }
            }

            FiddlerApplication.BeforeRequest += delegate(Session oS) { oViewer.addSession(oS); };
            FiddlerApplication.AfterSessionComplete += delegate(Session oS) { oViewer.finishSession(oS); };
            FiddlerApplication.Prefs.AddWatcher(sPortPref, delegate
            {
                FiddlerApplication.Shutdown();
                StartCapture();
            });
            oViewer.Shown += delegate
            {
                FiddlerApplication.scriptRules.WatchCustomRules();
                StartCapture();
            };
            oViewer.FormClosing += delegate
            {
                FiddlerApplication.isClosing = true;
                foreach (IFiddlerExtension oExtension in oViewer.listExtensions)
                {
                    try
                    {
                        oExtension.OnBeforeUnload();
                    }
                    catch (Exception eX)
                    {
                        Console.Error.WriteLine(oExtension.GetType() + ".OnBeforeUnload failed: " + eX);
                    }
                }
                FiddlerApplication.Shutdown();
            };
            Application.Run(oViewer);
        }

        private static void StartCapture()
        {
            int iPort = FiddlerApplication.Prefs.GetInt32Pref(sPortPref, 8888);
            try
            {
                FiddlerApplication.Startup(new FiddlerCoreStartupSettingsBuilder().ListenOnPort((ushort)iPort).Build());
                FiddlerApplication.UI.sbpInfo.Text = "Capturing on 127.0.0.1:" + iPort;
            }
            catch (Exception eX)
            {
                FiddlerApplication.UI.sbpInfo.Text = "Cannot listen on port " + iPort + ": " + eX.Message;
            }
        }

        /// <summary>Public non-abstract types assignable to tyWanted in the assemblies of a folder; an assembly that fails to load is skipped.</summary>
        private static List<Type> GetAddinTypes(string sFolder, Type tyWanted)
        {
            List<Type> listTypes = new List<Type>();
            if (!Directory.Exists(sFolder)) return listTypes;
            string[] arrFiles = Directory.GetFiles(sFolder, "*.dll");
            Array.Sort(arrFiles, StringComparer.OrdinalIgnoreCase);
            foreach (string sFile in arrFiles)
            {
                Type[] arrTypes;
                try
                {
                    // This stub loads each DLL from the folder beside the program and never reads
                    // its RequiredVersion attribute. The host skips an add-in assembly that lacks
                    // that attribute or asks for a newer host, and also looks in the user's
                    // Documents\Fiddler2 folders.
                    arrTypes = Assembly.LoadFrom(sFile).GetExportedTypes();
                }
                catch (Exception eX)
                {
                    Console.Error.WriteLine("Skipped " + sFile + ": " + eX.Message);
                    continue;
                }
                foreach (Type oType in arrTypes)
                {
                    if (oType.IsClass && !oType.IsAbstract && tyWanted.IsAssignableFrom(oType)) listTypes.Add(oType);
                }
            }
            return listTypes;
        }

        private static object CreateAddin(Type oType)
        {
            try
            {
                return Activator.CreateInstance(oType);
            }
            catch (Exception eX)
            {
                Console.Error.WriteLine("Cannot create " + oType + ": " + eX);
                return null;
            }
        }
    }
}
