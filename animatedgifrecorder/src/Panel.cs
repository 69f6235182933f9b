/*
 * Drives a RecordArea frame from a borderless, topmost strip of controls. The buttons, the preset
 * list and mouse drags on the panel or the size label all call methods on the frame set through
 * RecordAreaForm. Other code uses the internal members to show the area size and to read the
 * quality and FPS chosen here. Starting a recording locks the size, quality and FPS controls. The
 * Pause button switches between pausing and continuing according to the frame's own IsPause state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace animatedgifrecorder
{
	/// <summary>
	/// The control panel kept above the recording frame: area size and presets, quality, FPS,
	/// and the Start / Pause-Continue / Stop / Cancel / Help buttons. Dragging it moves the frame.
	/// </summary>
	public class Panel : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label lblSize;
		private System.Windows.Forms.ComboBox cmbAreaPresets;
		private System.Windows.Forms.ComboBox cmbQuality;
		private System.Windows.Forms.Label lblFPS;
		private System.Windows.Forms.NumericUpDown nudFPS;
		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.Button btnPause;
		private System.Windows.Forms.Button btnStop;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnHelp;
		private System.Windows.Forms.ToolTip toolTip;

		/// <summary>
		/// This is the frame that every handler acts on. It must be set through RecordAreaForm
		/// before any button, preset choice or drag is handled, because each of them dereferences
		/// it.
		/// </summary>
		private RecordArea _recordAreaForm;
		private bool _isDragging;
		private Point _dragPosition;

		/// <summary>
		/// Indices 0 to 3 of cmbAreaPresets match this array. The one extra item added after them,
		/// at index 4, stands for the whole screen.
		/// </summary>
		private static readonly Size[] _areaPresets = new Size[]
		{
			new Size(320, 240),
			new Size(640, 480),
			new Size(800, 600),
			new Size(1024, 768)
		};

		public Panel()
		{
			InitializeComponent();
			// The layout is scaled by the font (under Mono it grows wider): the minimum follows it.
			this.MinimumSize = this.Size;
			foreach (Size size in _areaPresets)
				this.cmbAreaPresets.Items.Add(size.Width + " x " + size.Height);
			this.cmbAreaPresets.Items.Add("Весь экран");
			// The item order of cmbQuality must follow the GifRecorder.Quality values, because the
			// index and the enum are cast into each other here and in RecordQuality.
			this.cmbQuality.SelectedIndex = (int)GifRecorder.Quality.Normal;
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
			this.components = new System.ComponentModel.Container();
			this.lblSize = new System.Windows.Forms.Label();
			this.cmbAreaPresets = new System.Windows.Forms.ComboBox();
			this.cmbQuality = new System.Windows.Forms.ComboBox();
			this.lblFPS = new System.Windows.Forms.Label();
			this.nudFPS = new System.Windows.Forms.NumericUpDown();
			this.btnStart = new System.Windows.Forms.Button();
			this.btnPause = new System.Windows.Forms.Button();
			this.btnStop = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnHelp = new System.Windows.Forms.Button();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize)(this.nudFPS)).BeginInit();
			this.SuspendLayout();
			// 
			// lblSize
			// 
			this.lblSize.Location = new System.Drawing.Point(4, 9);
			this.lblSize.Name = "lblSize";
			this.lblSize.Size = new System.Drawing.Size(76, 15);
			this.lblSize.TabIndex = 0;
			this.lblSize.Text = "0 x 0";
			this.lblSize.Cursor = System.Windows.Forms.Cursors.SizeAll;
			this.toolTip.SetToolTip(this.lblSize, "Размер области записи. Перетащите панель, чтобы переместить рамку.");
			this.lblSize.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Panel_MouseDown);
			this.lblSize.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Panel_MouseMove);
			this.lblSize.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Panel_MouseUp);
			// 
			// cmbAreaPresets
			// 
			this.cmbAreaPresets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbAreaPresets.Location = new System.Drawing.Point(82, 5);
			this.cmbAreaPresets.Name = "cmbAreaPresets";
			this.cmbAreaPresets.Size = new System.Drawing.Size(96, 21);
			this.cmbAreaPresets.TabIndex = 1;
			this.toolTip.SetToolTip(this.cmbAreaPresets, "Размер области записи");
			this.cmbAreaPresets.SelectionChangeCommitted += new System.EventHandler(this.cmbAreaPresets_SelectionChangeCommitted);
			// 
			// cmbQuality
			// 
			this.cmbQuality.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbQuality.Items.AddRange(new object[] {
			"Фото",
			"Обычное",
			"128 цветов",
			"64 цвета",
			"32 цвета",
			"16 цветов",
			"8 цветов"});
			this.cmbQuality.Location = new System.Drawing.Point(182, 5);
			this.cmbQuality.Name = "cmbQuality";
			this.cmbQuality.Size = new System.Drawing.Size(96, 21);
			this.cmbQuality.TabIndex = 2;
			this.toolTip.SetToolTip(this.cmbQuality, "Качество");
			// 
			// lblFPS
			// 
			this.lblFPS.AutoSize = true;
			this.lblFPS.Location = new System.Drawing.Point(282, 9);
			this.lblFPS.Name = "lblFPS";
			this.lblFPS.Size = new System.Drawing.Size(30, 13);
			this.lblFPS.TabIndex = 3;
			this.lblFPS.Text = "FPS:";
			// 
			// nudFPS
			// 
			this.nudFPS.Location = new System.Drawing.Point(314, 5);
			this.nudFPS.Maximum = new decimal(new int[] {
			30,
			0,
			0,
			0});
			this.nudFPS.Minimum = new decimal(new int[] {
			1,
			0,
			0,
			0});
			this.nudFPS.Name = "nudFPS";
			this.nudFPS.Size = new System.Drawing.Size(42, 20);
			this.nudFPS.TabIndex = 4;
			this.nudFPS.Value = new decimal(new int[] {
			10,
			0,
			0,
			0});
			this.toolTip.SetToolTip(this.nudFPS, "Кадров в секунду");
			// 
			// btnStart
			// 
			this.btnStart.Location = new System.Drawing.Point(362, 4);
			this.btnStart.Name = "btnStart";
			this.btnStart.Size = new System.Drawing.Size(64, 24);
			this.btnStart.TabIndex = 5;
			this.btnStart.Text = "Запись";
			this.toolTip.SetToolTip(this.btnStart, "Начать запись (PrintScreen)");
			this.btnStart.UseVisualStyleBackColor = true;
			this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
			// 
			// btnPause
			// 
			this.btnPause.Enabled = false;
			this.btnPause.Location = new System.Drawing.Point(428, 4);
			this.btnPause.Name = "btnPause";
			this.btnPause.Size = new System.Drawing.Size(84, 24);
			this.btnPause.TabIndex = 6;
			this.btnPause.Text = "Пауза";
			this.toolTip.SetToolTip(this.btnPause, "Пауза (Pause) / продолжить (PrintScreen)");
			this.btnPause.UseVisualStyleBackColor = true;
			this.btnPause.Click += new System.EventHandler(this.btnPause_Click);
			// 
			// btnStop
			// 
			this.btnStop.Enabled = false;
			this.btnStop.Location = new System.Drawing.Point(514, 4);
			this.btnStop.Name = "btnStop";
			this.btnStop.Size = new System.Drawing.Size(56, 24);
			this.btnStop.TabIndex = 7;
			this.btnStop.Text = "Стоп";
			this.toolTip.SetToolTip(this.btnStop, "Остановить запись и сохранить GIF (Esc)");
			this.btnStop.UseVisualStyleBackColor = true;
			this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(572, 4);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(64, 24);
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "Отмена";
			this.toolTip.SetToolTip(this.btnCancel, "Отменить запись");
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnHelp
			// 
			this.btnHelp.Location = new System.Drawing.Point(638, 4);
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.Size = new System.Drawing.Size(24, 24);
			this.btnHelp.TabIndex = 9;
			this.btnHelp.Text = "?";
			this.toolTip.SetToolTip(this.btnHelp, "Справка (F1)");
			this.btnHelp.UseVisualStyleBackColor = true;
			this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
			// 
			// Panel
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(666, 32);
			this.ControlBox = false;
			this.Controls.Add(this.btnHelp);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnStop);
			this.Controls.Add(this.btnPause);
			this.Controls.Add(this.btnStart);
			this.Controls.Add(this.nudFPS);
			this.Controls.Add(this.lblFPS);
			this.Controls.Add(this.cmbQuality);
			this.Controls.Add(this.cmbAreaPresets);
			this.Controls.Add(this.lblSize);
			this.Cursor = System.Windows.Forms.Cursors.SizeAll;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MinimumSize = new System.Drawing.Size(666, 32);
			this.Name = "Panel";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Panel";
			this.TopMost = true;
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Panel_MouseDown);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Panel_MouseMove);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Panel_MouseUp);
			((System.ComponentModel.ISupportInitialize)(this.nudFPS)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		internal RecordArea RecordAreaForm
		{
			set { _recordAreaForm = value; }
		}

		/// <summary>
		/// Size of the recorded area, shown on the panel
		/// </summary>
		internal Size RecordAreaSize
		{
			set { this.lblSize.Text = value.Width + " x " + value.Height; }
		}

		internal GifRecorder.Quality RecordQuality
		{
			get { return (GifRecorder.Quality)this.cmbQuality.SelectedIndex; }
		}

		internal decimal FPS
		{
			get { return this.nudFPS.Value; }
		}

		internal bool DropDownListOpen
		{
			get { return this.cmbAreaPresets.DroppedDown; }
		}

		internal void CloseAreaPresetsList()
		{
			this.cmbAreaPresets.DroppedDown = false;
		}

		/// <summary>
		/// Starts the recording of the frame's area; the area is remembered for the next start.
		/// </summary>
		internal void StartRecord()
		{
			// The frame's rectangle is saved before the frame starts recording, so the saved area
			// is the one actually recorded.
			AppSettings.LastUsedArea = _recordAreaForm.RecordingFrame();
			// The settings and Start stay disabled during the recording; only Pause and Stop are
			// enabled.
			this.cmbAreaPresets.Enabled = false;
			this.cmbQuality.Enabled = false;
			this.nudFPS.Enabled = false;
			this.btnStart.Enabled = false;
			this.btnPause.Enabled = true;
			this.btnStop.Enabled = true;
			_recordAreaForm.StartRecord();
		}

		internal void PauseRecord()
		{
			_recordAreaForm.PauseRecord();
			this.btnPause.Text = "Продолжить";
		}

		internal void ContinueRecord()
		{
			_recordAreaForm.ContinueRecord();
			this.btnPause.Text = "Пауза";
		}

		internal void OpenHelp()
		{
			MessageBox.Show(this,
				"Перетащите края красной рамки, чтобы изменить область записи, или выберите размер в списке.\r\n" +
				"Перетащите эту панель, чтобы переместить рамку.\r\n\r\n" +
				"PrintScreen - начать запись или продолжить после паузы\r\n" +
				"Pause - пауза\r\n" +
				"Esc - остановить запись и сохранить GIF (без записи - закрыть)\r\n" +
				"F1 - справка",
				AppSettings.AppProduct, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private void btnStart_Click(object sender, EventArgs e)
		{
			StartRecord();
		}

		private void btnPause_Click(object sender, EventArgs e)
		{
			// The choice follows the frame's pause state rather than the button's text.
			if (_recordAreaForm.IsPause)
				ContinueRecord();
			else
				PauseRecord();
		}

		private void btnStop_Click(object sender, EventArgs e)
		{
			_recordAreaForm.StopRecord();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// With no recording running, Cancel closes the frame. In Program that ends
			// Application.Run, and a new frame is shown only if GifRecorderCanBeClosed was set to
			// false.
			if (_recordAreaForm.IsRecording)
				_recordAreaForm.CancelRecord();
			else
				_recordAreaForm.Close();
		}

		private void btnHelp_Click(object sender, EventArgs e)
		{
			OpenHelp();
		}

		private void cmbAreaPresets_SelectionChangeCommitted(object sender, EventArgs e)
		{
			int index = this.cmbAreaPresets.SelectedIndex;
			// SelectedIndex is -1 when no item is chosen.
			if (index < 0)
				return;
			if (index < _areaPresets.Length)
			{
				_recordAreaForm.SetArea(_areaPresets[index]);
			}
			else
			{
				// The whole screen is recorded: the border lies just outside it.
				Rectangle screen = Screen.PrimaryScreen.Bounds;
				// The rectangle is 2 pixels larger on each side. For a 1920 x 1080 screen at 0,0
				// it becomes -2,-2 with a size of 1924 x 1084.
				_recordAreaForm.SetArea(new Rectangle(screen.Left - 2, screen.Top - 2, screen.Width + 4, screen.Height + 4));
			}
		}

		private void Panel_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				_isDragging = true;
				// Screen coordinates are used because the panel itself moves while dragging, so
				// positions relative to the control would shift under the cursor.
				_dragPosition = Cursor.Position;
			}
		}

		private void Panel_MouseMove(object sender, MouseEventArgs e)
		{
			if (!_isDragging || e.Button != MouseButtons.Left)
				return;
			Point position = Cursor.Position;
			// MoveArea moves the frame left and up by positive values; the frame moves the panel.
			_recordAreaForm.MoveArea(_dragPosition.X - position.X, _dragPosition.Y - position.Y);
			// Resetting the anchor makes each move relative to the previous one rather than to
			// where the drag started.
			_dragPosition = position;
		}

		private void Panel_MouseUp(object sender, MouseEventArgs e)
		{
			// The drag ends on the release of any mouse button, not only the left one.
			_isDragging = false;
		}
	}
}
