/*
 * Tests the rules editor tab in three ways. Each entry of its Go to list must move the caret to
 * that handler's declaration, a failed script compile must reload the file into the editor and
 * select the offending line, and the class explorer must list only fields that carry a
 * CodeDescription. Private members are reached by reflection, and the explorer test runs in a
 * separate application domain whose entry assembly is a small compiled host program.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Fiddler;
using Microsoft.CSharp;
using Xunit;

namespace RulesTab2.Tests
{
    public class RulesTabTests
    {
        // Handlers in another order than the Go to list, with look-alikes before them.
        private const string sScript = "import Fiddler;\n" +
            "class Handlers\n{\n" +
            "    // OnBeforeRequest(oSession) is called for each request\n" +
            "    static function OnBeforeRequestHeaders(oSession: Session) { }\n" +
            "    static function OnShutdown() { }\n" +
            "    static function OnDetach() { }\n" +
            "    static function OnBeforeResponse(oSession: Session) { }\n" +
            "    static function OnAttach() { }\n" +
            "    static function OnPeekAtResponseHeaders(oSession: Session) { }\n" +
            "    static function OnBoot() { }\n" +
            "    static function OnExecAction(sParams: String[]): Boolean { return false; }\n" +
            "    static function OnPeekAtRequestHeaders(oSession: Session) { }\n" +
            "    static function OnBeforeRequest(oSession: Session) {\n" +
            "        OnBeforeResponse(oSession);\n" +
            "    }\n" +
            "}\n";

        /// <summary>
        /// Reads a private instance field by name; GetField returns null for an unknown name, so a
        /// misspelt name ends in a NullReferenceException.
        /// </summary>
        private static object Member(object o, string sName)
        {
            return o.GetType().GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void GoTo_LandsOnEachListedHandlersDeclaration()
        {
            FiddlerApplication.scriptRules = new FiddlerScript();
            RulesEditor oEditor = new RulesEditor();
            oEditor.txtScript.Text = sScript;
            string[] arrLines = sScript.Split('\n');
            ComboBox cbxGoTo = (ComboBox)Member(oEditor, "cbxGoTo");
            MethodInfo miCommitted = typeof(RulesEditor).GetMethod("cbxGoTo_SelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance);
            // The last list item is left out, leaving the nine handler entries. Each is checked
            // against the script split on newlines, and Position.Y is the zero-based index of the
            // caret's line.
            string[] arrHandlers = cbxGoTo.Items.Cast<object>().Take(cbxGoTo.Items.Count - 1).Select(o => o.ToString()).ToArray();
            Assert.Equal(9, arrHandlers.Length);
            foreach (string sHandler in arrHandlers)
            {
                cbxGoTo.SelectedItem = sHandler;
                // Setting SelectedItem in code does not raise SelectionChangeCommitted, so the
                // handler is invoked directly, as a user's pick would trigger it.
                miCommitted.Invoke(oEditor, new object[] { cbxGoTo, EventArgs.Empty });
                // The line must begin with the declaration itself, so landing on the comment, on
                // the OnBeforeRequestHeaders look-alike or on the call inside OnBeforeRequest
                // fails.
                Assert.StartsWith("    static function " + sHandler + "(", arrLines[oEditor.txtScript.Position.Y]);
            }
        }

        [Fact]
        public void CompileFailure_ReloadsTheScriptAndSelectsTheErrorLine()
        {
            FiddlerApplication.UI = new frmViewer();
            FiddlerApplication.scriptRules = new FiddlerScript();
            RulesTab2 oTab = new RulesTab2();
            oTab.OnLoad();
            FiddlerApplication.UI.Show();
            TabPage pageScript = FiddlerApplication.UI.tabsViews.TabPages.Cast<TabPage>().Last();
            FiddlerApplication.UI.tabsViews.SelectedTab = pageScript;
            RulesEditor oEditor = (RulesEditor)Member(oTab, "oEditor");
            Assert.NotNull(oEditor);

            // Line 18 closes the class once too often.
            string sPath = Path.GetTempFileName();
            File.WriteAllText(sPath, sScript + "}\n");
            string sCaption = null;
            // The compile shows a modal error box and waits on it. A Windows Forms timer still
            // ticks inside that dialog's message loop, so every 200 ms it records the caption of
            // any modal form and closes it, which lets the call return.
            Timer timerClose = new Timer { Interval = 200 };
            timerClose.Tick += delegate
            {
                // ToArray copies the list first, because closing a form changes OpenForms while it
                // is being enumerated.
                foreach (Form oForm in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    sCaption = oForm.Text;
                    oForm.Close();
                }
            };
            timerClose.Start();
            try
            {
                typeof(FiddlerScript).GetMethod("CompileRules", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(FiddlerApplication.scriptRules, new object[] { sPath });
            }
            finally
            {
                timerClose.Dispose();
                File.Delete(sPath);
            }
            FiddlerApplication.UI.Hide();

            Assert.Equal("FiddlerScript Error", sCaption);
            // The editor must now hold the file's text; line breaks are normalised to \n before
            // the texts are compared.
            Assert.Equal(sScript + "}\n", oEditor.txtScript.Text.Replace("\r\n", "\n"));
            // Index 17 is zero-based and points at the appended closing brace, which must also be
            // the selected text.
            Assert.Equal(17, oEditor.txtScript.Position.Y);
            Assert.Equal("}", oEditor.txtScript.Selection.SelectedText);
            Assert.Same(pageScript, FiddlerApplication.UI.tabsViews.SelectedTab);
        }

        /// <summary>
        /// Host program source: a CodeDescription attribute in the Fiddler namespace, one described
        /// field, one undescribed field, and an empty Main so that it compiles as an executable.
        /// </summary>
        private const string sHostSource = "namespace Fiddler {\n" +
            "public class CodeDescription : System.Attribute { public CodeDescription(string s) { Description = s; } public string Description { get; private set; } }\n" +
            "public class Sample {\n" +
            "    [CodeDescription(\"Described.\")] public int described;\n" +
            "    public int undescribed;\n" +
            "    public static void Main() { }\n" +
            "} }\n";

        [Fact]
        public void ClassExplorer_ListsDescribedFieldAndLeavesOutUndescribed()
        {
            // CalcTreeView reads the entry assembly, so a small host program is built and run
            // in its own domain, and the tree is calculated there.
            string sExe = Path.Combine(Path.GetTempPath(), "RulesTab2Host" + Guid.NewGuid().ToString("N") + ".exe");
            CompilerParameters oParams = new CompilerParameters(new[] { "System.dll" }, sExe) { GenerateExecutable = true };
            CompilerResults oResults = new CSharpCodeProvider().CompileAssemblyFromSource(oParams, sHostSource);
            Assert.Empty(oResults.Errors);
            // The new domain uses the test's own base directory, so it can load this test assembly
            // and the explorer's assemblies.
            AppDomain oDomain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // Running Main makes the host program the domain's entry assembly before the tree
                // is built.
                oDomain.ExecuteAssembly(sExe);
                oDomain.DoCallBack(ListSampleNodes);
                // The node texts come back as a string[] through the domain's data slot. Only the
                // described field appears, with its type and its description.
                Assert.Equal(new[] { "described:System.Int32 = Described." }, (string[])oDomain.GetData("nodes"));
            }
            finally
            {
                AppDomain.Unload(oDomain);
                File.Delete(sExe);
            }
        }

        /// <summary>
        /// Static, so the cross-domain callback carries no instance. It runs inside the host domain
        /// and stores each node's text and tooltip, joined by " = ", for the caller to read.
        /// </summary>
        private static void ListSampleNodes()
        {
            TreeNode oRoot = new TreeNode("Sample");
            FSE.ClassExplorer.CalcTreeView(oRoot, "Fiddler.Sample");
            AppDomain.CurrentDomain.SetData("nodes", oRoot.Nodes.Cast<TreeNode>().Select(n => n.Text + " = " + n.ToolTipText).ToArray());
        }
    }
}
