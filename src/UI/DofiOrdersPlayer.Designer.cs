using Mzi;

namespace Solvelin.Ace.UI
{
	partial class DofiOrdersPlayer
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
			}
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.m_OrdersListView = new System.Windows.Forms.ListView();
			this.cellName = new System.Windows.Forms.ColumnHeader();
			this.Op = new System.Windows.Forms.ColumnHeader();
			this.Amount = new System.Windows.Forms.ColumnHeader();
			this.AssetName = new System.Windows.Forms.ColumnHeader();
			this.Rate = new System.Windows.Forms.ColumnHeader();
			this.RetVal = new System.Windows.Forms.ColumnHeader();
			this.m_CloseOnOk = new System.Windows.Forms.CheckBox();
			this.m_CloseBtn = new System.Windows.Forms.Button();
			this.m_SendOrderBtn = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
			this.splitContainer1.IsSplitterFixed = true;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Margin = new System.Windows.Forms.Padding(0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.AutoScroll = true;
			this.splitContainer1.Panel1.Controls.Add(this.m_OrdersListView);
			this.splitContainer1.Panel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.m_CloseOnOk);
			this.splitContainer1.Panel2.Controls.Add(this.m_CloseBtn);
			this.splitContainer1.Panel2.Controls.Add(this.m_SendOrderBtn);
			this.splitContainer1.Panel2.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.splitContainer1.Size = new System.Drawing.Size(484, 566);
			this.splitContainer1.SplitterDistance = 515;
			this.splitContainer1.SplitterWidth = 1;
			this.splitContainer1.TabIndex = 0;
			// 
			// m_OrdersListView
			// 
			this.m_OrdersListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.cellName,
			this.Op,
			this.Amount,
			this.AssetName,
			this.Rate,
			this.RetVal});
			this.m_OrdersListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_OrdersListView.Location = new System.Drawing.Point(0, 0);
			this.m_OrdersListView.Name = "m_OrdersListView";
			this.m_OrdersListView.RightToLeftLayout = true;
			this.m_OrdersListView.Size = new System.Drawing.Size(484, 515);
			this.m_OrdersListView.TabIndex = 1;
			this.m_OrdersListView.UseCompatibleStateImageBehavior = false;
			this.m_OrdersListView.View = System.Windows.Forms.View.Details;
			// 
			// cellName
			// 
			this.cellName.Text = "תא";
			this.cellName.Width = 50;
			// 
			// Op
			// 
			this.Op.Text = "פקודה";
			this.Op.Width = 74;
			// 
			// Amount
			// 
			this.Amount.Text = "כמות";
			this.Amount.Width = 70;
			// 
			// AssetName
			// 
			this.AssetName.Text = "נייר";
			this.AssetName.Width = 80;
			// 
			// Rate
			// 
			this.Rate.Text = "לימיט";
			this.Rate.Width = 70;
			// 
			// RetVal
			// 
			this.RetVal.Text = "סטטוס";
			this.RetVal.Width = 150;
			// 
			// m_CloseOnOk
			// 
			this.m_CloseOnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_CloseOnOk.AutoSize = true;
			this.m_CloseOnOk.Checked = true;
			this.m_CloseOnOk.CheckState = System.Windows.Forms.CheckState.Checked;
			this.m_CloseOnOk.Location = new System.Drawing.Point(250, 33);
			this.m_CloseOnOk.Name = "m_CloseOnOk";
			this.m_CloseOnOk.Size = new System.Drawing.Size(214, 17);
			this.m_CloseOnOk.TabIndex = 3;
			this.m_CloseOnOk.Text = "סגור חלון לאחר משלוח כל ההוראות ";
			this.m_CloseOnOk.UseVisualStyleBackColor = true;
			// 
			// m_CloseBtn
			// 
			this.m_CloseBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_CloseBtn.Location = new System.Drawing.Point(349, 7);
			this.m_CloseBtn.Name = "m_CloseBtn";
			this.m_CloseBtn.Size = new System.Drawing.Size(55, 25);
			this.m_CloseBtn.TabIndex = 2;
			this.m_CloseBtn.Text = "בטל";
			this.m_CloseBtn.UseVisualStyleBackColor = true;
			this.m_CloseBtn.Click += new System.EventHandler(this.m_CloseBtn_Click);
			// 
			// m_SendOrderBtn
			// 
			this.m_SendOrderBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_SendOrderBtn.Location = new System.Drawing.Point(410, 7);
			this.m_SendOrderBtn.Name = "m_SendOrderBtn";
			this.m_SendOrderBtn.Size = new System.Drawing.Size(55, 25);
			this.m_SendOrderBtn.TabIndex = 0;
			this.m_SendOrderBtn.Text = "שלח";
			this.m_SendOrderBtn.UseVisualStyleBackColor = true;
			this.m_SendOrderBtn.Click += new System.EventHandler(this.m_SendOrderBtn_Click);
			// 
			// DofiOrdersPlayer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(484, 566);
			this.Controls.Add(this.splitContainer1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(500, 500);
			this.Name = "DofiOrdersPlayer";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "שליחת הוראות";
			this.TopMost = true;
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DofiOrdersStatView_FormClosed);
			this.Shown += new System.EventHandler(this.DofiOrdersStatView_Shown);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.Button m_SendOrderBtn;
		private System.Windows.Forms.Button m_CloseBtn;
		private System.Windows.Forms.CheckBox m_CloseOnOk;
		private System.Windows.Forms.ListView m_OrdersListView;
		private System.Windows.Forms.ColumnHeader cellName;
		private System.Windows.Forms.ColumnHeader Op;
		private System.Windows.Forms.ColumnHeader Amount;
		private System.Windows.Forms.ColumnHeader Rate;
		private System.Windows.Forms.ColumnHeader RetVal;
		private System.Windows.Forms.ColumnHeader AssetName;
	}
}
