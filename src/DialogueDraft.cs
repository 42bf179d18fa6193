/*
 * Keeps a single-line text buffer with a caret and an anchor, whose span is the selection. Each
 * edit first removes any selection, then changes the text and collapses the caret and anchor to
 * one position. Callers edit through these methods and redraw with Display, which renders the
 * buffer as rich text with a caret glyph and a mark tag around the selection.
 */
using System;
using System.Text;

namespace FollowerTalk
{
    /// <summary>
    /// Plain-text editor state with a caret, selection, and a length clamp on insertion.
    /// Display() escapes '&lt;', '&gt;' and '&amp;'; Insert() turns line breaks into
    /// spaces and drops other control characters.
    /// </summary>
    internal sealed class DialogueDraft
    {
        public const int Limit = 320;
        public string Text { get; private set; } = "";
        public int Caret { get; private set; }
        public int Anchor { get; private set; }
        public bool HasSelection { get { return Caret != Anchor; } }

        private int Start { get { return Math.Min(Caret, Anchor); } }
        private int End { get { return Math.Max(Caret, Anchor); } }
        public void Clear() { Text = ""; Caret = Anchor = 0; }
        public void SelectAll() { Anchor = 0; Caret = Text.Length; }
        public string SelectedText() { return HasSelection ? Text.Substring(Start, End - Start) : ""; }

        public void Move(int position, bool select)
        {
            // Clamps position to the range 0 to Text.Length, so MoveLeft at 0 or MoveRight at the
            // end stays put; without select the anchor follows and any selection collapses.
            Caret = Math.Max(0, Math.Min(position, Text.Length));
            if (!select) Anchor = Caret;
        }

        /// <summary>
        /// Without select, an existing selection collapses to its left edge instead of moving one
        /// further.
        /// </summary>
        public void MoveLeft(bool select) { Move(!select && HasSelection ? Start : Caret - 1, select); }
        public void MoveRight(bool select) { Move(!select && HasSelection ? End : Caret + 1, select); }

        public void DeleteBack()
        {
            if (HasSelection) { DeleteSelection(); return; }
            if (Caret <= 0) return;
            Text = Text.Remove(Caret - 1, 1);
            Caret = Anchor = Caret - 1;
        }

        public void DeleteForward()
        {
            if (HasSelection) { DeleteSelection(); return; }
            // The caret stays where it is because the following text shifts left onto it.
            if (Caret < Text.Length) Text = Text.Remove(Caret, 1);
        }

        private void DeleteSelection()
        {
            Text = Text.Remove(Start, End - Start);
            Caret = Anchor = Start;
        }

        public void Insert(string value)
        {
            if (HasSelection) DeleteSelection();
            var pasted = new StringBuilder();
            foreach (char ch in value)
            {
                // The check runs after any selection is deleted; e.g. with 318 characters already
                // present, only 2 more are kept and the rest of value is dropped.
                if (pasted.Length >= Limit - Text.Length) break;
                if (ch == '\r' || ch == '\n') pasted.Append(' ');
                else if (!char.IsControl(ch)) pasted.Append(ch);
            }
            Text = Text.Insert(Caret, pasted.ToString());
            Anchor = Caret = Caret + pasted.Length;
        }

        public string Display(string hint)
        {
            // The hint is returned as given, with the caret glyph after it.
            if (Text.Length == 0) return hint + "▌";
            var output = new StringBuilder();
            // Runs to Text.Length inclusive so that a caret or closing tag after the last
            // character is still emitted; the caret glyph lands inside the mark at either
            // selection edge.
            for (int i = 0; i <= Text.Length; i++)
            {
                if (i == Start && HasSelection) output.Append("<mark=#8D6B3477>");
                if (i == Caret) output.Append("<color=#FFE3A2>▌</color>");
                if (i == End && HasSelection) output.Append("</mark>");
                if (i == Text.Length) break;
                output.Append(Text[i] == '<' ? "&lt;" : Text[i] == '>' ? "&gt;" : Text[i] == '&' ? "&amp;" : Text[i].ToString());
            }
            return output.ToString();
        }
    }
}
