// Stand-in for the third-party syntax editor control (namespaces QWhale.*): the text source with
// its undo and redo, the search options and the import interface.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QWhale.Syntax;
using QWhale.Syntax.Lexer;

namespace QWhale.Editor.TextSource
{
    /// <summary>
    /// Search flags. The search ignores case.
    /// </summary>
    [Flags]
    public enum SearchOptions
    {
        None = 0,
        RegularExpressions = 4,
        RestartAtTop = 32,
        ScopeFromCaret = 64,
        FindNext = 1024
    }

    /// <summary>The callers only add a bare value (262144) that brings the caret into view.</summary>
    [Flags]
    public enum NotifyState
    {
        None = 0
    }

    public interface IImport
    {
        void LoadStream(Stream stream, Encoding encoding);
    }

    /// <summary>
    /// The document shown by a SyntaxEdit. Loading (LoadStream, Text) replaces the text without an
    /// undo step and leaves the editor unmodified; edits in the editor are recorded for Undo/Redo.
    /// </summary>
    public class TextSource : IImport, ITextParsing
    {
        private class Change
        {
            public int Pos;
            public string Old, New;
        }

        internal SyntaxEdit Owner;
        // The current text; the owner keeps it equal to its text box.
        internal string text = String.Empty;
        private readonly List<Change> undo = new List<Change>(), redo = new List<Change>();
        private int updateCount;
        private NotifyState state;

        public Parser Lexer { get; set; }

        public string Text
        {
            get { return text; }
            set { Load(value ?? String.Empty); }
        }

        /// <summary>Setting the state brings the caret into view in the editor.</summary>
        public NotifyState State
        {
            get { return state; }
            set
            {
                state = value;
                if (Owner != null) Owner.OnSourceState(value);
            }
        }

        internal bool Updating
        {
            get { return updateCount > 0; }
        }

        public void LoadStream(Stream stream, Encoding encoding)
        {
            Load(new StreamReader(stream, encoding ?? Encoding.Default, true).ReadToEnd());
        }

        private void Load(string value)
        {
            text = value;
            undo.Clear();
            redo.Clear();
            if (Owner != null) Owner.Reload();
        }

        /// <summary>Caret notifications wait until the last EndUpdate.</summary>
        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0 && Owner != null) Owner.CheckCaret();
        }

        // Records the change from the current text to newText as one undo step.
        internal bool Record(string newText)
        {
            if (newText == text) return false;
            int p = 0, a = text.Length, b = newText.Length;
            while (p < a && p < b && text[p] == newText[p]) p++;
            while (a > p && b > p && text[a - 1] == newText[b - 1]) { a--; b--; }
            undo.Add(new Change { Pos = p, Old = text.Substring(p, a - p), New = newText.Substring(p, b - p) });
            redo.Clear();
            text = newText;
            return true;
        }

        public bool CanUndo()
        {
            return undo.Count > 0;
        }

        public bool CanRedo()
        {
            return redo.Count > 0;
        }

        public void Undo()
        {
            Apply(undo, redo, true);
        }

        public void Redo()
        {
            Apply(redo, undo, false);
        }

        private void Apply(List<Change> from, List<Change> to, bool back)
        {
            if (from.Count == 0) return;
            Change c = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            to.Add(c);
            string remove = back ? c.New : c.Old, insert = back ? c.Old : c.New;
            if (Owner != null) Owner.Replace(c.Pos, remove.Length, insert);
            else text = text.Remove(c.Pos, remove.Length).Insert(c.Pos, insert);
        }
    }
}
