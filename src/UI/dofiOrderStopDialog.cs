/*
 * A small skinned dialog that returns OK from the renew button or Enter, and Cancel from the other
 * button or Escape. CancelOrders exposes its checkbox, so the caller can preset it before showing
 * the dialog and read it after it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Mzi;

namespace Solvelin.Ace.UI
{
	public partial class dofiOrderStopDialog : Form
	{
		public dofiOrderStopDialog()
		{
			InitializeComponent();
			MziGui.Application.CurrentSkinChanged +=new SkinEventHandler(HandleCurrentSkinChanged);
			OnSkinChanged();
		}
		private void HandleCurrentSkinChanged(object sender, EventArgs e)
		{
			OnSkinChanged();
		}

		private void OnSkinChanged()
		{
			DrawStyle ds = MziGui.Application.GetDrawStyle("MessageBox");
			ApplyDrawStyle(this, ds);
			foreach(Control c in Controls)
				ApplyDrawStyle(c,ds);
		}
		private void ApplyDrawStyle(Control c, DrawStyle ds)
		{
			c.BackColor = ds.BackColor;
			c.ForeColor = ds.ForeColor;
			c.Font = ds.Font;
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

		private void renewButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
		}

		public bool CancelOrders 
		{
			get { return cbCancelOrders.Checked; }
			set { cbCancelOrders.Checked = value; }
		}
	}
}
