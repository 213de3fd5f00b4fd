// Stand-in for the third-party syntax editor control (namespaces QWhale.*): its dialogs; the
// find-and-replace dialog searches through SyntaxEdit.Find.
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QWhale.Editor.TextSource;

namespace QWhale.Editor.Dialogs
{
    /// <summary>
    /// A modal find-and-replace form over a SyntaxEdit, prefilled with the selection when that has
    /// no line break. Find Next searches from the caret, wraps to the top, ignores case and treats
    /// the text as a pattern only when the checkbox is set. Replace swaps the selection only if it
    /// exactly equals the match starting there, then finds the next one. Replace All skips empty
    /// matches and sets the whole text once. An ArgumentException, such as from a bad pattern,
    /// shows its message in the status label.
    /// </summary>
    public enum EditorSettingsTab
    {
        Appearance
    }

    internal class SearchDialog : Form
    {
        private readonly SyntaxEdit edit;
        private readonly TextBox txtFind = new TextBox(), txtReplace = new TextBox();
        private readonly CheckBox cbxRegex = new CheckBox();
        private readonly Label lblStatus = new Label();

        internal SearchDialog(SyntaxEdit edit)
        {
            this.edit = edit;
            Text = "Find and Replace";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 120);
            string sel = edit.Selection.SelectedText;
            if (sel.IndexOf('\n') < 0) txtFind.Text = sel;
            Add(new Label { Text = "Find what:" }, 8, 11, 80);
            Add(txtFind, 90, 8, 200);
            Add(new Label { Text = "Replace with:" }, 8, 39, 80);
            Add(txtReplace, 90, 36, 200);
            cbxRegex.Text = "Regular e&xpressions";
            Add(cbxRegex, 8, 64, 180);
            Add(lblStatus, 8, 92, 280);
            Button btnFind = AddButton("&Find Next", 6, (s, e) => FindNext());
            AddButton("&Replace", 34, (s, e) => ReplaceOne());
            AddButton("Replace &All", 62, (s, e) => ReplaceAll());
            Button btnClose = AddButton("Close", 90, (s, e) => Close());
            AcceptButton = btnFind;
            CancelButton = btnClose;
        }

        private SearchOptions Options
        {
            get
            {
                return SearchOptions.ScopeFromCaret | SearchOptions.FindNext | SearchOptions.RestartAtTop
                    | (cbxRegex.Checked ? SearchOptions.RegularExpressions : 0);
            }
        }

        private void Add(Control c, int x, int y, int width)
        {
            c.Location = new Point(x, y);
            c.Width = width;
            c.TabIndex = Controls.Count;
            Controls.Add(c);
        }

        private Button AddButton(string text, int y, EventHandler click)
        {
            Button b = new Button { Text = text };
            b.Click += click;
            Add(b, 300, y, 90);
            return b;
        }

        private bool FindNext()
        {
            bool found = false;
            try
            {
                found = edit.Find(txtFind.Text, Options);
                lblStatus.Text = found ? "" : "Not found.";
            }
            catch (ArgumentException eX)
            {
                lblStatus.Text = eX.Message;
            }
            return found;
        }

        // Replaces the selection when it is a match, then goes on to the next match.
        private void ReplaceOne()
        {
            if (edit.ReadOnly) { lblStatus.Text = "Read-only."; return; }
            try
            {
                Regex r = SyntaxEdit.MakeRegex(txtFind.Text, Options, null);
                if (r == null) return;
                TextBox box = edit.Box;
                Match m = r.Match(edit.Source.Text, box.SelectionStart);
                if (box.SelectionLength > 0 && m.Success && m.Index == box.SelectionStart && m.Length == box.SelectionLength)
                    box.SelectedText = cbxRegex.Checked ? m.Result(txtReplace.Text) : txtReplace.Text;
                FindNext();
            }
            catch (ArgumentException eX)
            {
                lblStatus.Text = eX.Message;
            }
        }

        private void ReplaceAll()
        {
            if (edit.ReadOnly) { lblStatus.Text = "Read-only."; return; }
            try
            {
                Regex r = SyntaxEdit.MakeRegex(txtFind.Text, Options, null);
                if (r == null) return;
                int count = 0;
                string result = r.Replace(edit.Text, m =>
                {
                    if (m.Length == 0) return m.Value;
                    count++;
                    return cbxRegex.Checked ? m.Result(txtReplace.Text) : txtReplace.Text;
                });
                if (count > 0) edit.Text = result;
                lblStatus.Text = count + " replaced.";
            }
            catch (ArgumentException eX)
            {
                lblStatus.Text = eX.Message;
            }
        }
    }
}
