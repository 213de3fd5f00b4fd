/*
 * A user control that edits a JScript.NET rules script in a syntax-highlighting editor, with a
 * search box, a go-to list of handler names and a class tree beside it. The constructor builds the
 * controls, registers assemblies with the parser's completion repository, then loads the custom
 * rules file, or the sample file when the custom one is missing. The editor's Modified flag drives
 * the Save button: loading and saving clear it, and editing sets it. The search box, go-to list
 * and class tree only move the caret or show information; only Save writes to disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;

using QWhale.Editor;
using QWhale.Editor.TextSource;
using QWhale.Syntax;
using QWhale.Syntax.CodeCompletion;
using QWhale.Syntax.Lexer;
using QWhale.Syntax.Parsers;

using Fiddler;

namespace RulesTab2
{
	/// <summary>
	/// Script editor with a top bar (save, go to, find, class view toggle) and a class explorer
	/// panel that starts hidden.
	/// </summary>
	public class RulesEditor : System.Windows.Forms.UserControl
	{
        /// <summary>
        /// Holds Environment.TickCount, in milliseconds since system start, taken just before each
        /// save writes the file.
        /// </summary>
        int iLastSave = 0;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel pnlTopNav;
		private System.Windows.Forms.Button btnSaveScript;
		internal QWhale.Editor.SyntaxEdit txtScript;
		private System.Windows.Forms.TextBox txtSearchFor;
		private System.Windows.Forms.ComboBox cbxGoTo;
		private System.Windows.Forms.Label lblGoto;
		private System.Windows.Forms.Panel pnlClassExplorer;
		private System.Windows.Forms.TreeView tv_Inspector;
		private System.Windows.Forms.Splitter splitter2;
		private System.Windows.Forms.Panel pnlInfo;
		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.CheckBox cbxClassView;
		private Splitter splitClassView;
		/// <summary>
		/// The parser is the editor's lexer, and each source created in ReloadScript gets it too.
		/// Its completion repository is filled in the constructor.
		/// </summary>
		internal JScriptNETParser parserJSNet;

        /// <summary>
        /// Each load gets a new source with the JScript.NET lexer, read as UTF-8. If the file
        /// cannot be opened, the current text stays. Errors only go to trace.
        /// </summary>
        internal void ReloadScript(string sFilename)
        {
            try
            {
                // Disposed on leaving the try, also when loading throws before the Close below.
                using System.IO.FileStream oFS = new System.IO.FileStream(sFilename, FileMode.Open, FileAccess.Read);
                this.txtScript.Source = new TextSource();
                ((TextSource)txtScript.Source).Lexer = parserJSNet;
                txtScript.Source.LoadStream(oFS, Encoding.UTF8);
                txtScript.Lines.UseSpaces = true;
                oFS.Close();
                // Clearing Modified disables Save through txtScript_ModifiedChanged.
                txtScript.Modified = false;
            }
            catch (Exception eX)
            {
                Trace.WriteLine(eX.Message);
            }
        }

		public RulesEditor() 
		{
			// This must run first because parserJSNet and txtScript are created here. The
			// repository cast and ReloadScript would otherwise hit null fields.
			InitializeComponent();

            // Think of this as the main() function of RulesTab, right before we make the editor canvas
			try
			{
                // Initialize the repository
                IReflectionRepository oRepository = (IReflectionRepository)parserJSNet.CompletionRepository;
                // Registers assemblies so completion can resolve script types. FiddlerScript is
                // also registered under the global name "FiddlerObject".
                oRepository.RegisterDefaultAssemblies();
                oRepository.RegisterAssembly(Assembly.GetEntryAssembly());
                oRepository.RegisterType("FiddlerObject", typeof(Fiddler.FiddlerScript), true);

                string sRulesFile = Fiddler.CONFIG.GetPath("CustomRules");
                // Falls back to the sample rules when there is no custom file. Save always writes
                // to the CustomRules path, so the first save creates that file.
                if (!File.Exists(sRulesFile))
                {
                    sRulesFile = Fiddler.CONFIG.GetPath("SampleRules");
                }
                // ReloadScript catches its own errors, so the catch below only sees failures from
                // assembly registration, path lookup or the cue text.
                ReloadScript(sRulesFile);
                Fiddler.Utilities.SetCueText(txtSearchFor, "Find...");
            }
			catch(Exception eX)
			{
				MessageBox.Show(eX.Message, "RulesTab2 Error");
			}
		}

		private void txtScript_ModifiedChanged(object sender, System.EventArgs e)
		{
			// Any edit sets Modified and enables Save. Loading or saving clears it and disables
			// Save again.
			btnSaveScript.Enabled = txtScript.Modified;
		}

		private void btnSaveScript_Click(object sender, System.EventArgs e)
		{
            try
            {
                iLastSave = Environment.TickCount;
                // UTF8Encoding(true) writes a byte order mark. ReloadScript reads the file as
                // UTF-8, so saved text loads back the same.
                System.IO.File.WriteAllText(Fiddler.CONFIG.GetPath("CustomRules"), 
                    txtScript.Text, new System.Text.UTF8Encoding(true));
                // This runs only after the write succeeds. If the write fails, Save stays enabled
                // so the user can retry.
                txtScript.Modified = false;
            }
            catch (Exception eX)
            {
                MessageBox.Show(eX.Message + "\r\n\r\n" + eX.StackTrace);
            }
        }

		private void pnlTopNav_DoubleClick(object sender, System.EventArgs e)
		{
			txtScript.Outlining.CollapseToDefinitions();
		}

		private void txtSearchFor_TextChanged(object sender, System.EventArgs e)
		{
			// Empty text resets the colour and returns to the top instead of searching. Green
			// means a match was found and red means none.
			if (txtSearchFor.Text.Length > 0)
			{
				// The search runs on every keystroke and starts from the caret, wrapping to the
				// top. Typing "oSes" after "oSe" can therefore stay on the same match or move
				// forward.
				txtSearchFor.BackColor = 
					this.txtScript.Find(txtSearchFor.Text, 
					SearchOptions.RestartAtTop | SearchOptions.ScopeFromCaret) ? Color.LightGreen : Color.Red;
			}
			else
			{
                txtSearchFor.BackColor = System.Drawing.Color.FromKnownColor(KnownColor.Window);
				// MoveToLine(0) is used here as the top of the script, so line indexes start at
				// zero.
				txtScript.MoveToLine(0);
			}
		}

		private void txtSearchFor_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Up:
					// Up and Down move the editor caret while focus stays in the search box.
					this.txtScript.MoveToLine(this.txtScript.Position.Y-1);
					e.Handled = true;
					break;
				case Keys.Down:
					this.txtScript.MoveToLine(this.txtScript.Position.Y+1);
					e.Handled = true;
					break;
				case Keys.Escape:
					this.txtSearchFor.Clear();
					e.Handled = true;
                    // SuppressKeyPress stops the key from also reaching the text box as a
                    // character.
                    e.SuppressKeyPress = true;
					break;
				case Keys.Enter:
				case Keys.F3:
					// Unlike typing, this finds the next match and does not update the green or
					// red background.
					this.txtScript.Find(txtSearchFor.Text, SearchOptions.ScopeFromCaret | SearchOptions.FindNext);
					e.Handled = true;
                    e.SuppressKeyPress = true;
					break;
			}
			
		}
    
		private void txtSearchFor_Enter(object sender, System.EventArgs e)
		{
			// Selecting everything on entry lets the next keystroke replace the old term.
			this.txtSearchFor.SelectAll();
		}

		private void actScrollToText(string methodName)
		{
			// The signature pattern comes from the helper for the current script language, not
			// from a fixed regex.
			Regex oSignatureFinder = ScriptHelperFactory.Instance.GetHelper(FiddlerApplication.scriptRules.Language).ComposeRegexMatchingSignatureOf(methodName);
			
			// The pattern comes from the regex argument. If nothing matches, the caret and the
			// text stay as they are.
			if (txtScript.Find(" ", SearchOptions.RegularExpressions | SearchOptions.RestartAtTop | SearchOptions.ScopeFromCaret, oSignatureFinder))
			{ // For some reason, the QW textbox doesn't move the cursor to the found text; just gives it focus.
                txtScript.Source.State |= (QWhale.Editor.TextSource.NotifyState)262144;
			}
		}

		private void cbxGoTo_SelectionChangeCommitted(object sender, System.EventArgs e)
		{
			// The last list entry is the reference link, not a method. Resetting to -1 lets the
			// same entry be chosen again.
			if (cbxGoTo.SelectedIndex == (cbxGoTo.Items.Count - 1))
			{
				Utilities.LaunchHyperlink(Fiddler.CONFIG.GetUrl("REDIR")+"fiddlerscriptcookbook");
				cbxGoTo.SelectedIndex = -1;
				return;
			}
			
			// The selected text, for example "OnBeforeRequest", is passed as the method name for
			// the signature regex.
			this.actScrollToText(cbxGoTo.Text);
			cbxGoTo.SelectedIndex = -1;
			// Focus goes back to the editor, so keys typed next edit the script and do not change
			// the list.
			this.txtScript.Focus();
		}

		private void tv_Inspector_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (e.Node == null) return;
			// Root nodes get their tooltip text in the designer. Child nodes show whatever
			// CalcTreeView put in ToolTipText.
			lblInfo.Text = e.Node.ToolTipText;
		}

		private void tv_Inspector_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			// Only root nodes are filled, each starting with a "Placeholder" child. Tag holds the
			// full type name, and the node text is used when Tag is empty.
			if (e.Node.Parent == null)
			{ // Expanding the root node; calculate the view.
				try
				{
					// For "FiddlerApplication.UI", the Tag "Fiddler.frmViewer" is used instead,
					// because the text is not a type name.
					string sType = e.Node.Text;
					if (e.Node.Tag != null && ((string)e.Node.Tag).Length > 0)
						sType = (string)e.Node.Tag;

					// A failure here shows a message box, but the expand event still goes ahead.
					FSE.ClassExplorer.CalcTreeView(e.Node, sType);
				}
				catch(Exception eX)
				{
					MessageBox.Show(eX.Message, "Class Exploration Failed");
				}
			}
		}

		private void tv_Inspector_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+C copies the selected node's text.
			if (e.Modifiers == Keys.Control && e.KeyCode == Keys.C && tv_Inspector.SelectedNode != null)
			{
				// Setting SuppressKeyPress keeps the tree from acting on the C key as a character.
				e.Handled = e.SuppressKeyPress = true;
				Fiddler.Utilities.CopyToClipboard(tv_Inspector.SelectedNode.Text);
			}
		}

		#region Windows Designer Generated Code

		/// <summary>
		/// Only the components container is disposed here. The editor was built with that
		/// container, while child controls are disposed by the base class.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RulesEditor));
			System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode2 = new System.Windows.Forms.TreeNode("FiddlerObject", new System.Windows.Forms.TreeNode[] {
            treeNode1});
			System.Windows.Forms.TreeNode treeNode3 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode4 = new System.Windows.Forms.TreeNode("FiddlerApplication", new System.Windows.Forms.TreeNode[] {
            treeNode3});
			System.Windows.Forms.TreeNode treeNode5 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode6 = new System.Windows.Forms.TreeNode("FiddlerApplication.UI", new System.Windows.Forms.TreeNode[] {
            treeNode5});
			System.Windows.Forms.TreeNode treeNode7 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode8 = new System.Windows.Forms.TreeNode("CONFIG", new System.Windows.Forms.TreeNode[] {
            treeNode7});
			System.Windows.Forms.TreeNode treeNode9 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode10 = new System.Windows.Forms.TreeNode("Utilities", new System.Windows.Forms.TreeNode[] {
            treeNode9});
			System.Windows.Forms.TreeNode treeNode11 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode12 = new System.Windows.Forms.TreeNode("Session", new System.Windows.Forms.TreeNode[] {
            treeNode11});
			System.Windows.Forms.TreeNode treeNode13 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode14 = new System.Windows.Forms.TreeNode("HTTPRequestHeaders", new System.Windows.Forms.TreeNode[] {
            treeNode13});
			System.Windows.Forms.TreeNode treeNode15 = new System.Windows.Forms.TreeNode("Placeholder");
			System.Windows.Forms.TreeNode treeNode16 = new System.Windows.Forms.TreeNode("HTTPResponseHeaders", new System.Windows.Forms.TreeNode[] {
            treeNode15});
			this.txtScript = new QWhale.Editor.SyntaxEdit(this.components);
			this.parserJSNet = new QWhale.Syntax.Parsers.JScriptNETParser();
			this.pnlTopNav = new System.Windows.Forms.Panel();
			this.cbxClassView = new System.Windows.Forms.CheckBox();
			this.lblGoto = new System.Windows.Forms.Label();
			this.cbxGoTo = new System.Windows.Forms.ComboBox();
			this.txtSearchFor = new System.Windows.Forms.TextBox();
			this.btnSaveScript = new System.Windows.Forms.Button();
			this.pnlClassExplorer = new System.Windows.Forms.Panel();
			this.tv_Inspector = new System.Windows.Forms.TreeView();
			this.splitter2 = new System.Windows.Forms.Splitter();
			this.pnlInfo = new System.Windows.Forms.Panel();
			this.lblInfo = new System.Windows.Forms.Label();
			this.splitClassView = new System.Windows.Forms.Splitter();
			this.pnlTopNav.SuspendLayout();
			this.pnlClassExplorer.SuspendLayout();
			this.pnlInfo.SuspendLayout();
			this.SuspendLayout();
			// 
			// txtScript
			// 
			this.txtScript.BackColor = System.Drawing.SystemColors.Window;
			this.txtScript.Braces.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
			this.txtScript.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.txtScript.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtScript.Font = new System.Drawing.Font("Lucida Console", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.txtScript.Gutter.BrushColor = System.Drawing.SystemColors.Window;
			this.txtScript.Gutter.LineNumbersBackColor = System.Drawing.SystemColors.GrayText;
			this.txtScript.Gutter.Options = ((QWhale.Editor.GutterOptions)(26));
			this.txtScript.Lexer = this.parserJSNet;
			this.txtScript.LineSeparator.Options = ((QWhale.Editor.SeparatorOptions)(16));
			this.txtScript.Location = new System.Drawing.Point(0, 28);
			this.txtScript.Name = "txtScript";
			this.txtScript.Outlining.AllowOutlining = true;
			this.txtScript.Scrolling.Options = ((QWhale.Editor.ScrollingOptions)(101));
			this.txtScript.SearchGlobal = false;
			this.txtScript.Selection.Options = ((QWhale.Editor.SelectionOptions)(33536));
			this.txtScript.Size = new System.Drawing.Size(250, 352);
			this.txtScript.TabIndex = 1;
			this.txtScript.Text = "";
			this.txtScript.ModifiedChanged += new System.EventHandler(this.txtScript_ModifiedChanged);
			// 
			// parserJSNet
			// 
			this.parserJSNet.CodeCompletionChars = new char[] {
        '.',
        '(',
        ',',
        '/'};
			this.parserJSNet.DefaultState = 0;
			this.parserJSNet.Options = ((QWhale.Syntax.SyntaxOptions)(7));
			this.parserJSNet.XmlScheme = resources.GetString("parserJSNet.XmlScheme");
			// 
			// pnlTopNav
			// 
			this.pnlTopNav.Controls.Add(this.cbxClassView);
			this.pnlTopNav.Controls.Add(this.lblGoto);
			this.pnlTopNav.Controls.Add(this.cbxGoTo);
			this.pnlTopNav.Controls.Add(this.txtSearchFor);
			this.pnlTopNav.Controls.Add(this.btnSaveScript);
			this.pnlTopNav.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlTopNav.Location = new System.Drawing.Point(0, 0);
			this.pnlTopNav.Name = "pnlTopNav";
			this.pnlTopNav.Size = new System.Drawing.Size(493, 28);
			this.pnlTopNav.TabIndex = 0;
			this.pnlTopNav.DoubleClick += new System.EventHandler(this.pnlTopNav_DoubleClick);
			// 
			// cbxClassView
			// 
			this.cbxClassView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.cbxClassView.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxClassView.AutoSize = true;
			this.cbxClassView.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.cbxClassView.Location = new System.Drawing.Point(420, 2);
			this.cbxClassView.MinimumSize = new System.Drawing.Size(70, 0);
			this.cbxClassView.Name = "cbxClassView";
			this.cbxClassView.Size = new System.Drawing.Size(70, 23);
			this.cbxClassView.TabIndex = 4;
			this.cbxClassView.Text = "ClassView";
			this.cbxClassView.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxClassView.UseVisualStyleBackColor = true;
			this.cbxClassView.CheckedChanged += new System.EventHandler(this.cbxClassView_CheckedChanged);
			// 
			// lblGoto
			// 
			this.lblGoto.AutoSize = true;
			this.lblGoto.Location = new System.Drawing.Point(104, 7);
			this.lblGoto.Name = "lblGoto";
			this.lblGoto.Size = new System.Drawing.Size(37, 13);
			this.lblGoto.TabIndex = 1;
			this.lblGoto.Text = "Go to:";
			this.lblGoto.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.lblGoto.DoubleClick += new System.EventHandler(this.lblGoto_DoubleClick);
			// 
			// cbxGoTo
			// 
			this.cbxGoTo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxGoTo.FormattingEnabled = true;
			this.cbxGoTo.Items.AddRange(new object[] {
            "OnBeforeRequest",
            "OnBeforeResponse",
            "OnPeekAtRequestHeaders",
            "OnPeekAtResponseHeaders",
            "OnExecAction",
            "OnAttach",
            "OnDetach",
            "OnBoot",
            "OnShutdown",
            "* FiddlerScript Reference"});
			this.cbxGoTo.Location = new System.Drawing.Point(147, 4);
			this.cbxGoTo.Name = "cbxGoTo";
			this.cbxGoTo.Size = new System.Drawing.Size(142, 21);
			this.cbxGoTo.TabIndex = 2;
			this.cbxGoTo.SelectionChangeCommitted += new System.EventHandler(this.cbxGoTo_SelectionChangeCommitted);
			// 
			// txtSearchFor
			// 
			this.txtSearchFor.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtSearchFor.BackColor = System.Drawing.SystemColors.Window;
			this.txtSearchFor.ForeColor = System.Drawing.Color.Black;
			this.txtSearchFor.Location = new System.Drawing.Point(295, 3);
			this.txtSearchFor.Name = "txtSearchFor";
			this.txtSearchFor.Size = new System.Drawing.Size(115, 21);
			this.txtSearchFor.TabIndex = 3;
			this.txtSearchFor.TextChanged += new System.EventHandler(this.txtSearchFor_TextChanged);
			this.txtSearchFor.Enter += new System.EventHandler(this.txtSearchFor_Enter);
			this.txtSearchFor.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtSearchFor_KeyDown);
			// 
			// btnSaveScript
			// 
			this.btnSaveScript.Enabled = false;
			this.btnSaveScript.Location = new System.Drawing.Point(3, 2);
			this.btnSaveScript.Name = "btnSaveScript";
			this.btnSaveScript.Size = new System.Drawing.Size(84, 23);
			this.btnSaveScript.TabIndex = 0;
			this.btnSaveScript.Text = "Save Scr&ipt";
			this.btnSaveScript.UseVisualStyleBackColor = true;
			this.btnSaveScript.Click += new System.EventHandler(this.btnSaveScript_Click);
			// 
			// pnlClassExplorer
			// 
			this.pnlClassExplorer.Controls.Add(this.tv_Inspector);
			this.pnlClassExplorer.Controls.Add(this.splitter2);
			this.pnlClassExplorer.Controls.Add(this.pnlInfo);
			this.pnlClassExplorer.Dock = System.Windows.Forms.DockStyle.Right;
			this.pnlClassExplorer.Location = new System.Drawing.Point(253, 28);
			this.pnlClassExplorer.Name = "pnlClassExplorer";
			this.pnlClassExplorer.Size = new System.Drawing.Size(240, 352);
			this.pnlClassExplorer.TabIndex = 6;
			this.pnlClassExplorer.Visible = false;
			// 
			// tv_Inspector
			// 
			this.tv_Inspector.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tv_Inspector.Location = new System.Drawing.Point(0, 51);
			this.tv_Inspector.Name = "tv_Inspector";
			treeNode1.Name = "";
			treeNode1.Text = "Placeholder";
			treeNode2.Name = "";
			treeNode2.Tag = "Fiddler.FiddlerScript";
			treeNode2.Text = "FiddlerObject";
			treeNode2.ToolTipText = "The global object named \"FiddlerObject\" implements the FiddlerScript interface.";
			treeNode3.Name = "Node2";
			treeNode3.Text = "Placeholder";
			treeNode4.Name = "Node0";
			treeNode4.Tag = "Fiddler.FiddlerApplication";
			treeNode4.Text = "FiddlerApplication";
			treeNode4.ToolTipText = "The FiddlerApplication class exposes useful objects and events.";
			treeNode5.Name = "Node1";
			treeNode5.Text = "Placeholder";
			treeNode6.Name = "Node0";
			treeNode6.Tag = "Fiddler.frmViewer";
			treeNode6.Text = "FiddlerApplication.UI";
			treeNode6.ToolTipText = "The UI object exposes Fiddler\'s User-Interface and useful functions.";
			treeNode7.Name = "Node3";
			treeNode7.Text = "Placeholder";
			treeNode8.Name = "Node1";
			treeNode8.Tag = "Fiddler.CONFIG";
			treeNode8.Text = "CONFIG";
			treeNode8.ToolTipText = "The CONFIG object exposes Fiddler configuration settings.";
			treeNode9.Name = "Node1";
			treeNode9.Text = "Placeholder";
			treeNode10.Name = "Node0";
			treeNode10.Tag = "Fiddler.Utilities";
			treeNode10.Text = "Utilities";
			treeNode10.ToolTipText = "The Utilities class is full of useful static functions.";
			treeNode11.Name = "";
			treeNode11.Text = "Placeholder";
			treeNode12.Name = "";
			treeNode12.Tag = "Fiddler.Session";
			treeNode12.Text = "Session";
			treeNode12.ToolTipText = "Fiddler Session objects are generally passed into event handlers as the oSession v" +
				"ariable.";
			treeNode13.Name = "Node6";
			treeNode13.Text = "Placeholder";
			treeNode14.Name = "Node1";
			treeNode14.Tag = "Fiddler.HTTPRequestHeaders";
			treeNode14.Text = "HTTPRequestHeaders";
			treeNode14.ToolTipText = "Usually exposed as oSession.oRequest.";
			treeNode15.Name = "Node7";
			treeNode15.Text = "Placeholder";
			treeNode16.Name = "Node0";
			treeNode16.Tag = "Fiddler.HTTPResponseHeaders";
			treeNode16.Text = "HTTPResponseHeaders";
			treeNode16.ToolTipText = "Usually exposed as oSession.oResponse.";
			this.tv_Inspector.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode2,
            treeNode4,
            treeNode6,
            treeNode8,
            treeNode10,
            treeNode12,
            treeNode14,
            treeNode16});
			this.tv_Inspector.Size = new System.Drawing.Size(240, 301);
			this.tv_Inspector.TabIndex = 1;
			this.tv_Inspector.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.tv_Inspector_BeforeExpand);
			this.tv_Inspector.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tv_Inspector_AfterSelect);
			this.tv_Inspector.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tv_Inspector_KeyDown);
			// 
			// splitter2
			// 
			this.splitter2.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter2.Location = new System.Drawing.Point(0, 48);
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size(240, 3);
			this.splitter2.TabIndex = 6;
			this.splitter2.TabStop = false;
			// 
			// pnlInfo
			// 
			this.pnlInfo.Controls.Add(this.lblInfo);
			this.pnlInfo.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlInfo.Location = new System.Drawing.Point(0, 0);
			this.pnlInfo.Name = "pnlInfo";
			this.pnlInfo.Size = new System.Drawing.Size(240, 48);
			this.pnlInfo.TabIndex = 5;
			// 
			// lblInfo
			// 
			this.lblInfo.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lblInfo.Location = new System.Drawing.Point(0, 0);
			this.lblInfo.Name = "lblInfo";
			this.lblInfo.Size = new System.Drawing.Size(240, 48);
			this.lblInfo.TabIndex = 0;
			this.lblInfo.Text = "Click on a method for information.";
			this.lblInfo.UseMnemonic = false;
			// 
			// splitClassView
			// 
			this.splitClassView.Dock = System.Windows.Forms.DockStyle.Right;
			this.splitClassView.Location = new System.Drawing.Point(250, 28);
			this.splitClassView.Name = "splitClassView";
			this.splitClassView.Size = new System.Drawing.Size(3, 352);
			this.splitClassView.TabIndex = 7;
			this.splitClassView.TabStop = false;
			// 
			// RulesEditor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.txtScript);
			this.Controls.Add(this.splitClassView);
			this.Controls.Add(this.pnlClassExplorer);
			this.Controls.Add(this.pnlTopNav);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Name = "RulesEditor";
			this.Size = new System.Drawing.Size(493, 380);
			this.pnlTopNav.ResumeLayout(false);
			this.pnlTopNav.PerformLayout();
			this.pnlClassExplorer.ResumeLayout(false);
			this.pnlInfo.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#endregion

		private void cbxClassView_CheckedChanged(object sender, EventArgs e)
		{
			// The splitter stays docked when the panel is hidden.
			pnlClassExplorer.Visible = cbxClassView.Checked;
		}

		private void lblGoto_DoubleClick(object sender, EventArgs e)
		{
			// This does the same as double-clicking the top bar and folds the script down to its
			// definitions.
			txtScript.Outlining.CollapseToDefinitions();
		}

	}
}
