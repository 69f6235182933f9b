/*
 * Shows an About dialog with the product version and two read-only registration-status boxes. The
 * first time the form is activated, it starts validation with id 255 on a License object.
 * ValidationCompleted stores the returned statuses in static fields, and ShowLicenseInfo then
 * marshals them into the boxes through Invoke. Entering a key runs ActivationForm modally; on
 * success the same validation repeats with _retest set, so Program.TestLicense runs before the
 * boxes refresh. Closing the form stops the threads of the License held last.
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

	/// <summary>
	/// The status fields are static, so a status read by one instance is still shown by the next
	/// one, even before its own validation finishes.
	/// </summary>
	public class AboutForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// ValidationCompleted reads this static field, not the sender, to choose which status to
		/// store, so it always reflects the most recent BeginLicenseValidation. Every shown call
		/// passes 255.
		/// </summary>
		private static int _productId = 0;
		/// <summary>
		/// This text stays in the boxes until a validation replaces it; it does not start with
		/// "trial", so it never reveals the watermark.
		/// </summary>
		private static string _editorRegistrationStatus = "Registered version.  ";
		private static string _recorderRegistrationStatus = "Registered version.  ";
		/// <summary>
		/// Nothing in this class clears this flag once a successful activation sets it, so every
		/// later completion, including those in new instances, also calls Program.TestLicense.
		/// </summary>
		private static bool _retest = false;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button btnRegisterProduct;
		private System.Windows.Forms.Button btnBuyLicense;
		private System.Windows.Forms.TextBox txtVersion;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lblWatermark;
		private System.Windows.Forms.Label lblDescription;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox txtRecorderRegistrationStatus;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtEditorRegistrationStatus;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnHardwareId;

		public AboutForm()
		{
			InitializeComponent();
			txtVersion.Text = AppSettings.AppProductVersion;
		}

		private void BeginLicenseValidation(int productId)
		{
			_productId = productId;
			// Each call makes a fresh License and subscribes ValidationCompleted to it; OnClosing
			// reaches only the one stored here last.
			_license = new License();
			_license.ValidationCompleted += new EventHandler(ValidationCompleted);
			_license.BeginLicenseValidation(productId);
		}


		/// <summary>
		/// Statuses are written into the static fields first, and then ShowLicenseInfo puts them on
		/// screen. Any exception from the casts or property reads is swallowed, so the boxes still
		/// get the current static text and the cursor is reset.
		/// </summary>
		private void ValidationCompleted(object sender, EventArgs e)
		{
			try
			{
				if (_productId == 253)
				{
					_recorderRegistrationStatus = ((License)sender).RegistrationStatus;
				}
				if (_productId == 254)
				{
					_editorRegistrationStatus = ((License)sender).RegistrationStatus;
				}
				if (_productId == 255)
				{
					// For 255, both boxes are overwritten only when IsValid has no value or is
					// true. A false result keeps the earlier text.
					if (!((License)sender).IsValid.HasValue || ((License)sender).IsValid.Value)
					{
						_recorderRegistrationStatus = ((License)sender).RegistrationStatus;
						_editorRegistrationStatus = ((License)sender).RegistrationStatus;
					}
				}
			}
			catch {}
			if (_retest)
			{
				// This runs before ShowLicenseInfo, on whichever thread raised
				// ValidationCompleted.
				Program.TestLicense();
			}
			ShowLicenseInfo();
		}


		private void SetDefaultCursor()
		{
			this.Cursor = System.Windows.Forms.Cursors.Default;
		}


		public delegate void BeginValidationDelegate(int productId);
		public delegate void SetDefaultCursorDelegate();
		/// <summary>
		/// ShowLicenseInfo wraps its calls in these delegate types so that Control.Invoke can run
		/// them on the form's thread.
		/// </summary>
		public delegate void SetTextBoxValueDelegate(TextBox textBox, string value);

		private void SetTextBoxValue(TextBox textBox, string value)
		{
			// Null or empty values leave the box unchanged. A value starting with "trial", in any
			// letter case, shows the watermark note, and nothing here hides it again.
			if (!string.IsNullOrEmpty(value))
			{
				textBox.Text = value;
				if (value.ToLower().StartsWith("trial"))
				{
					lblWatermark.Visible = true;
				}
			}
		}


		private void btnExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void btnRegisterProduct_Click(object sender, EventArgs e)
		{
			// A cancelled or blank entry returns null or empty, and nothing else happens.
			string licenseKey = TextInputForm.Ask(this, "Enter License Key", "Введите лицензионный ключ:", string.Empty);
			if (string.IsNullOrEmpty(licenseKey))
				return;
			// ActivateLicense shows the wait dialog modally, so the checks below run only after it
			// has closed.
			using (ActivationForm activationForm = new ActivationForm("Активация лицензии...", licenseKey.Trim()))
			{
				activationForm.ActivateLicense();
				// A time-out is checked first. A plain failure gets its message from
				// ActivationForm itself, so neither branch reports it here.
				if (activationForm.IsTimeOut)
				{
					MessageBox.Show("Сервер лицензий не ответил вовремя.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				else if (activationForm.IsActivated)
				{
					// The statuses are read again, and the editor's own check runs after them.
					_retest = true;
					this.Cursor = Cursors.WaitCursor;
					LicenseValidation();
				}
			}
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// _license is set only when validation begins, so closing before the first activation
			// calls nothing.
			if (_license != null)
			{
				_license.CloseThreads();
			}
			base.OnClosing(e);
		}

		private void About_Activated(object sender, EventArgs e)
		{
			// Activated is raised each time the form regains focus. The flag starts validation
			// only on the first one.
			if (!_activated)
			{
				_activated = true;
				this.Cursor = Cursors.WaitCursor;
				LicenseValidation();
			}
		}


		private bool _activated = false;
		private License _license = null;


		private void btnBuyLicense_Click(object sender, System.EventArgs e)
		{
			Buy.GotoOrderPage();
		}

		private void btnHardwareId_Click(object sender, EventArgs e)
		{
			// The wait cursor covers GetHardwareId and stays while the modal dialog is open.
			this.Cursor = Cursors.WaitCursor;
			string hardwareId = License.GetHardwareId();
			using (DialogHardwareID dialogHardwareId = new DialogHardwareID())
			{
				dialogHardwareId.HardwareID(hardwareId);
				dialogHardwareId.ShowDialog(this);
			}
			this.Cursor = Cursors.Default;
		}


		private void LicenseValidation()
		{
			// Id 255 is the only branch in ValidationCompleted that can update both statuses at
			// once.
			BeginLicenseValidation(255);
		}


		/// <summary>
		/// Invoke runs these updates on the thread that owns the form, so this method can be called
		/// from the validation callback.
		/// </summary>
		private void ShowLicenseInfo()
		{
			this.Invoke(new SetTextBoxValueDelegate(SetTextBoxValue), new object[] {txtRecorderRegistrationStatus, _recorderRegistrationStatus});
			this.Invoke(new SetTextBoxValueDelegate(SetTextBoxValue), new object[] {txtEditorRegistrationStatus,  _editorRegistrationStatus});
			// The cursor is reset last, after both boxes have been given their text.
			this.Invoke(new SetDefaultCursorDelegate(SetDefaultCursor));
		}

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
		/// <summary>
		/// Builds a fixed, non-resizable dialog in which lblWatermark starts hidden; only
		/// SetTextBoxValue ever shows it. The constructor fills txtVersion after this returns.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
			this.btnRegisterProduct = new System.Windows.Forms.Button();
			this.btnBuyLicense = new System.Windows.Forms.Button();
			this.txtVersion = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.lblWatermark = new System.Windows.Forms.Label();
			this.lblDescription = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.txtEditorRegistrationStatus = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.txtRecorderRegistrationStatus = new System.Windows.Forms.TextBox();
			this.btnHardwareId = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnRegisterProduct
			// 
			this.btnRegisterProduct.Location = new System.Drawing.Point(160, 208);
			this.btnRegisterProduct.Name = "btnRegisterProduct";
			this.btnRegisterProduct.Size = new System.Drawing.Size(142, 29);
			this.btnRegisterProduct.TabIndex = 19;
			this.btnRegisterProduct.Text = "Enter License Key";
			this.btnRegisterProduct.UseVisualStyleBackColor = true;
			this.btnRegisterProduct.Click += new System.EventHandler(this.btnRegisterProduct_Click);
			// 
			// btnBuyLicense
			// 
			this.btnBuyLicense.Location = new System.Drawing.Point(12, 208);
			this.btnBuyLicense.Name = "btnBuyLicense";
			this.btnBuyLicense.Size = new System.Drawing.Size(142, 29);
			this.btnBuyLicense.TabIndex = 18;
			this.btnBuyLicense.Text = "Buy License";
			this.btnBuyLicense.UseVisualStyleBackColor = true;
			this.btnBuyLicense.Click += new System.EventHandler(this.btnBuyLicense_Click);
			// 
			// txtVersion
			// 
			this.txtVersion.Location = new System.Drawing.Point(143, 38);
			this.txtVersion.Name = "txtVersion";
			this.txtVersion.ReadOnly = true;
			this.txtVersion.Size = new System.Drawing.Size(247, 20);
			this.txtVersion.TabIndex = 19;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(30, 41);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(45, 13);
			this.label4.TabIndex = 20;
			this.label4.Text = "Version:";
			// 
			// lblWatermark
			// 
			this.lblWatermark.AutoSize = true;
			this.lblWatermark.Location = new System.Drawing.Point(30, 149);
			this.lblWatermark.Name = "lblWatermark";
			this.lblWatermark.Size = new System.Drawing.Size(329, 13);
			this.lblWatermark.TabIndex = 21;
			this.lblWatermark.Text = "If trial versions expired then Gif Recorder add a watermark to the Gif ";
			this.lblWatermark.Visible = false;
			// 
			// lblDescription
			// 
			this.lblDescription.AutoSize = true;
			this.lblDescription.Location = new System.Drawing.Point(12, 9);
			this.lblDescription.Name = "lblDescription";
			this.lblDescription.Size = new System.Drawing.Size(202, 13);
			this.lblDescription.TabIndex = 22;
			this.lblDescription.Text = "Screen Recorder and Animated Gif Editor";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.txtEditorRegistrationStatus);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.txtRecorderRegistrationStatus);
			this.groupBox1.Location = new System.Drawing.Point(12, 64);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(419, 82);
			this.groupBox1.TabIndex = 23;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Registration status";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(18, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 13);
			this.label2.TabIndex = 23;
			this.label2.Text = "Animated Gif Editor:";
			// 
			// txtEditorRegistrationStatus
			// 
			this.txtEditorRegistrationStatus.Location = new System.Drawing.Point(131, 45);
			this.txtEditorRegistrationStatus.Name = "txtEditorRegistrationStatus";
			this.txtEditorRegistrationStatus.ReadOnly = true;
			this.txtEditorRegistrationStatus.Size = new System.Drawing.Size(247, 20);
			this.txtEditorRegistrationStatus.TabIndex = 22;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(18, 22);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(91, 13);
			this.label1.TabIndex = 21;
			this.label1.Text = "Screen Recorder:";
			// 
			// txtRecorderRegistrationStatus
			// 
			this.txtRecorderRegistrationStatus.Location = new System.Drawing.Point(131, 19);
			this.txtRecorderRegistrationStatus.Name = "txtRecorderRegistrationStatus";
			this.txtRecorderRegistrationStatus.ReadOnly = true;
			this.txtRecorderRegistrationStatus.Size = new System.Drawing.Size(247, 20);
			this.txtRecorderRegistrationStatus.TabIndex = 12;
			// 
			// btnHardwareId
			// 
			this.btnHardwareId.Location = new System.Drawing.Point(308, 208);
			this.btnHardwareId.Name = "btnHardwareId";
			this.btnHardwareId.Size = new System.Drawing.Size(142, 29);
			this.btnHardwareId.TabIndex = 20;
			this.btnHardwareId.Text = "Show HardwareID";
			this.btnHardwareId.UseVisualStyleBackColor = true;
			this.btnHardwareId.Click += new System.EventHandler(this.btnHardwareId_Click);
			// 
			// AboutForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(461, 259);
			this.Controls.Add(this.btnHardwareId);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.lblDescription);
			this.Controls.Add(this.lblWatermark);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.txtVersion);
			this.Controls.Add(this.btnBuyLicense);
			this.Controls.Add(this.btnRegisterProduct);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About Gif Recorder";
			this.Activated += new System.EventHandler(this.About_Activated);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
			Loader.ResourceLoader.load_resources(this);
		}
		#endregion
	}
}
