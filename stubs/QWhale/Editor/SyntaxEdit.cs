// Stand-in for the third-party syntax editor control (namespaces QWhale.*): the editor over a
// WinForms TextBox, with no colouring; gutter, braces, separators, paint and outlining settings
// are plain holders.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QWhale.Editor.Dialogs;
using QWhale.Editor.TextSource;
using QWhale.Syntax;

namespace QWhale.Editor
{
    [Flags]
    public enum GutterOptions
    {
        None = 0,
        DrawLineNumbers = 1,
        DrawBookmarks = 2,
        DrawBrackets = 4,
        LinesAsToolTip = 8
    }

    [Flags]
    public enum ScrollingOptions
    {
        None = 0,
        AllowScroll = 1,
        DrawVerticalBar = 2,
        SmoothVerticalScrolling = 4
    }

    [Flags]
    public enum SelectionOptions
    {
        None = 0,
        ContextMenuEnabled = 1
    }

    [Flags]
    public enum SeparatorOptions
    {
        None = 0
    }

    [Flags]
    public enum NotifyState
    {
        None = 0,
        CARET = 1
    }

    public delegate void NotifyEvent(object sender, NotifyEventArgs e);

    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(NotifyState state)
        {
            State = state;
        }

        public NotifyState State { get; }
    }

    public class Gutter
    {
        public GutterOptions Options { get; set; }
        public Color BrushColor { get; set; }
        public Color LineNumbersBackColor { get; set; }
        public StringAlignment LineNumbersAlignment { get; set; }
    }

    public class Braces
    {
        public Color BackColor { get; set; }
    }

    public class LineSeparator
    {
        public SeparatorOptions Options { get; set; }
    }

    public class SyntaxPaint
    {
        public Color ReadonlyBackColor { get; set; }
    }

    public class Lines
    {
        /// <summary>When set, Tab inserts four spaces.</summary>
        public bool UseSpaces { get; set; }
    }

    /// <summary>A text box has no folding: the text is always fully expanded.</summary>
    public class Outlining
    {
        public bool AllowOutlining { get; set; }

        public void FullExpand()
        {
        }

        public void CollapseToDefinitions()
        {
        }
    }

    public class Scrolling
    {
        private readonly SyntaxEdit edit;

        internal Scrolling(SyntaxEdit edit)
        {
            this.edit = edit;
        }

        public ScrollingOptions Options { get; set; }

        /// <summary>Held only: the horizontal offset is left to the text box.</summary>
        public int WindowOriginX { get; set; }

        /// <summary>The first line in view; setting it scrolls that line to the top and puts the caret there.</summary>
        public int WindowOriginY
        {
            get
            {
                try { return edit.PointOf(edit.Box.GetCharIndexFromPosition(new Point(1, 1))).Y; }
                catch (Exception) { return 0; }
            }
            set
            {
                edit.Box.Select(edit.Box.TextLength, 0);
                edit.Box.ScrollToCaret();
                edit.Position = new Point(0, value);
            }
        }
    }

    public class Selection
    {
        private readonly SyntaxEdit edit;

        internal Selection(SyntaxEdit edit)
        {
            this.edit = edit;
        }

        public SelectionOptions Options { get; set; }

        public string SelectedText
        {
            get { return edit.Box.SelectedText; }
        }

        /// <summary>Selects the caret's line without its line break.</summary>
        public void SelectLine()
        {
            int y = edit.Position.Y, start = edit.IndexOf(new Point(0, y));
            edit.Box.Select(start, edit.IndexOf(new Point(int.MaxValue, y)) - start);
            edit.CheckCaret();
        }

        public bool CanCopy()
        {
            return edit.Box.SelectionLength > 0;
        }

        public bool CanCut()
        {
            return CanCopy() && !edit.ReadOnly;
        }

        public bool CanPaste()
        {
            try { return !edit.ReadOnly && Clipboard.ContainsText(); }
            catch (Exception) { return false; }
        }

        public void Copy()
        {
            if (CanCopy()) edit.Box.Copy();
        }

        public void Cut()
        {
            if (CanCut()) edit.Box.Cut();
        }

        public void Paste()
        {
            if (!edit.ReadOnly) edit.Box.Paste();
        }
    }

    /// <summary>
    /// The editor: a multi-line TextBox showing a TextSource. Position is zero-based (X column,
    /// Y line). SourceStateChanged is raised with NotifyState.CARET when the caret moves.
    /// </summary>
    public class SyntaxEdit : Control
    {
        internal readonly TextBox Box = new TextBox();
        private TextSource.TextSource source;
        private bool modified, loading;
        private int lastCaret = -1;

        public SyntaxEdit(IContainer container)
        {
            if (container != null) container.Add(this);
            Scrolling = new Scrolling(this);
            Selection = new Selection(this);
            Box.Multiline = true;
            Box.AcceptsReturn = Box.AcceptsTab = true;
            Box.HideSelection = false;
            Box.MaxLength = int.MaxValue;
            Box.WordWrap = false;
            Box.ScrollBars = ScrollBars.Both;
            Box.Dock = DockStyle.Fill;
            Box.TextChanged += BoxTextChanged;
            Box.KeyDown += BoxKeyDown;
            Box.KeyUp += (s, e) => CheckCaret();
            Box.MouseUp += (s, e) => CheckCaret();
            // Mono shrinks the box to one line when its window is made; fill the editor again.
            Box.SizeChanged += (s, e) => { if (Box.Size != ClientSize) PerformLayout(); };
            Controls.Add(Box);
            Source = new TextSource.TextSource();
        }

        public event EventHandler ModifiedChanged;
        public event NotifyEvent SourceStateChanged;

        public Gutter Gutter { get; } = new Gutter();
        public Braces Braces { get; } = new Braces();
        public LineSeparator LineSeparator { get; } = new LineSeparator();
        public SyntaxPaint SyntaxPaint { get; } = new SyntaxPaint();
        public Lines Lines { get; } = new Lines();
        public Outlining Outlining { get; } = new Outlining();
        public Scrolling Scrolling { get; }
        public Selection Selection { get; }
        public bool SearchGlobal { get; set; }
        public bool UseDefaultMenu { get; set; }

        /// <summary>Setting Text is an edit: it can be undone and marks the editor modified.</summary>
        public override string Text
        {
            get { return Box.Text; }
            set { SetBoxText(value ?? String.Empty); }
        }

        /// <summary>A new source is shown as loaded: unmodified, caret at the top.</summary>
        public TextSource.TextSource Source
        {
            get { return source; }
            set
            {
                if (source != null) source.Owner = null;
                source = value ?? new TextSource.TextSource();
                source.Owner = this;
                Reload();
            }
        }

        public Parser Lexer
        {
            get { return source.Lexer; }
            set { source.Lexer = value; }
        }

        public bool Modified
        {
            get { return modified; }
            set
            {
                if (modified == value) return;
                modified = value;
                ModifiedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool ReadOnly
        {
            get { return Box.ReadOnly; }
            set { Box.ReadOnly = value; }
        }

        public bool WordWrap
        {
            get { return Box.WordWrap; }
            set
            {
                Box.WordWrap = value;
                Box.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.Both;
            }
        }

        public Point Position
        {
            get { return PointOf(Box.SelectionStart); }
            set
            {
                Box.Select(IndexOf(value), 0);
                Box.ScrollToCaret();
                CheckCaret();
            }
        }

        /// <summary>Puts the caret at the start of the zero-based line, clamped to the text.</summary>
        public void MoveToLine(int line)
        {
            Position = new Point(0, line);
        }

        public bool Find(string s, SearchOptions options)
        {
            return Find(s, options, null);
        }

        /// <summary>
        /// Searches from the top, or with ScopeFromCaret from the selection start (with FindNext
        /// from its end); RestartAtTop wraps round once. A match is selected and brought into view.
        /// </summary>
        public bool Find(string s, SearchOptions options, Regex regex)
        {
            Regex r = MakeRegex(s, options, regex);
            if (r == null) return false;
            string t = source.text;
            int from = (options & SearchOptions.ScopeFromCaret) == 0 ? 0
                : Box.SelectionStart + ((options & SearchOptions.FindNext) != 0 ? Box.SelectionLength : 0);
            Match m = NextMatch(r, t, from);
            if (m == null && from > 0 && (options & SearchOptions.RestartAtTop) != 0) m = NextMatch(r, t, 0);
            if (m == null) return false;
            Box.Select(m.Index, m.Length);
            Box.ScrollToCaret();
            CheckCaret();
            return true;
        }

        /// <summary>
        /// A caller's Regex is used as built when RegularExpressions is set; otherwise the text
        /// (a pattern with RegularExpressions) is matched ignoring case.
        /// </summary>
        internal static Regex MakeRegex(string s, SearchOptions options, Regex regex)
        {
            bool re = (options & SearchOptions.RegularExpressions) != 0;
            if (re && regex != null) return regex;
            if (String.IsNullOrEmpty(s)) return null;
            return new Regex(re ? s : Regex.Escape(s), RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        private static Match NextMatch(Regex r, string t, int from)
        {
            for (Match m = r.Match(t, Math.Min(from, t.Length)); m.Success; m = m.NextMatch())
                if (m.Length > 0) return m;
            return null;
        }

        public void DisplaySearchDialog(IWin32Window owner)
        {
            using (SearchDialog dialog = new SearchDialog(this)) dialog.ShowDialog(owner);
        }

        /// <summary>The settings dialog is a font dialog; the tab is not used.</summary>
        public void DisplayEditorSettingsDialog(EditorSettingsTab tab)
        {
            using (FontDialog dialog = new FontDialog())
            {
                dialog.Font = Font;
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Font = dialog.Font;
            }
        }

        internal Point PointOf(int index)
        {
            string t = source.text;
            int line = 0, start = 0;
            for (int k = 0; k < index && k < t.Length; k++)
                if (t[k] == '\n') { line++; start = k + 1; }
            return new Point(Math.Min(index, t.Length) - start, line);
        }

        internal int IndexOf(Point p)
        {
            string t = source.text;
            int i = 0;
            for (int y = 0; y < p.Y; y++)
            {
                int n = t.IndexOf('\n', i);
                if (n < 0) break;
                i = n + 1;
            }
            int end = t.IndexOf('\n', i);
            if (end < 0) end = t.Length;
            else if (end > i && t[end - 1] == '\r') end--;
            return p.X >= end - i ? end : i + Math.Max(0, p.X);
        }

        internal void Reload()
        {
            loading = true;
            try
            {
                SetBoxText(source.text);
                source.text = Box.Text;
                Box.Select(0, 0);
            }
            finally { loading = false; }
            Modified = false;
            CheckCaret();
        }

        internal void Replace(int pos, int length, string insert)
        {
            loading = true;
            try
            {
                // Mono's text box throws when it replaces a selection, so the whole text is set.
                SetBoxText(source.text.Remove(pos, length).Insert(pos, insert));
                source.text = Box.Text;
                Box.Select(pos + insert.Length, 0);
            }
            finally { loading = false; }
            Box.ScrollToCaret();
            Modified = true;
            CheckCaret();
        }

        // Mono's text box throws when its text is set while a selection is kept, so the caret goes to the start first.
        private void SetBoxText(string value)
        {
            Box.Select(0, 0);
            Box.Text = value;
        }

        internal void CheckCaret()
        {
            if (source == null || source.Updating || Box.SelectionStart == lastCaret) return;
            lastCaret = Box.SelectionStart;
            SourceStateChanged?.Invoke(this, new NotifyEventArgs(NotifyState.CARET));
        }

        internal void OnSourceState(TextSource.NotifyState state)
        {
            Box.ScrollToCaret();
            SourceStateChanged?.Invoke(this, new NotifyEventArgs((NotifyState)(int)state));
        }

        private void BoxTextChanged(object sender, EventArgs e)
        {
            // While loading or replacing, the source text is not yet the box's; the caller checks the caret after.
            if (loading || source == null) return;
            if (source.Record(Box.Text)) Modified = true;
            CheckCaret();
        }

        private void BoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Z) source.Undo();
            else if (e.Control && e.KeyCode == Keys.Y) source.Redo();
            else if (e.KeyCode == Keys.Tab && !e.Control && Lines.UseSpaces && !ReadOnly) Box.SelectedText = "    ";
            else return;
            e.Handled = e.SuppressKeyPress = true;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Box.Focus();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            Box.BackColor = BackColor;
            base.OnBackColorChanged(e);
        }

        protected override void OnContextMenuStripChanged(EventArgs e)
        {
            // Mono's text box shows its own default menu ahead of the strip, so it is removed.
            Box.ContextMenu = null;
            Box.ContextMenuStrip = ContextMenuStrip;
            base.OnContextMenuStripChanged(e);
        }
    }
}
