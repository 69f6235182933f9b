/*
 * Asks the user what to do after a GIF is saved, using four radio buttons with the editor option
 * checked first. OK returns DialogResult.OK, and Close or Esc returns Cancel. DialogAction turns
 * the checked button into a WhatToDoDialogResult. The static Open methods each start an external
 * program with the quoted file path through Start, which shows launch failures in a message box
 * instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace animatedgifrecorder
{
	/// <summary>
	/// Asks what to do with the saved GIF: open it in the editor, in the browser, open its folder,
	/// or start a new recording.
	/// </summary>
	public class WhatToDoDialog : System.Windows.Forms.Form
	{
		internal enum WhatToDoDialogResult
		{
			OpenInEditor,
			OpenInBrowser,
			OpenFolder,
			StartNewRecording
		}

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label lblQuestion;
		private System.Windows.Forms.RadioButton rbOpenInEditor;
		private System.Windows.Forms.RadioButton rbOpenInBrowser;
		private System.Windows.Forms.RadioButton rbOpenFolder;
		private System.Windows.Forms.RadioButton rbStartNewRecording;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public WhatToDoDialog()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblQuestion = new System.Windows.Forms.Label();
			this.rbOpenInEditor = new System.Windows.Forms.RadioButton();
			this.rbOpenInBrowser = new System.Windows.Forms.RadioButton();
			this.rbOpenFolder = new System.Windows.Forms.RadioButton();
			this.rbStartNewRecording = new System.Windows.Forms.RadioButton();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblQuestion
			// 
			this.lblQuestion.AutoSize = true;
			this.lblQuestion.Location = new System.Drawing.Point(12, 12);
			this.lblQuestion.Name = "lblQuestion";
			this.lblQuestion.Size = new System.Drawing.Size(200, 13);
			this.lblQuestion.TabIndex = 0;
			this.lblQuestion.Text = "GIF сохранён. Что сделать дальше?";
			// 
			// rbOpenInEditor
			// 
			this.rbOpenInEditor.AutoSize = true;
			this.rbOpenInEditor.Checked = true;
			this.rbOpenInEditor.Location = new System.Drawing.Point(24, 36);
			this.rbOpenInEditor.Name = "rbOpenInEditor";
			this.rbOpenInEditor.Size = new System.Drawing.Size(150, 17);
			this.rbOpenInEditor.TabIndex = 1;
			this.rbOpenInEditor.TabStop = true;
			this.rbOpenInEditor.Text = "Открыть в редакторе";
			this.rbOpenInEditor.UseVisualStyleBackColor = true;
			// 
			// rbOpenInBrowser
			// 
			this.rbOpenInBrowser.AutoSize = true;
			this.rbOpenInBrowser.Location = new System.Drawing.Point(24, 59);
			this.rbOpenInBrowser.Name = "rbOpenInBrowser";
			this.rbOpenInBrowser.Size = new System.Drawing.Size(150, 17);
			this.rbOpenInBrowser.TabIndex = 2;
			this.rbOpenInBrowser.Text = "Открыть в браузере";
			this.rbOpenInBrowser.UseVisualStyleBackColor = true;
			// 
			// rbOpenFolder
			// 
			this.rbOpenFolder.AutoSize = true;
			this.rbOpenFolder.Location = new System.Drawing.Point(24, 82);
			this.rbOpenFolder.Name = "rbOpenFolder";
			this.rbOpenFolder.Size = new System.Drawing.Size(150, 17);
			this.rbOpenFolder.TabIndex = 3;
			this.rbOpenFolder.Text = "Открыть папку";
			this.rbOpenFolder.UseVisualStyleBackColor = true;
			// 
			// rbStartNewRecording
			// 
			this.rbStartNewRecording.AutoSize = true;
			this.rbStartNewRecording.Location = new System.Drawing.Point(24, 105);
			this.rbStartNewRecording.Name = "rbStartNewRecording";
			this.rbStartNewRecording.Size = new System.Drawing.Size(150, 17);
			this.rbStartNewRecording.TabIndex = 4;
			this.rbStartNewRecording.Text = "Начать новую запись";
			this.rbStartNewRecording.UseVisualStyleBackColor = true;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(116, 136);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 5;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(197, 136);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "Закрыть";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// WhatToDoDialog
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(284, 171);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.rbStartNewRecording);
			this.Controls.Add(this.rbOpenFolder);
			this.Controls.Add(this.rbOpenInBrowser);
			this.Controls.Add(this.rbOpenInEditor);
			this.Controls.Add(this.lblQuestion);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WhatToDoDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = AppSettings.AppProduct;
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// The chosen action (read when the dialog returns OK)
		/// </summary>
		internal WhatToDoDialogResult DialogAction
		{
			get
			{
				// The radio buttons share one container, so at most one is checked. When none of
				// the three tested here is checked, the result is OpenInEditor.
				if (this.rbOpenInBrowser.Checked)
					return WhatToDoDialogResult.OpenInBrowser;
				if (this.rbOpenFolder.Checked)
					return WhatToDoDialogResult.OpenFolder;
				if (this.rbStartNewRecording.Checked)
					return WhatToDoDialogResult.StartNewRecording;
				return WhatToDoDialogResult.OpenInEditor;
			}
		}

		/// <summary>
		/// Starts the editor (animatedgifeditor.exe beside the recorder) with the file.
		/// </summary>
		internal static void OpenInEditor(string fileName)
		{
			// The path is wrapped in quotes so that a path containing spaces reaches the program
			// as a single argument.
			Start(Path.Combine(AppSettings.AppPath, "animatedgifeditor.exe"), "\"" + fileName + "\"");
		}

		/// <summary>
		/// Shows the file in the web browser.
		/// </summary>
		internal static void OpenInBrowser(string fileName)
		{
			Start("iexplore.exe", "\"" + fileName + "\"");
		}

		/// <summary>
		/// Opens the file's folder in the file manager with the file selected.
		/// </summary>
		internal static void OpenFolder(string fileName)
		{
			// Explorer's /select, switch opens the containing folder with the file highlighted.
			// The comma must directly precede the quoted path.
			Start("explorer.exe", "/select,\"" + fileName + "\"");
		}

		private static void Start(string program, string arguments)
		{
			try
			{
				Process.Start(program, arguments);
			}
			catch (Exception ex)
			{
				// The caller gets no signal that the launch failed; the message box is the only
				// result.
				MessageBox.Show("Не удалось запустить " + program + ":\r\n" + ex.Message, AppSettings.AppProduct, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
	}
}
