/*
 * Shows a small modal wait dialog while a license key is activated on a background worker, and
 * closes it on success, failure or a 30-second timeout. The License object's completion and
 * failure events arrive off the UI thread. Their handlers copy the results into fields and close
 * the form through Invoke. Once ActivateLicense returns, the caller reads the outcome from the
 * public properties.
 */
namespace animatedgifeditor
{
	using System;
	using System.Drawing;
	using System.Xml.Serialization;
	using System.ComponentModel;
	using System.Windows.Forms;
	using animatedgifrecorder;
	using License = animatedgifrecorder.License;

	public class ActivationForm : System.Windows.Forms.Form
	{
		public delegate void CloseFormDelegate();
		public delegate void CloseFormDelegateWithException(Exception ex);

		private System.Windows.Forms.Timer _timerTimeOut = new System.Windows.Forms.Timer();
		/// <summary>
		/// Timeout in milliseconds: 30000 gives 30 seconds before TimeOut closes the dialog.
		/// </summary>
		private int _timeOut = 30000;
		private System.Windows.Forms.Label actionLabel;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.ComponentModel.Container components = null;
		private License.LicenseInfo _licenseInfo = null;
		private bool _isTimeOut = false;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.actionLabel = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// actionLabel
			// 
			this.actionLabel.AutoSize = true;
			this.actionLabel.Location = new System.Drawing.Point(7, 5);
			this.actionLabel.Name = "actionLabel";
			this.actionLabel.Size = new System.Drawing.Size(82, 13);
			this.actionLabel.TabIndex = 0;
			this.actionLabel.Text = "xxxxxxxxxxxxxxx";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(7, 25);
			this.progressBar.MarqueeAnimationSpeed = 20;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(254, 23);
			this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.progressBar.TabIndex = 1;
			// 
			// ActivationForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(270, 76);
			this.ControlBox = false;
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.actionLabel);
			this.Name = "ActivationForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Подождите";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ActivationForm_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();
			Loader.ResourceLoader.load_resources(this);
		}
		#endregion

		public ActivationForm(string actionText, string licenseKey)
		{
			InitializeComponent();
			this.actionLabel.Text = actionText;
			this.licenseKey = licenseKey;
		}

		public License.LicenseInfo LicenseInfo
		{
			get {return _licenseInfo;}
		}

		/// <summary>
		/// Blocks until the dialog closes, because ShowDialog is modal, so the result properties
		/// are ready when this returns.
		/// </summary>
		public void ActivateLicense()
		{
			isActivated = false;

			_timerTimeOut.Interval = _timeOut;
			_timerTimeOut.Tick += new EventHandler(TimeOut);
			_timerTimeOut.Start();

			License license = new License();
			license.LicensingCompleted += new EventHandler(LicensingCompleted);
			license.LicensingFailed += new EventHandler(LicensingFailed);
			bw.WorkerSupportsCancellation = true;
			bw.DoWork += new DoWorkEventHandler(delegate(object o, DoWorkEventArgs args)
			{
				license.ActivateLicense(licenseKey);
			});
			// The handlers answer through Invoke, which needs the window handle: an answer that comes
			// before ShowDialog has made it would be lost.
			CreateHandle();
			bw.RunWorkerAsync();
			this.ShowDialog();
		}

		public string ActivationKey
		{
			get {return this.activationKey;}
		}

		public string HardwareId
		{
			get {return this.hardwareId;}
		}

		public DateTime LicenseExpirationDate
		{
			get {return this.licenseExpirationDate;}
		}

		public bool IsActivated
		{
			get {return this.isActivated;}
		}

		public bool ClockManipulationDetected
		{
			get {return this.clockManipulationDetected;}
		}

		public bool IsTimeOut
		{
			get {return _isTimeOut;}
		}


		/// <summary>
		/// Runs on the UI thread as a Windows Forms timer tick. It sets IsTimeOut so the caller can
		/// tell a timeout from a failure, since both leave IsActivated false.
		/// </summary>
		private void TimeOut(object sender, EventArgs e)
		{
			_timerTimeOut.Stop();
			bw.CancelAsync();
			_isTimeOut = true;
			this.Close();
		}

		/// <summary>
		/// Raised from the worker thread, with the sender carrying the license info rather than the
		/// License object. Fields are set directly, but closing goes through Invoke. Any exception
		/// from Invoke, such as one after a timeout has already closed the form, is ignored.
		/// </summary>
		private void LicensingCompleted(object sender, EventArgs e)
		{
			_timerTimeOut.Stop();
			this.isActivated = true;
			this._licenseInfo = (License.LicenseInfo)sender;
			this.activationKey = this._licenseInfo.ActivationKey;
			this.hardwareId = _licenseInfo.HardwareId;
			this.licenseExpirationDate = _licenseInfo.LicenseExpirationDate;
			this.clockManipulationDetected = _licenseInfo.ClockManipulationDetected;
			try
			{
				this.Invoke(new CloseFormDelegate(OnLicensingCompleteUI));
			}
			catch {}
		}

		/// <summary>
		/// Here the sender is the exception itself. Its message is shown on the UI thread before
		/// the form closes.
		/// </summary>
		private void LicensingFailed(object sender, EventArgs e)
		{
			_timerTimeOut.Stop();
			this.isActivated = false;
			Exception ex = (Exception)sender;
			try
			{
				this.Invoke(new CloseFormDelegateWithException(OnLicensingExceptionUI), new object[] {ex});
			}
			catch {}
		}

		private void OnLicensingCompleteUI()
		{
			this.Close();
		}

		private void OnLicensingExceptionUI(Exception ex)
		{
			System.Windows.Forms.MessageBox.Show("Ошибка: " + ex.Message);
			this.Close();
		}

		private System.ComponentModel.BackgroundWorker bw = new BackgroundWorker();
		private string licenseKey;
		private string hardwareId;
		private string activationKey;
		private bool isActivated;
		private System.DateTime licenseExpirationDate;
		private bool clockManipulationDetected;

		/// <summary>
		/// Disposing the worker and timer here covers every way the dialog closes: success, failure
		/// or timeout.
		/// </summary>
		private void ActivationForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			bw.Dispose();
			_timerTimeOut.Dispose();
		}
	}
}
