/*
 * Shows a caller-supplied hardware ID; the box stays empty until HardwareID is called, and OK
 * answers both Enter and Escape, closing with DialogResult.OK.
 */
namespace animatedgifeditor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Shows this machine's hardware ID, which the licence is bound to. The box is read-only, so the
	/// ID can be selected and copied.
	/// </summary>
	public class DialogHardwareID : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblHardwareId;
		private System.Windows.Forms.TextBox txtHardwareId;
		private System.Windows.Forms.Button btnOk;

		public DialogHardwareID()
		{
			InitializeComponent();
		}

		public void HardwareID(string hardwareId)
		{
			// The string is shown as given, without validation.
			txtHardwareId.Text = hardwareId;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblHardwareId = new System.Windows.Forms.Label();
			this.txtHardwareId = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblHardwareId
			// 
			this.lblHardwareId.AutoSize = true;
			this.lblHardwareId.Location = new System.Drawing.Point(12, 9);
			this.lblHardwareId.Name = "lblHardwareId";
			this.lblHardwareId.Size = new System.Drawing.Size(280, 13);
			this.lblHardwareId.TabIndex = 0;
			this.lblHardwareId.Text = "ID оборудования, к которому привязывается лицензия:";
			// 
			// txtHardwareId
			// 
			this.txtHardwareId.Location = new System.Drawing.Point(12, 30);
			this.txtHardwareId.Name = "txtHardwareId";
			this.txtHardwareId.ReadOnly = true;
			this.txtHardwareId.Size = new System.Drawing.Size(300, 20);
			this.txtHardwareId.TabIndex = 1;
			// 
			// btnOk
			// 
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(237, 62);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 25);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "ОК";
			this.btnOk.UseVisualStyleBackColor = true;
			// 
			// DialogHardwareID
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnOk;
			this.ClientSize = new System.Drawing.Size(324, 99);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.txtHardwareId);
			this.Controls.Add(this.lblHardwareId);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DialogHardwareID";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Hardware ID";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
