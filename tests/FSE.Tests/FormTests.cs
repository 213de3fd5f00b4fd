/*
 * Exercises two forms against a prepared registry. One is the class explorer tree, which needs the
 * installer's InstallPath to find the host assembly. The other is the main editor window, which
 * loads the script named in CONFIG and places the caret on CONFIG's error line. Both tests change
 * keys only inside RegistryState.Run. The window test resets the error line and deletes its
 * temporary script when done.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FSE.Tests
{
    public class FormTests
    {
        [Fact]
        public void ClassExplorer_ListsDescribedMembersOfAHostType()
        {
            // The host stand-in's Fiddler.exe lands in out/Fiddler/ at the repository root.
            DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(di.FullName, "FiddlerOrchestra.slnx"))) di = di.Parent;
            RegistryState.Run(ConfigTests.InstallerKey, true, k =>
            {
                // The trailing separator matters because GetPath joins this value with Fiddler.exe
                // without adding one.
                k.SetValue("InstallPath", Path.Combine(di.FullName, "out", "Fiddler") + Path.DirectorySeparatorChar);
                TreeNode tn = new TreeNode("Session");
                // The placeholder child stands for unexpanded members, and CalcTreeView must
                // replace it rather than add nodes beside it.
                tn.Nodes.Add("Placeholder");
                ClassExplorer.CalcTreeView(tn, "Fiddler.Session");
                TreeNode[] arrNodes = tn.Nodes.Cast<TreeNode>().ToArray();
                Assert.NotEmpty(arrNodes);
                Assert.DoesNotContain(arrNodes, n => n.Text == "Placeholder");
                // At least one member node must carry a description in its tooltip.
                Assert.Contains(arrNodes, n => n.ToolTipText.Length > 0);
            });
            // Without the installer key, the call throws InvalidOperationException, and its
            // message names InstallPath.
            RegistryState.Run(ConfigTests.InstallerKey, false, k =>
                Assert.Contains("InstallPath", Assert.Throws<InvalidOperationException>(() => ClassExplorer.CalcTreeView(new TreeNode("Session"), "Fiddler.Session")).Message));
        }

        [Fact]
        public void MainWindow_OpensTheScriptWithTheCaretOnTheErrorLine()
        {
            string sFile = Path.GetTempFileName();
            File.WriteAllLines(sFile, Enumerable.Range(1, 10).Select(i => "var line" + i + ";"));
            CONFIG.OpenScriptFilename = sFile;
            CONFIG.iErrorLine = 5;
            try
            {
                // Without the editor key, closing the window remembers nothing.
                RegistryState.Run(ConfigTests.EditorKey, false, k =>
                {
                    using (frmMain f = new frmMain())
                    {
                        f.Show();
                        Assert.Equal("Fiddler ScriptEditor", f.Text);
                        Assert.Contains("var line10;", f.txtScript.Text);
                        Assert.Equal(4, f.txtScript.Position.Y);
                        // Loading the file into the editor must not count as an edit.
                        Assert.False(CONFIG.bDirty);
                        f.Close();
                    }
                });
            }
            finally
            {
                CONFIG.iErrorLine = -1;
                File.Delete(sFile);
            }
        }
    }
}
