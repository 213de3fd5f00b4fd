/*
 * Hosts a script editor window that opens the first existing script among the last-opened or
 * command-line file, the user's script and the default script, then moves the caret to any
 * reported error line. LoadScript and SaveScript keep CONFIG.OpenScriptFilename and
 * CONFIG.SaveScriptFilename in step. The editor's Modified flag is mirrored into CONFIG.bDirty,
 * which ConfirmDiscard reads before opening another file or closing. A tree beside the editor
 * lists host types, each filled by ClassExplorer when first expanded, and the selected node's
 * tooltip shows in a label below it. Settings are saved once the window has closed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ResourceLoading;

namespace FSE
{
    /// <summary>
    /// The editor window: the script in a SyntaxEdit, the File and Help menus, and the class
    /// explorer of the host's types. Program finds a running instance by the window title.
    /// </summary>
    public class frmMain : Form
    {
        private IContainer components;
        internal QWhale.Editor.SyntaxEdit txtScript;
        internal TreeView tvClasses;
        private Label lblInfo;
        private SplitContainer splitMain;
        private MenuStrip mnuMain;

        public frmMain()
        {
            InitializeComponent();
            ResourceApplier.load_resources(this);

            // The command line's file (or the last loaded one), else the user's script, else the
            // default script; the first that exists is opened.
            foreach (string sFile in new string[] { CONFIG.OpenScriptFilename, CONFIG.GetPath("userscript"), CONFIG.GetPath("defaultscript") })
            {
                // Empty entries are skipped, for example when no file was given and none was
                // loaded before, so File.Exists never sees them.
                if (!String.IsNullOrEmpty(sFile) && File.Exists(sFile))
                {
                    LoadScript(sFile);
                    break;
                }
            }
            // Focus goes to the editor even when no script was found and the buffer is empty.
            this.ActiveControl = txtScript;
            // The error line is 1-based; the editor counts lines from zero.
            if (CONFIG.iErrorLine > 0)
            {
                txtScript.MoveToLine(CONFIG.iErrorLine - 1);
            }
        }

        private void LoadScript(string sFile)
        {
            // If opening or reading throws, the CONFIG names below are left as they were.
            using (FileStream oFS = new FileStream(sFile, FileMode.Open, FileAccess.Read))
            {
                txtScript.Source.LoadStream(oFS, Encoding.UTF8);
            }
            CONFIG.OpenScriptFilename = sFile;
            // The default script is never overwritten; its edits are saved as the user's script.
            CONFIG.SaveScriptFilename = sFile == CONFIG.GetPath("defaultscript") ? CONFIG.GetPath("userscript") : sFile;
            // Resetting Modified marks the loaded text as saved; when the flag changes,
            // txtScript_ModifiedChanged clears CONFIG.bDirty as well.
            txtScript.Modified = false;
        }

        /// <summary>
        /// Writes the script to CONFIG.SaveScriptFilename, asking for a name when there is none
        /// or when bAskName is set. Returns false when nothing was saved.
        /// </summary>
        private bool SaveScript(bool bAskName)
        {
            if (bAskName || String.IsNullOrEmpty(CONFIG.SaveScriptFilename))
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = "Script Files (*.js)|*.js|All Files (*.*)|*.*";
                    // The dialog starts with the current save name, so Save As proposes the file
                    // that plain Save would write.
                    dlg.FileName = CONFIG.SaveScriptFilename;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                    // Cancelling returns false before anything is written. Otherwise both names
                    // take the chosen file, so later plain saves go there.
                    CONFIG.OpenScriptFilename = CONFIG.SaveScriptFilename = dlg.FileName;
                }
            }
            try
            {
                // The text is written as UTF-8 with a byte order mark, the same encoding
                // LoadScript reads.
                File.WriteAllText(CONFIG.SaveScriptFilename, txtScript.Text, new UTF8Encoding(true));
                // After a save, the save name becomes the open file. Edits of the default script
                // therefore leave the user's script as the file remembered at close.
                CONFIG.OpenScriptFilename = CONFIG.SaveScriptFilename;
            }
            catch (Exception eX)
            {
                // On a failed write Modified stays set, so the edits still count as unsaved and
                // ConfirmDiscard will ask again.
                MessageBox.Show(eX.Message, "Save Failed");
                return false;
            }
            txtScript.Modified = false;
            return true;
        }

        /// <summary>
        /// Asks about unsaved changes; false means the user cancelled or the save failed.
        /// </summary>
        private bool ConfirmDiscard()
        {
            if (!CONFIG.bDirty) return true;
            // Cancel leaves the switch and reaches the final return false. Yes returns whatever
            // the save reports.
            switch (MessageBox.Show("Save changes to the script?", "Fiddler ScriptEditor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
            {
                case DialogResult.Yes: return SaveScript(false);
                case DialogResult.No: return true;
            }
            return false;
        }

        private void miOpen_Click(object sender, EventArgs e)
        {
            // Opening stops if the user cancels or the save fails, so unsaved edits are not
            // replaced.
            if (!ConfirmDiscard()) return;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Script Files (*.js)|*.js|All Files (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    LoadScript(dlg.FileName);
                }
            }
        }

        private void txtScript_ModifiedChanged(object sender, EventArgs e)
        {
            // Keeps CONFIG.bDirty equal to the editor's flag, so ConfirmDiscard asks only while
            // edits are unsaved.
            CONFIG.bDirty = txtScript.Modified;
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!ConfirmDiscard())
            {
                // The window stays open with its edits, and FormClosed, with its settings save,
                // does not run.
                e.Cancel = true;
            }
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Remembers the open file, so the next start without arguments reopens it.
            CONFIG.SaveSettings();
        }

        private void tvClasses_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Root nodes hold the host type name in Tag and start with a placeholder child.
            if (e.Node.Parent == null)
            {
                try
                {
                    // Exceptions are shown rather than rethrown, so the node still expands with
                    // whatever children it then has.
                    ClassExplorer.CalcTreeView(e.Node, (string)e.Node.Tag);
                }
                catch (Exception eX)
                {
                    MessageBox.Show(eX.Message, "Class Exploration Failed");
                }
            }
        }

        private void tvClasses_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // A node without tooltip text clears the label.
            lblInfo.Text = e.Node.ToolTipText;
        }

        private void tvClasses_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C copies the selected node's text.
            if (e.Modifiers == Keys.Control && e.KeyCode == Keys.C && tvClasses.SelectedNode != null)
            {
                // Both flags stop the tree from also processing the key after the copy.
                e.Handled = e.SuppressKeyPress = true;
                Utilities.CopyToClipboard(tvClasses.SelectedNode.Text);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // components owns the editor control, which was created with it in
                // InitializeComponent.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Exit calls Close, so the FormClosing prompt runs just as it does for the window's close
        /// box. Every type node starts with a "Placeholder" child so that it shows an expand button
        /// before tvClasses_BeforeExpand fills it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.txtScript = new QWhale.Editor.SyntaxEdit(this.components);
            this.tvClasses = new TreeView();
            this.lblInfo = new Label();
            this.splitMain = new SplitContainer();
            this.mnuMain = new MenuStrip();

            ToolStripMenuItem miFile = new ToolStripMenuItem("&File");
            miFile.DropDownItems.Add(new ToolStripMenuItem("&Open...", null, this.miOpen_Click));
            miFile.DropDownItems.Add(new ToolStripMenuItem("&Save", null, delegate { SaveScript(false); }));
            miFile.DropDownItems.Add(new ToolStripMenuItem("Save &As...", null, delegate { SaveScript(true); }));
            miFile.DropDownItems.Add(new ToolStripSeparator());
            miFile.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, delegate { Close(); }));
            ToolStripMenuItem miHelp = new ToolStripMenuItem("&Help");
            miHelp.DropDownItems.Add(new ToolStripMenuItem("Send &Feedback...", null, delegate { Utilities.LaunchHyperlink("http://localhost/redir/?id=fsefeedback"); }));
            this.mnuMain.Items.AddRange(new ToolStripItem[] { miFile, miHelp });

            this.txtScript.Dock = DockStyle.Fill;
            this.txtScript.ModifiedChanged += new EventHandler(this.txtScript_ModifiedChanged);

            // The host types the class explorer offers; each node's Tag is the full type name.
            string[,] arrTypes = {
                { "FiddlerObject", "Fiddler.FiddlerScript" },
                { "FiddlerApplication", "Fiddler.FiddlerApplication" },
                { "FiddlerApplication.UI", "Fiddler.frmViewer" },
                { "CONFIG", "Fiddler.CONFIG" },
                { "Utilities", "Fiddler.Utilities" },
                { "Session", "Fiddler.Session" },
                { "HTTPRequestHeaders", "Fiddler.HTTPRequestHeaders" },
                { "HTTPResponseHeaders", "Fiddler.HTTPResponseHeaders" } };
            for (int i = 0; i < arrTypes.GetLength(0); i++)
            {
                TreeNode tn = this.tvClasses.Nodes.Add(arrTypes[i, 0]);
                tn.Tag = arrTypes[i, 1];
                tn.Nodes.Add("Placeholder");
            }
            this.tvClasses.Dock = DockStyle.Fill;
            this.tvClasses.ShowNodeToolTips = true;
            this.tvClasses.BeforeExpand += new TreeViewCancelEventHandler(this.tvClasses_BeforeExpand);
            this.tvClasses.AfterSelect += new TreeViewEventHandler(this.tvClasses_AfterSelect);
            this.tvClasses.KeyDown += new KeyEventHandler(this.tvClasses_KeyDown);

            this.lblInfo.Dock = DockStyle.Bottom;
            this.lblInfo.Height = 60;

            this.splitMain.Dock = DockStyle.Fill;
            this.splitMain.Panel1.Controls.Add(this.txtScript);
            this.splitMain.Panel2.Controls.Add(this.tvClasses);
            this.splitMain.Panel2.Controls.Add(this.lblInfo);

            this.ClientSize = new System.Drawing.Size(900, 600);
            this.splitMain.SplitterDistance = 640;
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.mnuMain);
            this.MainMenuStrip = this.mnuMain;
            this.Name = "frmMain";
            this.Text = "Fiddler ScriptEditor";
            this.FormClosing += new FormClosingEventHandler(this.frmMain_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.frmMain_FormClosed);
        }
    }
}
