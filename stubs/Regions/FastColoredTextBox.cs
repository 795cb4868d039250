// Small working replacement of the text editor that a region holds (outside code that cannot be
// had here): only the members that the region calls. It keeps the text as lines and a caret,
// edits them from the keys, places the caret from a click and paints the lines into the host's
// graphics, with line numbers when asked.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using SMath.Drawing;
using SMath.Manager;

namespace Regions.FastColoredTextBoxNS
{
    /// <summary>
    /// A plain text editor drawn in a fixed-width grid of CharWidth by LineHeight cells.
    /// </summary>
    public class FastColoredTextBox
    {
        public const int CharWidth = 8;
        public const int LineHeight = 16;
        const int Padding = 2;
        const int GutterWidth = 32;

        List<string> _lines = new List<string> { "" };

        public FastColoredTextBox(SessionProfile sessionProfile)
        {
            BackColor = Color.White;
            Location = new Point(0, 0);
        }

        public object Parent { get; set; }

        public Color BackColor { get; set; }

        public bool ShowLineNumbers { get; set; }

        public Size Size { get; set; }

        public Point Location { get; set; }

        public int Left { get { return Location.X; } }

        public int Top { get { return Location.Y; } }

        /// <summary>
        /// The caret's line and column, counted from 0.
        /// </summary>
        int CaretLine { get; set; }

        int CaretColumn { get; set; }

        /// <summary>
        /// The lines joined by "\n"; setting it puts the caret at the start.
        /// </summary>
        public string Text
        {
            get { return string.Join("\n", _lines); }
            set
            {
                _lines = new List<string>((value ?? "").Replace("\r\n", "\n").Split('\n', '\r'));
                GoHome();
            }
        }

        public void GoHome()
        {
            CaretLine = 0;
            CaretColumn = 0;
        }

        int TextLeft { get { return Padding + (ShowLineNumbers ? GutterWidth : 0); } }

        public void OnKeyDown(KeyEventOptions e)
        {
            string line = _lines[CaretLine];
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    _lines[CaretLine] = line.Substring(0, CaretColumn);
                    _lines.Insert(++CaretLine, line.Substring(CaretColumn));
                    CaretColumn = 0;
                    break;
                case Keys.Back:
                    if (CaretColumn > 0) _lines[CaretLine] = line.Remove(--CaretColumn, 1);
                    else if (CaretLine > 0)
                    {
                        _lines.RemoveAt(CaretLine--);
                        CaretColumn = _lines[CaretLine].Length;
                        _lines[CaretLine] += line;
                    }
                    break;
                case Keys.Delete:
                    if (CaretColumn < line.Length) _lines[CaretLine] = line.Remove(CaretColumn, 1);
                    else if (CaretLine < _lines.Count - 1)
                    {
                        _lines[CaretLine] += _lines[CaretLine + 1];
                        _lines.RemoveAt(CaretLine + 1);
                    }
                    break;
                case Keys.Left:
                    if (CaretColumn > 0) CaretColumn--;
                    else if (CaretLine > 0) CaretColumn = _lines[--CaretLine].Length;
                    break;
                case Keys.Right:
                    if (CaretColumn < line.Length) CaretColumn++;
                    else if (CaretLine < _lines.Count - 1) { CaretLine++; CaretColumn = 0; }
                    break;
                case Keys.Up:
                    MoveCaret(CaretLine - 1, CaretColumn);
                    break;
                case Keys.Down:
                    MoveCaret(CaretLine + 1, CaretColumn);
                    break;
                case Keys.Home:
                    CaretColumn = 0;
                    break;
                case Keys.End:
                    CaretColumn = line.Length;
                    break;
            }
        }

        public void OnKeyUp(KeyEventOptions e) { }

        /// <summary>
        /// Inserts a typed character at the caret; control characters come through OnKeyDown.
        /// </summary>
        public void OnKeyPress(KeyPressEventOptions e)
        {
            if (char.IsControl(e.KeyChar)) return;
            _lines[CaretLine] = _lines[CaretLine].Insert(CaretColumn++, e.KeyChar.ToString());
        }

        /// <summary>
        /// Puts the caret on the clicked line and column, given in the editor's own coordinates.
        /// </summary>
        public void OnMouseDown(MouseEventOptions e)
        {
            MoveCaret((int)Math.Floor((e.Y - Padding) / LineHeight), (int)Math.Round((e.X - TextLeft) / CharWidth));
        }

        public void OnMouseMove(MouseEventOptions e) { }

        public void OnMouseUp(MouseEventOptions e) { }

        public void OnMouseWheel(MouseEventOptions e, int wheelDelta) { }

        void MoveCaret(int line, int column)
        {
            CaretLine = Math.Max(0, Math.Min(line, _lines.Count - 1));
            CaretColumn = Math.Max(0, Math.Min(column, _lines[CaretLine].Length));
        }

        /// <summary>
        /// Fills the back colour over the clip rectangle and draws the lines in it.
        /// </summary>
        public void OnPaint(PaintEventOptions e)
        {
            var g = e.Graphics.Unwrap<Graphics>();
            var rect = e.ClipRectangle;
            using (var back = new SolidBrush(BackColor))
            using (var font = new Font(FontFamily.GenericMonospace, 12f, GraphicsUnit.Pixel))
            {
                g.FillRectangle(back, rect);
                for (int i = 0; i < _lines.Count; i++)
                {
                    float y = rect.Y + Padding + i * LineHeight;
                    if (ShowLineNumbers) g.DrawString((i + 1).ToString(), font, Brushes.Gray, rect.X + Padding, y);
                    g.DrawString(_lines[i], font, Brushes.Black, rect.X + TextLeft, y);
                }
            }
        }
    }
}
