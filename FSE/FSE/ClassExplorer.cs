/*
 * Lists the documented members of a class in a separately loaded assembly as a tree, and holds the
 * editor's paths and settings, read from and written to the current user's registry. ClassExplorer
 * loads the assembly at the path that CONFIG.GetPath("fiddler") returns and resolves a description
 * attribute type and the requested class by name. It then fills a TreeNode with colored child
 * nodes for fields, properties, events and methods, using the attribute's Description as each
 * tooltip. CONFIG builds file paths from the Documents folder or from installer registry values,
 * restores the last opened script in its static constructor, and writes it back in SaveSettings.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace FSE
{
    static internal class ClassExplorer
    {
        /// <summary>
        /// Creates a tree of all available classes, enums, members, et al. That are available within the given loaded assembly
        /// </summary>
        /// <param name="oClassRoot">Contains the class then will host data members</param>
        /// <param name="sClassName">The class for which to calculate the data, must exist in Assembly</param>
        static internal void CalcTreeView(TreeNode oClassRoot, string sClassName)
        {
            // Clearing first means a repeated call replaces the children instead of appending to
            // them; the early returns below leave the root empty.
            oClassRoot.Nodes.Clear();
            // The assembly is loaded from the path found in the registry. When the install path is
            // not set, GetPath returns null, and the caller shows this exception's message.
            Assembly a = Assembly.LoadFrom(CONFIG.GetPath("fiddler") ?? throw new InvalidOperationException("The install path (InstallPath) is not set in the registry's installer settings."));
            // The attribute type is resolved by name at runtime, so its Description getter has to
            // be called through InvokeMember below rather than through a typed cast.
            Type tyCodeDescription = a.GetType("Fiddler.CodeDescription");
            if (null == tyCodeDescription)
            {
                MessageBox.Show("CodeDescription Type not found.  Are you running the latest version of Fiddler?", "Type Missing");
                return;
            }
            // Passing false makes a missing type return null instead of throwing, so the message
            // box below handles that case.
            Type tyClass = a.GetType(sClassName, false);
            if (null == tyClass)
            {
                MessageBox.Show("Type " + sClassName + " not found.  Are you running the latest version of Fiddler?", "Type Missing");
                return;
            }
            // One variable is shared by all four member groups; each group assigns it before every
            // use, so no tooltip carries over a stale value.
            String sDescription = null;
            // One list is reused and cleared for each group, so the root shows fields, then
            // properties, events and methods, each group sorted on its own.
            List<TreeNode> lstSorter = new List<TreeNode>();

            // GetFields() with no flags returns public fields only, and a field is added only when
            // it carries the description attribute.
            foreach (FieldInfo fi in tyClass.GetFields())
            {
                TreeNode tnField = new TreeNode(fi.Name + ":" + fi.FieldType.ToString());
                tnField.ForeColor = System.Drawing.Color.Green; //#FF008000
                object[] arrAttributes = fi.GetCustomAttributes(tyCodeDescription, false);
                if (arrAttributes.Length != 0)
                {
                    // Invoking "get_Description" by name calls the attribute's property getter on
                    // that instance with no arguments.
                    sDescription = (String)arrAttributes[0].GetType().InvokeMember("get_Description",
                        System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                        Type.DefaultBinder, arrAttributes[0], null);
                    tnField.ToolTipText = sDescription;
                    lstSorter.Add(tnField);
                }
            }

            // Sorting is on the full node text, name plus ":" plus type name, using
            // culture-sensitive String.Compare.
            lstSorter.Sort(delegate(TreeNode n1, TreeNode n2) { return String.Compare(n1.Text, n2.Text); });
            foreach (TreeNode _tn in lstSorter)
            {
                oClassRoot.Nodes.Add(_tn);
            }

            lstSorter.Clear();
            // Unlike fields, every public property is listed; one without the attribute gets an
            // empty tooltip instead of being skipped.
            foreach (PropertyInfo pi in tyClass.GetProperties())
            {
                TreeNode tnField = new TreeNode(pi.Name + ":" + pi.PropertyType.ToString());
                tnField.ForeColor = System.Drawing.Color.Blue;
                Attribute attr = Attribute.GetCustomAttribute(pi, tyCodeDescription);
                if (null == attr)
                {
                    sDescription = String.Empty;
                }
                else
                {
                    sDescription = (String)attr.GetType().InvokeMember("get_Description",
                            System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                            Type.DefaultBinder, attr, null);
                }
                tnField.ToolTipText = sDescription;
                lstSorter.Add(tnField);
            }
            lstSorter.Sort(delegate(TreeNode n1, TreeNode n2) { return String.Compare(n1.Text, n2.Text); });
            foreach (TreeNode _tn in lstSorter)
            {
                oClassRoot.Nodes.Add(_tn);
            }

            lstSorter.Clear();
            // Events need the attribute to appear, and their node text is the bare name with no
            // type.
            foreach (EventInfo ei in tyClass.GetEvents())
            {
                Attribute attr = Attribute.GetCustomAttribute(ei, tyCodeDescription);
                if (null != attr)
                {
                    sDescription = (String)attr.GetType().InvokeMember("get_Description",
                                      System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                                      Type.DefaultBinder, attr, null);
                    TreeNode tn = new TreeNode(ei.Name);
                    tn.ToolTipText = sDescription;
                    tn.ForeColor = System.Drawing.Color.Purple;
                    lstSorter.Add(tn);
                }
            }

            lstSorter.Sort(delegate(TreeNode n1, TreeNode n2) { return String.Compare(n1.Text, n2.Text); });
            foreach (TreeNode _tn in lstSorter)
            {
                oClassRoot.Nodes.Add(_tn);
            }
            
            lstSorter.Clear();
            foreach (MethodInfo mi in tyClass.GetMethods())
            {
                Attribute attr = Attribute.GetCustomAttribute(mi, tyCodeDescription);
                if (null != attr)
                {
                    sDescription = (String)attr.GetType().InvokeMember("get_Description",
                        System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                        Type.DefaultBinder, attr, null);

                    // The name filter drops property accessors, which GetMethods also returns.
                    if (mi.IsPublic && !mi.Name.StartsWith("get_") && !mi.Name.StartsWith("set_"))
                    {
                        // The signature holds parameter names only, each followed by a space: a
                        // method with parameters a and b becomes "Foo(a b )", and one without
                        // parameters becomes "Foo()".
                        String sMethSig = mi.Name;
                        ParameterInfo[] miParams = mi.GetParameters();
                        TreeNode t;

                        sMethSig += "(";
                        foreach (ParameterInfo param in miParams)
                        {
                            sMethSig += param.Name + " ";
                        }
                        sMethSig += ")";

                        t = new TreeNode(sMethSig);
                        t.ToolTipText = sDescription;
                        lstSorter.Add(t);
                    }
                }
            }
            lstSorter.Sort(delegate(TreeNode n1, TreeNode n2) { return String.Compare(n1.Text, n2.Text); });
            foreach (TreeNode _tn in lstSorter)
            {
                oClassRoot.Nodes.Add(_tn);
            }
        }
    }

    public static class CONFIG
    {
        private const string FiddlerRegistryKey = "Software\\Microsoft\\Fiddler2";
        private const string LastLoadedFileValueName = "LastLoadedFile";

        /// <summary>
        /// Set only in the static constructor; SaveSettings opens this key for writing.
        /// </summary>
        private static readonly string EditorRegistryKey;

        /// <summary>
        /// Restored by the static constructor when the stored file still exists, and persisted by
        /// SaveSettings.
        /// </summary>
        public static string OpenScriptFilename; // The last thing that was opened
        public static string SaveScriptFilename;
        static public bool bDirty = false;
        static public int iErrorLine = -1; // if positive, then we have an error that we need to position in the editor window.

        /// <summary>
        /// Registry key names are case-insensitive, so this key sits under the same key as
        /// FiddlerRegistryKey despite the different casing.
        /// </summary>
        private const string FiddlerInstallerSettingsRegistrySubKey = "SOFTWARE\\Microsoft\\Fiddler2\\InstallerSettings";

        /// <summary>Returns a valid, usable path for one of the following components.</summary>
        /// <param name="sWhat">One of: editorsettings, fiddler , userscript, defaultscript, userscriptfolder</param>
        static public string GetPath(string sWhat)
        {
            // Lowercasing makes the match case-insensitive; a null argument throws here.
            switch (sWhat.ToLower())
            {
                case "editorsettings":
                    // Always stored in the My Documents folder.
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "Fiddler2" + Path.DirectorySeparatorChar + "ScriptEditorSettings.xml";
                case "fiddler":
                    // Returns null when the installer key or value is missing, which CalcTreeView
                    // turns into an InvalidOperationException.
                    return GetFullPathFromRegistryWithFileName("InstallPath", "Fiddler.exe");
                case "userscript":
                    // User script for our handlers
                    return GetPath("userscriptfolder") + "CustomRules.js";
                case "defaultscript":
                    // Like "fiddler", this can return null when the registry value is absent.
                    return GetFullPathFromRegistryWithFileName("ScriptPath", "SampleRules.js");
                case "userscriptfolder":
                    // User script folder for our handlers
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Fiddler2\\Scripts\\";
            }
            // Unknown names return an empty string, whereas the registry-backed cases return null.
            return string.Empty;
        }

        static internal void SaveSettings()
        {
            try
            {
                // Nothing is written when no script was opened, so any value already stored is
                // kept.
                if (null != CONFIG.OpenScriptFilename)
                {
                    // A missing Editor key yields null and nothing is saved; this code never
                    // creates the key.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EditorRegistryKey, true))
                    {
                        if (key != null)
                        {
                            key.SetValue(LastLoadedFileValueName, CONFIG.OpenScriptFilename);
                        }
                    }
                }
            }
            catch (Exception eX)
            {
                // Any failure, such as denied write access, is reported instead of propagating to
                // the caller.
                Program.ReportException(eX, "Save settings failed");
            }
        }

        // Read the user's installation preferences
        private static string GetValueAsStringFromRegistry(string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FiddlerInstallerSettingsRegistrySubKey, false))
            {
                // A missing key gives null, while a missing value below gives an empty string;
                // GetFullPathFromRegistryWithFileName treats both as absent.
                if (key == null)
                {
                    return null;
                }

                return key.GetValue(valueName, string.Empty).ToString();
            }
        }

        private static string GetFullPathFromRegistryWithFileName(string valueName, string fileName)
        {
            string valuePath = GetValueAsStringFromRegistry(valueName);
            if (string.IsNullOrEmpty(valuePath))
            {
                return null;
            }

            // Spaces, quotes and tabs are trimmed from both ends, and the file name is appended
            // with no separator added, so the stored path must end in one: "\"C:\X\\"" becomes
            // C:\X\Fiddler.exe.
            return valuePath.Trim(new[] { ' ', '"', '\t' }) + fileName;
        }

        /// <summary>
        /// Runs once before the first use of CONFIG; a stored path whose file no longer exists is
        /// ignored, leaving OpenScriptFilename null.
        /// </summary>
        static CONFIG()
        {
            EditorRegistryKey = @"Software\Microsoft\Fiddler2\Editor";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EditorRegistryKey))
            {
                if (key != null)
                {
                    string filePath = key.GetValue(LastLoadedFileValueName) as string;
                    if (filePath != null && File.Exists(filePath))
                    {
                        OpenScriptFilename = filePath;
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads the settings value from the registry to determine whether the user opted in to share telemetry
        /// </summary>
        internal static bool IsAnalyticsEnabled
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FiddlerRegistryKey))
                {
                    if (key != null)
                    {
                        bool enableAnalytics;
                        // The stored value is read as text, so "True" or "false" parse in any
                        // case, but a DWORD 1 gives "1", fails TryParse and falls through to
                        // false, as does a missing value.
                        if (Boolean.TryParse(key.GetValue("SendTelemetry", false).ToString(), out enableAnalytics))
                        {
                            return enableAnalytics;
                        }
                    }
                }

                // By default, Telemetry is disabled
                return false;
            }
        }
    }
}
