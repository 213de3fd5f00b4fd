/*
 * Checks how CONFIG resolves named paths, reads the telemetry switch and stores the last loaded
 * script, each against real current-user registry keys. Tests that need a key in a known state go
 * through RegistryState.Run, which empties or removes the key for the body and restores its values
 * afterwards. The telemetry test does the same by hand for a single value. Static CONFIG fields
 * that a test changes are put back in finally blocks.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share CONFIG's static fields and the current user's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FSE.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Both paths are relative to the current-user hive, and FormTests reuses both constants.
        /// </summary>
        internal const string InstallerKey = @"SOFTWARE\Microsoft\Fiddler2\InstallerSettings";
        internal const string EditorKey = @"Software\Microsoft\Fiddler2\Editor";

        [Fact]
        public void GetPath_NamedPathsIgnoreCase_UnknownIsEmpty()
        {
            string sDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            char c = Path.DirectorySeparatorChar;
            Assert.Equal(sDocs + c + "Fiddler2" + c + "ScriptEditorSettings.xml", CONFIG.GetPath("EditorSettings"));
            // UserScript is built from the user script folder, which is looked up here in lower
            // case, so name matching ignores case.
            Assert.Equal(CONFIG.GetPath("userscriptfolder") + "CustomRules.js", CONFIG.GetPath("UserScript"));
            // An unknown name yields an empty string, unlike a known registry-backed name with no
            // value, which yields null.
            Assert.Equal(string.Empty, CONFIG.GetPath("nosuchpath"));
        }

        [Fact]
        public void GetPath_RegistryValueIsTrimmed_MissingValueGivesNull()
        {
            RegistryState.Run(InstallerKey, true, k =>
            {
                // Surrounding spaces, quotes and the tab are stripped, so " \"/opt/host/\"\t"
                // becomes "/opt/host/". "Fiddler.exe" is then appended with no extra separator.
                k.SetValue("InstallPath", " \"/opt/host/\"\t");
                Assert.Equal("/opt/host/Fiddler.exe", CONFIG.GetPath("fiddler"));
                // The key exists but holds no value for this name, so the result is null rather
                // than empty.
                Assert.Null(CONFIG.GetPath("defaultscript"));
            });
        }

        [Fact]
        public void GetPath_MissingInstallerKeyGivesNull()
        {
            RegistryState.Run(InstallerKey, false, k => Assert.Null(CONFIG.GetPath("fiddler")));
        }

        [Fact]
        public void IsAnalyticsEnabled_OnlyWhenSendTelemetryParsesAsTrue()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Fiddler2"))
            {
                // The old value is captured first so the finally block can put it back, or delete
                // the value if there was none.
                object oOld = k.GetValue("SendTelemetry");
                try
                {
                    k.DeleteValue("SendTelemetry", false);
                    // The property is read again on each access, so each assert sees the value set
                    // just before it.
                    Assert.False(CONFIG.IsAnalyticsEnabled);
                    k.SetValue("SendTelemetry", "TRUE");
                    Assert.True(CONFIG.IsAnalyticsEnabled);
                    k.SetValue("SendTelemetry", "yes");
                    // "TRUE" counts despite its case, but a word such as "yes" that does not parse
                    // as a boolean counts as disabled.
                    Assert.False(CONFIG.IsAnalyticsEnabled);
                }
                finally
                {
                    if (oOld == null) k.DeleteValue("SendTelemetry", false); else k.SetValue("SendTelemetry", oOld);
                }
            }
        }

        [Fact]
        public void SaveSettings_WritesLastFileOnlyIntoAnExistingEditorKey()
        {
            string sOld = CONFIG.OpenScriptFilename;
            CONFIG.OpenScriptFilename = "/tmp/last.js";
            try
            {
                RegistryState.Run(EditorKey, false, k =>
                {
                    // With the editor key absent, SaveSettings must not create it, so the lookup
                    // stays null.
                    CONFIG.SaveSettings();
                    Assert.Null(Registry.CurrentUser.OpenSubKey(EditorKey));
                });
                RegistryState.Run(EditorKey, true, k =>
                {
                    CONFIG.SaveSettings();
                    using (RegistryKey k2 = Registry.CurrentUser.OpenSubKey(EditorKey))
                        Assert.Equal("/tmp/last.js", k2.GetValue("LastLoadedFile"));
                });
            }
            finally { CONFIG.OpenScriptFilename = sOld; }
        }
    }
}
