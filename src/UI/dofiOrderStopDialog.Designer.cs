namespace Solvelin.Ace.UI
{
	partial class dofiOrderStopDialog
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.closeButton = new System.Windows.Forms.Button();
			this.renewButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.cbCancelOrders = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// closeButton
			// 
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Location = new System.Drawing.Point(12, 132);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(147, 23);
			this.closeButton.TabIndex = 0;
			this.closeButton.Text = "חזור לטופס ללא שינויים";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// renewButton
			// 
			this.renewButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.renewButton.Location = new System.Drawing.Point(197, 132);
			this.renewButton.Name = "renewButton";
			this.renewButton.Size = new System.Drawing.Size(75, 23);
			this.renewButton.TabIndex = 1;
			this.renewButton.Text = "חידוש";
			this.renewButton.UseVisualStyleBackColor = true;
			this.renewButton.Click += new System.EventHandler(this.renewButton_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(25, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(255, 39);
			this.label1.TabIndex = 2;
			this.label1.Text = "יש עדין הוראות פעילות שנוצרו מטופס זה.\r\nלחיצה על \"חידוש\" תבטל את הקשר להוראות אלו\r\nותאפשר שימוש חדש בטופס";
			// 
			// cbCancelOrders
			// 
			this.cbCancelOrders.AutoSize = true;
			this.cbCancelOrders.Location = new System.Drawing.Point(105, 90);
			this.cbCancelOrders.Name = "cbCancelOrders";
			this.cbCancelOrders.Size = new System.Drawing.Size(172, 17);
			this.cbCancelOrders.TabIndex = 3;
			this.cbCancelOrders.Text = "שלח ביטול להוראות פעילות";
			this.cbCancelOrders.UseVisualStyleBackColor = true;
			// 
			// dofiOrderStopDialog
			// 
			this.AcceptButton = this.renewButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(284, 183);
			this.Controls.Add(this.cbCancelOrders);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.renewButton);
			this.Controls.Add(this.closeButton);
			this.Name = "dofiOrderStopDialog";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "חידוש הוראות";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.Button renewButton;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox cbCancelOrders;
	}
}
