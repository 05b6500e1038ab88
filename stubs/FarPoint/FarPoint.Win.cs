// Stand-in for FarPoint Spread: the colour picker control.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FarPoint.Win
{
    /// <summary>
    /// Shows a colour swatch and name; a click opens the colour dialog and keeps the colour
    /// chosen there. Color.Empty shows as nothing chosen.
    /// </summary>
    public class ColorPicker : System.Windows.Forms.Control
    {
        private Color m_Value = Color.Empty;

        public ColorPicker()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
            Size = new Size(150, Font.Height + 8);
        }

        public event EventHandler ValueChanged;

        public Color Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public bool ReadOnly { get; set; }
        public object Context { get; set; }

        public override Size GetPreferredSize(Size proposedSize)
        {
            return new Size(120, Font.Height + 8);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (ReadOnly) return;
            using (ColorDialog d = new ColorDialog())
            {
                if (!m_Value.IsEmpty) d.Color = m_Value;
                if (d.ShowDialog(FindForm()) == DialogResult.OK) Value = d.Color;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            ControlPaint.DrawBorder3D(g, ClientRectangle, Border3DStyle.Sunken);
            int h = Math.Max(4, Height - 8);
            Rectangle swatch = new Rectangle(RightToLeft == RightToLeft.Yes ? Width - h - 4 : 4, 4, h, h);
            if (!m_Value.IsEmpty && m_Value.A > 0)
            {
                using (Brush b = new SolidBrush(m_Value)) g.FillRectangle(b, swatch);
            }
            g.DrawRectangle(SystemPens.ControlDark, swatch);
            string name = m_Value.IsEmpty ? "" : m_Value.IsNamedColor ? m_Value.Name : "#" + (m_Value.ToArgb() & 0xFFFFFF).ToString("X6");
            Rectangle text = new Rectangle(RightToLeft == RightToLeft.Yes ? 2 : swatch.Right + 4, 0, Width - h - 10, Height);
            TextRenderer.DrawText(g, name, Font, text, ForeColor, TextFormatFlags.VerticalCenter | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.Right : TextFormatFlags.Left));
        }
    }
}
