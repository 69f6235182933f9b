/*
 * A small fixed, always-on-top dialog with a progress bar, a remaining-time label and a cancel
 * button. Callers move the bar with PerformStep or ProgressValue and hand over a recorder and a
 * creator object, which the cancel button then notifies.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace animatedgifrecorder
{
	/// <summary>
	/// Summary description for ProgressForm.
	/// </summary>
	public class ProgressForm : System.Windows.Forms.Form
	{
		private GifRecorder _recorder;
		private object _parent;

		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button btnCancel;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label lblRemaining;

		public ProgressForm()
		{
			InitializeComponent();
		}
		public void PerformStep()
		{
			this.progressBar.PerformStep();
		}
		/// <summary>
		/// Values above the bar's Maximum are ignored rather than clamped. Refresh repaints at
		/// once, so the bar updates even while the caller keeps the UI thread busy.
		/// </summary>
		public void ProgressValue(int value)
		{
			if (value<=this.progressBar.Maximum)
			{
				this.progressBar.Value = value;
				this.progressBar.Refresh();
			}
		}
		public void RemainingTime(int value)
		{
			this.lblRemaining.Text = "Оставшееся время: " + value.ToString() + " секунд";
			this.lblRemaining.Refresh();
		}
		internal GifRecorder Recorder
		{
			set{_recorder = value;}
		}
		public object Creator
		{
			set{_parent = value;}
		}

		/// <summary>
		/// The recorder is cancelled first. Then a method named by the string is called by
		/// reflection on whatever object was set as Creator.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			if (_recorder != null)
			{
				this._recorder.Cancel();
			}
			if (_parent != null)
			{
				_parent.GetType().InvokeMember("Отмена", System.Reflection.BindingFlags.InvokeMethod, null, _parent, null);
			}
		}


		#region Windows Form Designer generated code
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

		private void InitializeComponent()
		{
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblRemaining = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 12);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(260, 23);
			this.progressBar.Step = 1;
			this.progressBar.TabIndex = 0;
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(197, 41);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 1;
			this.btnCancel.Text = "Отмена";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// lblRemaining
			// 
			this.lblRemaining.AutoSize = true;
			this.lblRemaining.Location = new System.Drawing.Point(12, 41);
			this.lblRemaining.Name = "lblRemaining";
			this.lblRemaining.Size = new System.Drawing.Size(0, 13);
			this.lblRemaining.TabIndex = 2;
			// 
			// ProgressForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 102);
			this.ControlBox = false;
			this.Controls.Add(this.lblRemaining);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.progressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ProgressForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Подождите ...";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
