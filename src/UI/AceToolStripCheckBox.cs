using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A toolbar item that shows a check box, for bool properties shown on the toolbar (for example
    /// FRSpread's LeftAligned, CenterAligned and RightAligned). The box looks like a toggle button
    /// and shows the item's image, or its text when there is no image.
    /// </summary>
    public class AceToolStripCheckBox : ToolStripControlHost
    {
        private string m_Caption;

        public AceToolStripCheckBox()
            : base(new CheckBox())
        {
            CheckBox.Appearance = System.Windows.Forms.Appearance.Button;
            CheckBox.FlatStyle = FlatStyle.Flat;
            CheckBox.FlatAppearance.BorderSize = 0;
            CheckBox.AutoSize = false;
            CheckBox.Size = new Size(23, 22);
            CheckBox.TextAlign = ContentAlignment.MiddleCenter;
            CheckBox.ImageAlign = ContentAlignment.MiddleCenter;
            CheckBox.BackColor = Color.Transparent;
            CheckBox.CheckedChanged += new EventHandler(HandleCheckedChanged);
        }

        public CheckBox CheckBox
        {
            get { return (CheckBox)Control; }
        }

        public bool Checked
        {
            get { return CheckBox.Checked; }
            set { CheckBox.Checked = value; }
        }

        public event EventHandler CheckedChanged;

        public override Image Image
        {
            get { return CheckBox.Image; }
            set
            {
                CheckBox.Image = value;
                CheckBox.Text = value == null ? m_Caption : string.Empty;
            }
        }

        /// <summary>
        /// The caption: shown as the tooltip, and in the box only while it has no image.
        /// </summary>
        public override string Text
        {
            get { return m_Caption; }
            set
            {
                m_Caption = value;
                ToolTipText = value;
                CheckBox.Text = CheckBox.Image == null ? value : string.Empty;
            }
        }

        /// <summary>
        /// Only an explicit Dispose disposes the box: Mono's host would dispose it from the
        /// finalizer too, where the box's window resources are already gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(disposing);
            }
        }

        private void HandleCheckedChanged(object sender, EventArgs e)
        {
            if (CheckedChanged != null)
            {
                CheckedChanged(this, e);
            }
        }
    }
}
