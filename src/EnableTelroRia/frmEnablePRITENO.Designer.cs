namespace EnableTelroRia
{
	partial class frmEnablePRITENO
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblInfo = new System.Windows.Forms.Label();
			this.btnEnable = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblInfo
			// 
			this.lblInfo.Location = new System.Drawing.Point(12, 9);
			this.lblInfo.Name = "lblInfo";
			this.lblInfo.Size = new System.Drawing.Size(260, 40);
			this.lblInfo.TabIndex = 0;
			this.lblInfo.Text = "This enables the TelroRia add-in for Microsoft Word and Outlook.";
			// 
			// btnEnable
			// 
			this.btnEnable.Location = new System.Drawing.Point(197, 56);
			this.btnEnable.Name = "btnEnable";
			this.btnEnable.Size = new System.Drawing.Size(75, 23);
			this.btnEnable.TabIndex = 1;
			this.btnEnable.Text = "Enable";
			this.btnEnable.UseVisualStyleBackColor = true;
			this.btnEnable.Click += new System.EventHandler(this.btnEnable_Click);
			// 
			// frmEnablePRITENO
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 91);
			this.Controls.Add(this.btnEnable);
			this.Controls.Add(this.lblInfo);
			this.Name = "frmEnablePRITENO";
			this.Text = "Enable TelroRia";
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.Button btnEnable;
	}
}
