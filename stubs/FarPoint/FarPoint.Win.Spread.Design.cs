// Stand-in for FarPoint Spread: design dialogs (border editor, font picker).
using System;
using System.Drawing;
using System.Windows.Forms;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread.Design
{
    /// <summary>
    /// Picks a border (colour, thickness, sides) for the selected cells of a spread's active
    /// sheet; closing it with OK sets that border on each selected cell.
    /// </summary>
    public class BorderEditor : System.Windows.Forms.Form
    {
        private FpSpread m_Spread;
        private ColorPicker m_Color = new ColorPicker();
        private NumericUpDown m_Thickness = new NumericUpDown();
        private CheckBox m_Left = new CheckBox(), m_Top = new CheckBox(), m_Right = new CheckBox(), m_Bottom = new CheckBox();

        public BorderEditor(FpSpread spread)
        {
            m_Spread = spread;
            Text = "Border";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(260, 190);
            m_Color.Value = Color.Black;
            m_Thickness.Minimum = 1;
            m_Thickness.Maximum = 5;
            Place(new Label { Text = "Colour" }, 10, 12, 70);
            Place(m_Color, 90, 10, 150);
            Place(new Label { Text = "Thickness" }, 10, 42, 70);
            Place(m_Thickness, 90, 40, 60);
            m_Left.Text = "Left";
            m_Top.Text = "Top";
            m_Right.Text = "Right";
            m_Bottom.Text = "Bottom";
            Place(m_Left, 10, 72, 60);
            Place(m_Top, 70, 72, 60);
            Place(m_Right, 130, 72, 60);
            Place(m_Bottom, 190, 72, 65);
            Button all = new Button { Text = "Outline" };
            all.Click += (s, e) => m_Left.Checked = m_Top.Checked = m_Right.Checked = m_Bottom.Checked = true;
            Button none = new Button { Text = "None" };
            none.Click += (s, e) => m_Left.Checked = m_Top.Checked = m_Right.Checked = m_Bottom.Checked = false;
            Place(all, 10, 105, 80);
            Place(none, 100, 105, 80);
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            Place(ok, 90, 150, 75);
            Place(cancel, 170, 150, 75);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Place(Control c, int x, int y, int w)
        {
            c.Location = new Point(x, y);
            c.Width = w;
            Controls.Add(c);
        }

        public Color BorderColor { get { return m_Color.Value; } set { m_Color.Value = value; } }
        public int BorderThickness { get { return (int)m_Thickness.Value; } set { m_Thickness.Value = Math.Max(1, Math.Min(5, value)); } }
        public bool LeftSide { get { return m_Left.Checked; } set { m_Left.Checked = value; } }
        public bool TopSide { get { return m_Top.Checked; } set { m_Top.Checked = value; } }
        public bool RightSide { get { return m_Right.Checked; } set { m_Right.Checked = value; } }
        public bool BottomSide { get { return m_Bottom.Checked; } set { m_Bottom.Checked = value; } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StyleInfo si = m_Spread.ActiveSheet.GetCompositeInfo(m_Spread.ActiveSheet.ActiveRowIndex, m_Spread.ActiveSheet.ActiveColumnIndex);
            LineBorder b = si.Border as LineBorder;
            if (b == null) return;
            BorderColor = b.Color;
            BorderThickness = b.Thickness;
            LeftSide = b.Left;
            TopSide = b.Top;
            RightSide = b.Right;
            BottomSide = b.Bottom;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (DialogResult == DialogResult.OK) ApplyToSelection();
        }

        /// <summary>
        /// Sets the chosen border (none when no side is chosen) on the selected cells, or the
        /// active cell.
        /// </summary>
        public void ApplyToSelection()
        {
            SheetView sheet = m_Spread.ActiveSheet;
            if (sheet == null) return;
            LineBorder border = LeftSide || TopSide || RightSide || BottomSide
                ? new LineBorder(BorderColor, BorderThickness, LeftSide, TopSide, RightSide, BottomSide) : null;
            CellRange[] ranges = sheet.SelectionCount > 0 ? sheet.GetSelections() : new[] { sheet.SelectedOrActive() };
            foreach (CellRange r in ranges)
            {
                SheetView.Span(r.Row, r.RowCount, sheet.RowCount, r.Column, r.ColumnCount, sheet.ColumnCount,
                    (i, j) => sheet.ChangeDirect(i, j, s => s.Border = border));
            }
        }
    }

    /// <summary>
    /// Shows a font; a click opens the font dialog and keeps the font chosen there.
    /// </summary>
    public class FontPicker : System.Windows.Forms.Control
    {
        private Font m_Value;

        public FontPicker()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
            Size = new Size(150, Font.Height + 8);
        }

        public event EventHandler ValueChanged;

        public Font Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                Text = value == null ? "" : value.Name + ", " + value.SizeInPoints + "pt";
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public bool ReadOnly { get; set; }
        public object Context { get; set; }

        public override Size GetPreferredSize(Size proposedSize)
        {
            return new Size(Math.Max(120, TextRenderer.MeasureText(Text ?? "", Font).Width + 30), Font.Height + 8);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (ReadOnly) return;
            using (FontDialog d = new FontDialog())
            {
                if (m_Value != null) d.Font = m_Value;
                if (d.ShowDialog(FindForm()) == DialogResult.OK) Value = d.Font;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(BackColor);
            ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Sunken);
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -3, 0), ForeColor,
                TextFormatFlags.VerticalCenter | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.Right : TextFormatFlags.Left));
        }
    }
}
