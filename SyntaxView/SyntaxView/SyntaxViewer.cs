/*
 * Fiddler inspector control that shows text in a read-only syntax-highlighting editor (synDoc)
 * docked above a footer panel. The quick-find box searches again on each keystroke from the caret
 * and turns green or red by the result, while Enter, F3, Escape, Up and Down in that box drive the
 * editor without moving focus. Each time the context menu opens, every command's enabled state is
 * rebuilt from the editor, and the format commands replace the whole document with reformatted
 * text. The word-wrap setting is read from Fiddler preferences at construction and written back
 * whenever the menu tick changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Fiddler;
using System.IO;
using System.Xml;
using QWhale.Editor;
using QWhale.Editor.Dialogs;
using QWhale.Editor.TextSource;
using Readability;

namespace SyntaxView
{
    /// <summary>
    /// Editor panel with a footer of caret position, read-only label, quick-find box and Find &amp;
    /// Replace button. Its context menu enables each command from the editor's current state.
    /// </summary>
    public class SyntaxViewer : UserControl
    {
        public System.Windows.Forms.Panel pnlFoot;
        private System.Windows.Forms.Button btnFind;
        public System.Windows.Forms.Label lblReadOnly;
        internal QWhale.Editor.SyntaxEdit synDoc;
		/// <summary>
		/// Its scheme, set in InitializeComponent, holds only a version element, and this class
		/// never attaches it to synDoc.
		/// </summary>
		public QWhale.Syntax.Schemes.LanguageParser oParsers;
        public System.Windows.Forms.Label lblCaretPosition;
        private System.Windows.Forms.ContextMenuStrip mnuContext;
        private System.Windows.Forms.ToolStripMenuItem miFind;
        private System.Windows.Forms.ToolStripSeparator miSplit2;
        private System.Windows.Forms.ToolStripMenuItem miOptions;
        private System.Windows.Forms.ToolStripMenuItem miCut;
        private System.Windows.Forms.ToolStripMenuItem miCopy;
        private System.Windows.Forms.ToolStripMenuItem miPaste;
        private System.Windows.Forms.ToolStripSeparator miSplit1;
        private System.Windows.Forms.ToolStripMenuItem miUndo;
        private System.Windows.Forms.ToolStripMenuItem miRedo;
        private System.Windows.Forms.ToolStripSeparator miSplit3;
		/// <summary>
		/// Loads its lexer scheme from the control's resource file; like oParsers, it is not
		/// attached to synDoc in this class.
		/// </summary>
		public QWhale.Syntax.Parser oCSSParser;
        private System.Windows.Forms.ToolStripMenuItem miWordWrap;
        private System.Windows.Forms.TextBox txtSearchFor;
        internal System.Windows.Forms.ToolStripMenuItem miFormatXML;
        private System.Windows.Forms.ToolStripMenuItem miFormatScript;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStripMenuItem miSendToTextWizard;
        private System.Windows.Forms.ToolStripMenuItem miFormatCSS;
        /// <summary>
        /// Read only by miFormatXML_Click, which uses it both to write the indented XML and to load
        /// it back; this class never assigns it.
        /// </summary>
        public System.Text.Encoding oEncoding;

        /// <summary>
        /// Controls such as txtSearchFor exist only after InitializeComponent runs, so the setup
        /// below must follow that call.
        /// </summary>
        public SyntaxViewer()
        {
            InitializeComponent();

            Utilities.SetCueText(txtSearchFor, " QuickFind...");
            // Word wrap defaults to on. miWordWrap_CheckedChanged writes back to the same
            // preference key, so the choice carries over to new instances.
            synDoc.WordWrap = FiddlerApplication.Prefs.GetBoolPref("fiddler.inspectors.response.syntaxview.wordwrap", true);
        }

        /// <summary>
        /// synDoc and mnuContext were created with the components container, so disposing it
        /// releases them; base.Dispose then handles the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. synDoc is added before pnlFoot, and docking lays out the later-added
        /// control first, so the footer takes the bottom 30 pixels and the editor fills the rest.
        /// UseDefaultMenu is false, so mnuContext is the editor's only context menu, and miFind
        /// shares btnFind_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyntaxViewer));
            this.pnlFoot = new System.Windows.Forms.Panel();
            this.btnFind = new System.Windows.Forms.Button();
            this.txtSearchFor = new System.Windows.Forms.TextBox();
            this.lblCaretPosition = new System.Windows.Forms.Label();
            this.lblReadOnly = new System.Windows.Forms.Label();
            this.synDoc = new QWhale.Editor.SyntaxEdit(this.components);
            this.mnuContext = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miCut = new System.Windows.Forms.ToolStripMenuItem();
            this.miCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.miPaste = new System.Windows.Forms.ToolStripMenuItem();
            this.miFormatCSS = new System.Windows.Forms.ToolStripMenuItem();
            this.miFormatXML = new System.Windows.Forms.ToolStripMenuItem();
            this.miFormatScript = new System.Windows.Forms.ToolStripMenuItem();
            this.miSendToTextWizard = new System.Windows.Forms.ToolStripMenuItem();
            this.miSplit1 = new System.Windows.Forms.ToolStripSeparator();
            this.miUndo = new System.Windows.Forms.ToolStripMenuItem();
            this.miRedo = new System.Windows.Forms.ToolStripMenuItem();
            this.miSplit2 = new System.Windows.Forms.ToolStripSeparator();
            this.miFind = new System.Windows.Forms.ToolStripMenuItem();
            this.miSplit3 = new System.Windows.Forms.ToolStripSeparator();
            this.miWordWrap = new System.Windows.Forms.ToolStripMenuItem();
            this.miOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.oParsers = new QWhale.Syntax.Schemes.LanguageParser();
            this.oCSSParser = new QWhale.Syntax.Parser();
            this.pnlFoot.SuspendLayout();
            this.mnuContext.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlFoot
            // 
            this.pnlFoot.Controls.Add(this.btnFind);
            this.pnlFoot.Controls.Add(this.txtSearchFor);
            this.pnlFoot.Controls.Add(this.lblCaretPosition);
            this.pnlFoot.Controls.Add(this.lblReadOnly);
            this.pnlFoot.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlFoot.Location = new System.Drawing.Point(0, 242);
            this.pnlFoot.Name = "pnlFoot";
            this.pnlFoot.Size = new System.Drawing.Size(432, 30);
            this.pnlFoot.TabIndex = 1;
            // 
            // btnFind
            // 
            this.btnFind.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnFind.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFind.Location = new System.Drawing.Point(263, 4);
            this.btnFind.Name = "btnFind";
            this.btnFind.Size = new System.Drawing.Size(95, 22);
            this.btnFind.TabIndex = 1;
            this.btnFind.Text = "Fi&nd && Replace";
            this.btnFind.Click += new System.EventHandler(this.btnFind_Click);
            // 
            // txtSearchFor
            // 
            this.txtSearchFor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSearchFor.BackColor = System.Drawing.SystemColors.Window;
            this.txtSearchFor.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtSearchFor.ForeColor = System.Drawing.Color.Black;
            this.txtSearchFor.Location = new System.Drawing.Point(68, 5);
            this.txtSearchFor.Name = "txtSearchFor";
            this.txtSearchFor.Size = new System.Drawing.Size(189, 21);
            this.txtSearchFor.TabIndex = 5;
            this.txtSearchFor.TextChanged += new System.EventHandler(this.txtSearchFor_TextChanged);
            this.txtSearchFor.Enter += new System.EventHandler(this.txtSearchFor_Enter);
            this.txtSearchFor.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtSearchFor_KeyDown);
            // 
            // lblCaretPosition
            // 
            this.lblCaretPosition.AutoSize = true;
            this.lblCaretPosition.Location = new System.Drawing.Point(3, 9);
            this.lblCaretPosition.Name = "lblCaretPosition";
            this.lblCaretPosition.Size = new System.Drawing.Size(23, 13);
            this.lblCaretPosition.TabIndex = 4;
            this.lblCaretPosition.Text = "0:0";
            // 
            // lblReadOnly
            // 
            this.lblReadOnly.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblReadOnly.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblReadOnly.Location = new System.Drawing.Point(355, 5);
            this.lblReadOnly.Name = "lblReadOnly";
            this.lblReadOnly.Size = new System.Drawing.Size(73, 20);
            this.lblReadOnly.TabIndex = 2;
            this.lblReadOnly.Text = "Readonly";
            this.lblReadOnly.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // synDoc
            // 
            this.synDoc.BackColor = System.Drawing.SystemColors.Window;
            this.synDoc.ContextMenuStrip = this.mnuContext;
            this.synDoc.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.synDoc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.synDoc.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.synDoc.Gutter.BrushColor = System.Drawing.SystemColors.Window;
            this.synDoc.Gutter.LineNumbersAlignment = System.Drawing.StringAlignment.Far;
            this.synDoc.Gutter.Options = QWhale.Editor.GutterOptions.DrawLineNumbers | QWhale.Editor.GutterOptions.DrawBookmarks | QWhale.Editor.GutterOptions.DrawBrackets | QWhale.Editor.GutterOptions.LinesAsToolTip;
            this.synDoc.Location = new System.Drawing.Point(0, 0);
            this.synDoc.Name = "synDoc";
            this.synDoc.ReadOnly = true;
            this.synDoc.Scrolling.Options = QWhale.Editor.ScrollingOptions.AllowScroll | QWhale.Editor.ScrollingOptions.DrawVerticalBar | QWhale.Editor.ScrollingOptions.SmoothVerticalScrolling;
            this.synDoc.SearchGlobal = false;
            this.synDoc.Selection.Options = QWhale.Editor.SelectionOptions.ContextMenuEnabled;
            this.synDoc.Size = new System.Drawing.Size(432, 242);
            this.synDoc.SyntaxPaint.ReadonlyBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(250)))), ((int)(((byte)(250)))));
            this.synDoc.TabIndex = 2;
            this.synDoc.Text = "";
            this.synDoc.UseDefaultMenu = false;
            this.synDoc.SourceStateChanged += new QWhale.Editor.NotifyEvent(this.synDoc_SourceStateChanged);
            // 
            // mnuContext
            // 
            this.mnuContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miCut,
            this.miCopy,
            this.miPaste,
            this.miFormatCSS,
            this.miFormatXML,
            this.miFormatScript,
            this.miSendToTextWizard,
            this.miSplit1,
            this.miUndo,
            this.miRedo,
            this.miSplit2,
            this.miFind,
            this.miSplit3,
            this.miWordWrap,
            this.miOptions});
            this.mnuContext.Name = "mnuContext";
            this.mnuContext.Size = new System.Drawing.Size(185, 286);
            this.mnuContext.Opening += new System.ComponentModel.CancelEventHandler(this.mnuContext_Opening);
            // 
            // miCut
            // 
            this.miCut.Name = "miCut";
            this.miCut.Size = new System.Drawing.Size(184, 22);
            this.miCut.Text = "Cu&t";
            this.miCut.Click += new System.EventHandler(this.miCut_Click);
            // 
            // miCopy
            // 
            this.miCopy.Name = "miCopy";
            this.miCopy.Size = new System.Drawing.Size(184, 22);
            this.miCopy.Text = "&Copy";
            this.miCopy.Click += new System.EventHandler(this.miCopy_Click);
            // 
            // miPaste
            // 
            this.miPaste.Name = "miPaste";
            this.miPaste.Size = new System.Drawing.Size(184, 22);
            this.miPaste.Text = "&Paste";
            this.miPaste.Click += new System.EventHandler(this.miPaste_Click);
            // 
            // miFormatCSS
            // 
            this.miFormatCSS.Name = "miFormatCSS";
            this.miFormatCSS.Size = new System.Drawing.Size(184, 22);
            this.miFormatCSS.Text = "F&ormat CSS";
            this.miFormatCSS.Click += new System.EventHandler(this.miFormatCSS_Click);
            // 
            // miFormatXML
            // 
            this.miFormatXML.Name = "miFormatXML";
            this.miFormatXML.Size = new System.Drawing.Size(184, 22);
            this.miFormatXML.Text = "Format &XML";
            this.miFormatXML.Click += new System.EventHandler(this.miFormatXML_Click);
            // 
            // miFormatScript
            // 
            this.miFormatScript.Name = "miFormatScript";
            this.miFormatScript.Size = new System.Drawing.Size(184, 22);
            this.miFormatScript.Text = "Format Script/&JSON";
            this.miFormatScript.Click += new System.EventHandler(this.miFormatScript_Click);
            // 
            // miSendToTextWizard
            // 
            this.miSendToTextWizard.Name = "miSendToTextWizard";
            this.miSendToTextWizard.Size = new System.Drawing.Size(184, 22);
            this.miSendToTextWizard.Text = "S&end to TextWizard...";
            this.miSendToTextWizard.Click += new System.EventHandler(this.miSendToTextWizard_Click);
            // 
            // miSplit1
            // 
            this.miSplit1.Name = "miSplit1";
            this.miSplit1.Size = new System.Drawing.Size(181, 6);
            // 
            // miUndo
            // 
            this.miUndo.Name = "miUndo";
            this.miUndo.Size = new System.Drawing.Size(184, 22);
            this.miUndo.Text = "&Undo";
            this.miUndo.Click += new System.EventHandler(this.miUndo_Click);
            // 
            // miRedo
            // 
            this.miRedo.Name = "miRedo";
            this.miRedo.Size = new System.Drawing.Size(184, 22);
            this.miRedo.Text = "&Redo";
            this.miRedo.Click += new System.EventHandler(this.miRedo_Click);
            // 
            // miSplit2
            // 
            this.miSplit2.Name = "miSplit2";
            this.miSplit2.Size = new System.Drawing.Size(181, 6);
            // 
            // miFind
            // 
            this.miFind.Name = "miFind";
            this.miFind.Size = new System.Drawing.Size(184, 22);
            this.miFind.Text = "&Find && Replace...";
            this.miFind.Click += new System.EventHandler(this.btnFind_Click);
            // 
            // miSplit3
            // 
            this.miSplit3.Name = "miSplit3";
            this.miSplit3.Size = new System.Drawing.Size(181, 6);
            // 
            // miWordWrap
            // 
            this.miWordWrap.CheckOnClick = true;
            this.miWordWrap.Name = "miWordWrap";
            this.miWordWrap.Size = new System.Drawing.Size(184, 22);
            this.miWordWrap.Text = "&Word Wrap";
            this.miWordWrap.CheckedChanged += new System.EventHandler(this.miWordWrap_CheckedChanged);
            // 
            // miOptions
            // 
            this.miOptions.Name = "miOptions";
            this.miOptions.Size = new System.Drawing.Size(184, 22);
            this.miOptions.Text = "E&ditor Options...";
            this.miOptions.Click += new System.EventHandler(this.miOptions_Click);
            // 
            // oParsers
            // 
            this.oParsers.DefaultState = 0;
            this.oParsers.XmlScheme = "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<LexScheme xmlns:xsi=\"http://www.w3.org/2001/X" +
                "MLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                "\r\n  <Version>1.1</Version>\r\n</LexScheme>";
            // 
            // oCSSParser
            // 
            this.oCSSParser.DefaultState = 0;
            this.oCSSParser.XmlScheme = resources.GetString("oCSSParser.XmlScheme");
            // 
            // SyntaxViewer
            // 
            this.Controls.Add(this.synDoc);
            this.Controls.Add(this.pnlFoot);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.Name = "SyntaxViewer";
            this.Size = new System.Drawing.Size(432, 272);
            this.pnlFoot.ResumeLayout(false);
            this.pnlFoot.PerformLayout();
            this.mnuContext.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Also the Click handler for miFind, so the button and the menu item are both logged as
        /// the same FindAndReplace feature.
        /// </summary>
        private void btnFind_Click(object sender, System.EventArgs e)
        {
            FiddlerApplication.oTelemetry.TrackFeature("SyntaxView", "FindAndReplace", null);
            synDoc.DisplaySearchDialog(this);
        }

        /// <summary>
        /// The event reports several kinds of state change in one flag set; only the CARET bit
        /// updates the footer label.
        /// </summary>
        private void synDoc_SourceStateChanged(object sender, QWhale.Editor.NotifyEventArgs e)
        {
            if ((e.State & QWhale.Editor.NotifyState.CARET) != 0)
            {
                // Shown as line:column, with Y before X.
                lblCaretPosition.Text = (synDoc.Position.Y).ToString() + ":" + (synDoc.Position.X).ToString();
            }
        }

        /// <summary>
        /// Runs on every opening, so each item reflects the editor's state at that moment rather
        /// than when the control was built.
        /// </summary>
        private void mnuContext_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Checked raises CheckedChanged only when the value actually changes, so this sync
            // writes the preference back only if the editor's wrap state and the menu tick
            // disagree.
            miWordWrap.Checked = synDoc.WordWrap;
            // Send to TextWizard passes the selected text, so it needs the same copyable selection
            // as Copy.
            miSendToTextWizard.Enabled = miCopy.Enabled = synDoc.Selection.CanCopy();
            miCut.Enabled = synDoc.Selection.CanCut();
            miPaste.Enabled = synDoc.Selection.CanPaste();
            // Undo and Redo are tested on synDoc.Source, the text source, because that is where
            // miUndo_Click and miRedo_Click act.
            miUndo.Enabled = synDoc.Source.CanUndo();
            miRedo.Enabled = synDoc.Source.CanRedo();
            // Formatting and Find are offered only when the document has text.
            miFormatScript.Enabled = miFormatCSS.Enabled = miFormatXML.Enabled = miFind.Enabled = (synDoc.Text.Length > 0);
        }

        /// <summary>
        /// Opens the editor's own settings dialog on its Appearance tab; any changes apply to
        /// synDoc directly.
        /// </summary>
        private void miOptions_Click(object sender, System.EventArgs e)
        {
            FiddlerApplication.oTelemetry.TrackFeature("SyntaxView", "EditorOptions", null);
            synDoc.DisplayEditorSettingsDialog(QWhale.Editor.Dialogs.EditorSettingsTab.Appearance);
        }

        private void miCut_Click(object sender, System.EventArgs e)
        {
            synDoc.Selection.Cut();
        }

        private void miCopy_Click(object sender, System.EventArgs e)
        {
            synDoc.Selection.Copy();
        }

        private void miPaste_Click(object sender, System.EventArgs e)
        {
            synDoc.Selection.Paste();
        }

        private void miUndo_Click(object sender, System.EventArgs e)
        {
            synDoc.Source.Undo();
        }

        private void miRedo_Click(object sender, System.EventArgs e)
        {
            synDoc.Source.Redo();
        }

        /// <summary>
        /// Runs both on a user click, because CheckOnClick flips the tick, and when
        /// mnuContext_Opening changes the tick. It uses the same key the constructor reads.
        /// </summary>
        private void miWordWrap_CheckedChanged(object sender, System.EventArgs e)
        {
            synDoc.WordWrap = miWordWrap.Checked;
            FiddlerApplication.Prefs.SetBoolPref("fiddler.inspectors.response.syntaxview.wordwrap", synDoc.WordWrap);
        }

        /// <summary>
        /// An empty box takes the else branch below, so an empty pattern is never passed to Find
        /// here.
        /// </summary>
        private void txtSearchFor_TextChanged(object sender, System.EventArgs e)
        {
            if (txtSearchFor.Text.Length > 0)
            {
                String sSearchFor = txtSearchFor.Text;
                // Each keystroke searches again from the caret and wraps to the top, so the match
                // follows the text as it is typed.
                SearchOptions filter = QWhale.Editor.TextSource.SearchOptions.RestartAtTop | QWhale.Editor.TextSource.SearchOptions.ScopeFromCaret;
                bool bFound = false;

                // The prefix match ignores case, and Substring(6) drops its six characters. For
                // example, "regex:a+b" searches for "a+b".
                if (sSearchFor.StartsWith("REGEX:", StringComparison.OrdinalIgnoreCase))
                {
                    sSearchFor = sSearchFor.Substring(6);
                    filter |= SearchOptions.RegularExpressions;
                    try
                    {
                        // Building the Regex here throws on an invalid pattern. The catch then
                        // leaves bFound false, so a half-typed pattern shows red instead of
                        // raising an error.
                        Regex oRegEx = new Regex(sSearchFor, RegexOptions.Multiline | RegexOptions.ExplicitCapture);
                        // This overload receives the raw pattern, the RegularExpressions flag and
                        // the prebuilt Regex together.
                        bFound = synDoc.Find(sSearchFor, filter, oRegEx);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    bFound = synDoc.Find(sSearchFor, filter);
                }

                // Only this handler recolours the box; the step searches in txtSearchFor_KeyDown
                // ignore their result and leave the colour as it is.
                if (bFound)
                    txtSearchFor.BackColor = System.Drawing.Color.LightGreen;
                else
                    txtSearchFor.BackColor = System.Drawing.Color.Red;
            }
            else
            {
                // Reset to the start of document, as the search filter box has been emptied...
                txtSearchFor.BackColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.Window);
                // Emptying the box also clears the highlight colour and returns the caret to the
                // first line.
                synDoc.MoveToLine(0);
            }
        }

        /// <summary>
        /// Restores only the box colour; the query text and the caret are left as they are.
        /// </summary>
        internal void ResetSearch()
        {
            txtSearchFor.BackColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.Window);
        }

        /// <summary>
        /// Handles only Enter, F3, Escape, Up and Down; every other key falls through unhandled and
        /// types into the box as usual.
        /// </summary>
        private void txtSearchFor_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.Enter:
                case System.Windows.Forms.Keys.F3:

                    // Unlike TextChanged, this path does not check for an empty box before
                    // searching.
                    String sSearchFor = txtSearchFor.Text;
                    // FindNext without RestartAtTop makes Enter or F3 move on to the next match
                    // after the caret instead of repeating the current one.
                    SearchOptions filter = QWhale.Editor.TextSource.SearchOptions.FindNext | QWhale.Editor.TextSource.SearchOptions.ScopeFromCaret;

                    // Same prefix handling as in TextChanged. For example, "Regex:\d+" searches
                    // for "\d+", and an invalid pattern is silently skipped.
                    if (sSearchFor.StartsWith("REGEX:", StringComparison.OrdinalIgnoreCase))
                    {
                        sSearchFor = sSearchFor.Substring(6);
                        filter |= SearchOptions.RegularExpressions;
                        try
                        {
                            Regex oRegEx = new Regex(sSearchFor, RegexOptions.Multiline | RegexOptions.ExplicitCapture);
                            synDoc.Find(sSearchFor, filter, oRegEx);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        synDoc.Find(sSearchFor, filter);
                    }

                    // Suppressing the key press stops Enter or F3 from also reaching the text box
                    // as typed input.
                    e.SuppressKeyPress = e.Handled = true;
                    break;

                case System.Windows.Forms.Keys.Escape:
                    // Clearing raises TextChanged, which resets the colour and moves to line 0.
                    txtSearchFor.Clear();
                    e.SuppressKeyPress = e.Handled = true;
                    break;

                case System.Windows.Forms.Keys.Up:
                    // Up and Down move the editor's caret line while focus stays in the search
                    // box.
                    synDoc.MoveToLine(synDoc.Position.Y - 1);
                    e.SuppressKeyPress = e.Handled = true;
                    break;

                // Down adds one to the caret line the same way Up subtracts one.
                case System.Windows.Forms.Keys.Down:
                    synDoc.MoveToLine(synDoc.Position.Y + 1);
                    e.SuppressKeyPress = e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// This is the focus Enter event, raised when the box gains focus, not the Enter key
        /// handled in txtSearchFor_KeyDown.
        /// </summary>
        private void txtSearchFor_Enter(object sender, System.EventArgs e)
        {
            // Selecting all on entry lets a new query replace the old one as it is typed.
            txtSearchFor.SelectAll();
        }

        /// <summary>
        /// Enabled only when the document has text; see mnuContext_Opening.
        /// </summary>
        private void miFormatScript_Click(object sender, System.EventArgs e)
        {
            FiddlerApplication.oTelemetry.TrackFeature("SyntaxView", "FormatScriptOrJSON", null);
            try
            {
                JSFormatter oFormatter = new JSFormatter();
                // The formatted result replaces the whole document. If Format throws, the text is
                // left unchanged and the exception is reported.
                synDoc.Text = oFormatter.Format(synDoc.Text);
            }
            catch (Exception eDC)
            {
                FiddlerApplication.ReportException(eDC, "Formatting failed");
            }
        }

        private void miFormatCSS_Click(object sender, System.EventArgs e)
        {
            FiddlerApplication.oTelemetry.TrackFeature("SyntaxView", "FormatCSS", null);
            try
            {
                CSSFormatter oFormatter = new CSSFormatter();
                synDoc.Text = oFormatter.Format(synDoc.Text);
            }
            catch (Exception eDC)
            {
                FiddlerApplication.ReportException(eDC, "Formatting failed");
            }
        }

        /// <summary>
        /// Unlike the other two formatters, errors here are shown in a message box rather than
        /// passed to ReportException.
        /// </summary>
        private void miFormatXML_Click(object sender, System.EventArgs e)
        {
            FiddlerApplication.oTelemetry.TrackFeature("SyntaxView", "FormatXML", null);
            try
            {
                XmlDocument oXD = new XmlDocument();
                // Malformed XML throws here and is shown in a message box, leaving the document
                // untouched.
                oXD.LoadXml(synDoc.Text);

                MemoryStream msOut = new MemoryStream();
                // The writer and LoadStream use the same oEncoding, so the bytes are read back as
                // they were written.
                XmlTextWriter oXW = new XmlTextWriter(msOut, oEncoding);
                // Indented formatting is what reflows the XML; WriteTo also writes the declaration
                // if the source text had one.
                oXW.Formatting = Formatting.Indented;

                oXD.WriteTo(oXW);

                // Flush pushes buffered output into the stream. The seek to 0 is needed because
                // LoadStream would otherwise start reading at the end.
                oXW.Flush();
                msOut.Seek(0, SeekOrigin.Begin);

                // Loading the stream replaces the document's entire contents with the indented
                // XML.
                synDoc.Source.LoadStream(msOut, oEncoding);
            }
            catch (Exception eXML)
            {
                MessageBox.Show("Unable to format as XML\r\n" + eXML.Message, "Error");
            }
        }

        /// <summary>
        /// Passes only the selected text. The menu enables this item only when mnuContext_Opening
        /// finds a copyable selection.
        /// </summary>
        private void miSendToTextWizard_Click(object sender, EventArgs e)
        {
            FiddlerApplication.UI.actShowTextWizard(synDoc.Selection.SelectedText);
        }
    }
}
