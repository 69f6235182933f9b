/*
 * Fills in a fixed-size modal dialog with a prompt, a text box and OK and Cancel buttons, shows it
 * over the owner, and returns the typed text only when the dialog closes with OK.
 */
namespace animatedgifeditor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// A small modal dialog that asks for one line of text (a subtitle, a licence key).
	/// Ask returns the text, or null when the user cancels.
	/// </summary>
	public class TextInputForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblPrompt;
		private System.Windows.Forms.TextBox txtValue;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;

		public TextInputForm()
		{
			InitializeComponent();
		}

		public static string Ask(IWin32Window owner, string caption, string prompt, string text)
		{
			using (TextInputForm form = new TextInputForm())
			{
				form.Text = caption;
				form.lblPrompt.Text = prompt;
				form.txtValue.Text = text ?? string.Empty;
				// Enter and Escape reach OK and Cancel through AcceptButton and CancelButton, and
				// any close other than OK, the title bar's close box included, gives null.
				if (form.ShowDialog(owner) != DialogResult.OK)
					return null;
				return form.txtValue.Text;
			}
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblPrompt = new System.Windows.Forms.Label();
			this.txtValue = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblPrompt
			// 
			this.lblPrompt.AutoSize = true;
			this.lblPrompt.Location = new System.Drawing.Point(12, 9);
			this.lblPrompt.Name = "lblPrompt";
			this.lblPrompt.Size = new System.Drawing.Size(0, 13);
			this.lblPrompt.TabIndex = 0;
			// 
			// txtValue
			// 
			this.txtValue.Location = new System.Drawing.Point(12, 30);
			this.txtValue.Name = "txtValue";
			this.txtValue.Size = new System.Drawing.Size(360, 20);
			this.txtValue.TabIndex = 1;
			// 
			// btnOk
			// 
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(216, 62);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 25);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "ОК";
			this.btnOk.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(297, 62);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 25);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Отмена";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// TextInputForm
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(384, 99);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.txtValue);
			this.Controls.Add(this.lblPrompt);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TextInputForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
