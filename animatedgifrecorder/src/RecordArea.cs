/*
 * A borderless, topmost form that marks the screen area to record with a 2-pixel red frame, lets
 * the user drag its edges to resize it, and drives a GifRecorder over the pixels inside the frame.
 * A global keyboard hook maps PrintScreen, Pause, Escape and F1 to start, resume, pause, stop,
 * close and help, mostly through the companion panel. A fast timer re-applies the frame shape and
 * picks the resize cursor from the pointer position, and mouse moves then reshape or move the
 * window. Encoding end or failure comes back through GifCompleted or GifEncoder_Failed, which may
 * delay closing so the progress form can be disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using MouseKeyboardActivityMonitor.WinApi;
using MouseKeyboardActivityMonitor;
using System.IO;
using System.Threading;

namespace animatedgifrecorder
{
	/// <summary>
	/// Summary description for RecordArea.
	/// </summary>
	public class RecordArea : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timerMouseTracking;
		/// <summary>
		/// Which edge or corner of the frame the pointer is over. The timer sets it and the
		/// mouse-move handler reads it.
		/// </summary>
		private enum WindowResizeType
		{
			NoResize = 0,
			ResizeN  =1,
            ResizeNE =2,
			ResizeE  =3,
            ResizeSE =4,
			ResizeS  =5,
            ResizeSW =6,
			ResizeW  =7,
            ResizeNW =8,
		};
		private WindowResizeType _resizeType;
		/// <summary>
		/// Only read in the shown code. While true, the timer tick returns before arming the
		/// cursor-hold delay.
		/// </summary>
		private bool _startResize;
		/// <summary>
		/// Cursor-hold counter. 0 means hit-test on the next tick; 1 to 4 means skip the hit-test
		/// and count up.
		/// </summary>
		private int _delayCount;
		private bool _isRecording;
		private GifRecorder _recorder;
		private Panel _panel = new Panel();
		private bool _isCalledFromEditor;
		private bool _isPause;
		private ProgressForm _progress;
		/// <summary>
		/// Static flags. StopMove suspends the timer and mouse handling; StopShot is raised while
		/// the window is being reshaped or moved.
		/// </summary>
		internal static bool StopMove=false;
		internal static bool StopShot=false;
		/// <summary>
		/// Denominator for IncrementProgress, paired with _progressCurrent.
		/// </summary>
		private int _progressMax;
		private int _progressCurrent=0;
		/// <summary>
		/// One-shot delay used after encoding ends while a progress form is open. When it fires, it
		/// disposes that form and closes this one.
		/// </summary>
		private System.Windows.Forms.Timer _progressTimer = new System.Windows.Forms.Timer();
		delegate void ProgressDelegate(object sender);
		/// <summary>
		/// Global, system-wide keyboard hook. It is disabled and disposed in UnloadHook when the
		/// form closes.
		/// </summary>
		KeyboardHookListener _keyboardHookManager = new KeyboardHookListener(new GlobalHooker());
	
		/// <summary>
		/// Cleanup name used resources.
		/// </summary>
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
		/// Required method of support of designer - do not modify
		/// the contents of this method by code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
            this.timerMouseTracking = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timerMouseTracking
            // 
            this.timerMouseTracking.Interval = 50;
            this.timerMouseTracking.Tick += new System.EventHandler(this.timerMouseTracking_Tick);
            // 
            // RecordArea
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(528, 304);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MinimumSize = new System.Drawing.Size(10, 10);
            this.Name = "RecordArea";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "RecordArea";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.RecordArea_FormClosed);
            this.Load += new System.EventHandler(this.RecordArea_Load);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RecordArea_MouseMove);
            this.ResumeLayout(false);

		}
		#endregion

		public RecordArea()
		{
			Initialize();
		}

		/// <summary>
		/// Initialize runs first; only then is the editor flag stored, and it is read later by
		/// GifCompleted.
		/// </summary>
		public RecordArea(bool isCalledFromEditor)
		{
			Initialize();
			_isCalledFromEditor = isCalledFromEditor;
		}

		private void Initialize()
		{
			InitializeComponent();
			// The hook is enabled on construction, so the keys below work before the form is even
			// shown.
			_keyboardHookManager.Enabled = true;
			_keyboardHookManager.KeyUp += new KeyEventHandler(this.HookKeyUp);
			
			_progressTimer.Enabled = false;
			_progressTimer.Tick +=new EventHandler(progressTimer_Tick);
			_progressTimer.Interval=700;
		}

		void  progressTimer_Tick(object sender, EventArgs e)
		{
			_progressTimer.Stop();
			_progress.Dispose();
			_progress = null;
			
			this.Close();
		}

		/// <summary>
		/// The checks run in order. A PrintScreen press can match both of the first two checks
		/// because neither returns. Pause and the Escape cases return, so Escape first closes an
		/// open preset list, and only otherwise closes the form (when idle) or stops recording.
		/// </summary>
		private void HookKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode==Keys.Snapshot & !IsRecording)
				_panel.StartRecord();

			if (e.KeyCode==Keys.Snapshot & IsRecording & IsPause)
				_panel.ContinueRecord();
			
			if (e.KeyCode==Keys.Pause & IsRecording)
			{
				_panel.PauseRecord();
				return;
			}

			if (e.KeyCode==Keys.Escape & !IsRecording & _panel.DropDownListOpen)
			{
				_panel.CloseAreaPresetsList();
				return;
			}
			if (e.KeyCode==Keys.Escape & !IsRecording)
			{
				this.Close();
				return;
			}

			if (e.KeyCode==Keys.Escape & IsRecording)
			{
				StopRecord();
				return;
			}

			if (e.KeyCode==Keys.F1)
                _panel.OpenHelp();
                	
		}

		/// <summary>
		/// AppSettings.LastUsedArea is treated as the inner frame. The window is grown by 4 and
		/// shifted by 2 so the 2-pixel border sits outside it. With no saved area, the window
		/// covers two thirds of the primary screen with a one-sixth margin, e.g. 1920x1080 gives
		/// 1280x720 at (320,180).
		/// </summary>
		private void RecordArea_Load(object sender, System.EventArgs e)
		{
			Rectangle rc = AppSettings.LastUsedArea;

			if (rc.IsEmpty)
			{
				this.Width = 2*Screen.PrimaryScreen.Bounds.Width/3;
				this.Height = 2*Screen.PrimaryScreen.Bounds.Height/3;

				this.Location = new Point(Screen.PrimaryScreen.Bounds.Width/6, Screen.PrimaryScreen.Bounds.Height/6);
			}
			else
			{
				this.Width = rc.Width + 4;
				this.Height = rc.Height + 4;
				this.Location = new Point(rc.Left - 2, rc.Top - 2);
			}

			SetRectangle();
			
			// Replaces the designer's 50 ms interval, so edge hit-testing runs about every 10 ms.
			timerMouseTracking.Interval = 10;
			timerMouseTracking.Enabled = true;

			_panel.RecordAreaForm = this;
			_panel.Show(this);
			// The panel sits directly above the frame. It is widened to match the frame only when
			// the frame is wider than the panel's minimum width.
			_panel.Location = new Point(this.Left, this.Top - _panel.Height);

			
			if (this.Width > _panel.MinimumSize.Width)
			{
				_panel.Width = this.Width;
			}

			ShowSize();
		}
		private void RecordArea_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			UnloadHook();
		}

		/// <summary>
		/// Each case first rejects a size under 10 pixels. When idle, the dragged edge follows the
		/// cursor and the opposite edge stays put. While recording, the size is kept and the whole
		/// frame moves so the dragged edge lands on the cursor. Example for ResizeE with Right=600,
		/// Width=500 and cursor X=650: idle gives width 550; recording gives left 150 with width
		/// 500.
		/// </summary>
		private void RecordArea_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (StopMove)
				return;

			if (e.Button == MouseButtons.Left)
			{
			
				Rectangle rcNewBorder = new Rectangle();
				Point ptPos = Cursor.Position;
				switch(_resizeType)
				{
					case WindowResizeType.ResizeN:
						if ( Bounds.Top - ptPos.Y + this.Height < 10)
							return;
						if (_isRecording)
							rcNewBorder = new Rectangle(Bounds.Left, ptPos.Y, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(Bounds.Left, ptPos.Y, this.Width, Bounds.Top - ptPos.Y + this.Height);
						break;
                    case WindowResizeType.ResizeE:
						if (ptPos.X - this.Bounds.Right + this.Width < 10)
							return;
						if (_isRecording)
							rcNewBorder = new Rectangle(ptPos.X - this.Width, this.Bounds.Top, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(Bounds.Left, this.Bounds.Top, ptPos.X - this.Bounds.Right + this.Width, this.Height);
						break;
					case WindowResizeType.ResizeS:
						if (ptPos.Y - Bounds.Bottom +this.Height < 10)
							return;
						if(_isRecording)
							rcNewBorder = new Rectangle(Bounds.Left, ptPos.Y-this.Height, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(Bounds.Left, this.Bounds.Top, this.Width, ptPos.Y - this.Bounds.Bottom +this.Height);
						break;
					case WindowResizeType.ResizeW:
						if (Bounds.Left - ptPos.X + this.Width < 10)
							return;
						if(_isRecording)
							rcNewBorder = new Rectangle(ptPos.X, this.Bounds.Top, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(ptPos.X, this.Bounds.Top, this.Bounds.Left - ptPos.X + this.Width, this.Height);
						break;
					case WindowResizeType.ResizeNE:
						if(ptPos.X - this.Bounds.Right + this.Width < 10 | this.Bounds.Top - ptPos.Y + this.Height < 10)
							return;
						if(_isRecording)
							rcNewBorder = new Rectangle(ptPos.X - this.Width, ptPos.Y, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(Bounds.Left, ptPos.Y, ptPos.X - this.Bounds.Right + this.Width, this.Bounds.Top - ptPos.Y + this.Height);
						break;
					case WindowResizeType.ResizeNW:
						if(Bounds.Left - ptPos.X + this.Width < 10 | this.Bounds.Top - ptPos.Y + this.Height < 10)
							return;
						if(_isRecording)
							rcNewBorder = new Rectangle(ptPos.X, ptPos.Y, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(ptPos.X, ptPos.Y, this.Bounds.Left - ptPos.X + this.Width, this.Bounds.Top - ptPos.Y + this.Height);
						break;
					case WindowResizeType.ResizeSE:
						if(ptPos.X - this.Bounds.Right + this.Width < 10 | ptPos.Y - this.Bounds.Bottom + this.Height < 10)
							return;
						if(_isRecording)
							rcNewBorder = new Rectangle(ptPos.X - this.Width, ptPos.Y - this.Height, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(Bounds.Left, this.Bounds.Top, ptPos.X - this.Bounds.Right + this.Width,ptPos.Y - this.Bounds.Bottom + this.Height);
						break;
					case WindowResizeType.ResizeSW:
						if(Bounds.Left - ptPos.X + this.Width < 10 | ptPos.Y - this.Bounds.Bottom + this.Height < 10)
							return;
						if(_isRecording)
							rcNewBorder = new Rectangle(ptPos.X, ptPos.Y - this.Height, this.Width, this.Height);
						else
							rcNewBorder = new Rectangle(ptPos.X, this.Bounds.Top, this.Bounds.Left - ptPos.X + this.Width, ptPos.Y - this.Bounds.Bottom + this.Height);
						break;

				}
				// With NoResize, rcNewBorder stays empty and nothing is drawn.
				if (!rcNewBorder.IsEmpty)
					DrawRectangle(rcNewBorder);

				// The recorder's capture rectangle follows the moved frame.
				if (_isRecording & _recorder!=null)
					_recorder.Frame = RecordingFrame();
			}
		}

		/// <summary>
		/// The frame shape is re-applied on every tick, even during the hold delay. After a hit on
		/// an edge or corner, _delayCount goes to 1, and the next four ticks only count up to 5,
		/// holding the chosen cursor. Corners match within ±3 pixels and edges within ±2 pixels,
		/// and corners are tested first.
		/// </summary>
		private void timerMouseTracking_Tick(object sender, System.EventArgs e)
		{	
			if (StopMove)
				return;

			SetRectangle();

			if(_delayCount < 5 & _delayCount > 0)
			{
				_delayCount++;
				return;
			}
			_delayCount = 0;
			
			Point ptPos = Cursor.Position;
			
			if (ptPos.X >= Bounds.Left - 3 & ptPos.X <= Bounds.Left + 3 &
				ptPos.Y >= Bounds.Top - 3 & ptPos.Y <= Bounds.Top + 3)
			{
				this.Cursor = Cursors.SizeNWSE;
				this._resizeType = WindowResizeType.ResizeNW;
			}
			else if(ptPos.X >= Bounds.Right - 3 & ptPos.X <= Bounds.Right + 3 &
				ptPos.Y >= Bounds.Top - 3 & ptPos.Y <= Bounds.Top + 3)
			{
				this.Cursor = Cursors.SizeNESW;
				this._resizeType = WindowResizeType.ResizeNE;
			}				
			else if(ptPos.X >= Bounds.Left - 3 & ptPos.X <= Bounds.Left + 3 &
			ptPos.Y >= Bounds.Bottom - 3 & ptPos.Y <= Bounds.Bottom + 3)
			{
				Cursor = Cursors.SizeNESW;
				this._resizeType = WindowResizeType.ResizeSW;
			}
			else if(ptPos.X >= Bounds.Right - 3 & ptPos.X <= Bounds.Right + 3 &
			ptPos.Y >= Bounds.Bottom - 3 & ptPos.Y <= Bounds.Bottom + 3 )
			{
				Cursor = Cursors.SizeNWSE;
				this._resizeType = WindowResizeType.ResizeSE;
			}
			else if(ptPos.X >= Bounds.Left - 2 & ptPos.X <= Bounds.Left + 2 &
			ptPos.Y > Bounds.Top + 2 & ptPos.Y < Bounds.Bottom - 2)
			{
				Cursor = Cursors.SizeWE;
				this._resizeType = WindowResizeType.ResizeW;
			}
			else if(ptPos.X >= Bounds.Left + 2 & ptPos.X <= Bounds.Right - 2 &
			ptPos.Y >= Bounds.Top - 2 & ptPos.Y <= Bounds.Top + 2)
			{
				Cursor = Cursors.SizeNS;
				this._resizeType = WindowResizeType.ResizeN;
			}
			else if(ptPos.X >= Bounds.Right - 2 & ptPos.X <= Bounds.Right + 2 &
			ptPos.Y > Bounds.Top + 2& ptPos.Y < Bounds.Bottom - 2)
			{
				Cursor = Cursors.SizeWE;
				this._resizeType = WindowResizeType.ResizeE;
			}
			else if(ptPos.X >= Bounds.Left + 2 & ptPos.X <= Bounds.Right - 2 &
			ptPos.Y >= Bounds.Bottom - 2 & ptPos.Y <= Bounds.Bottom + 2 )
			{
				Cursor = Cursors.SizeNS;
				this._resizeType = WindowResizeType.ResizeS;
			}
			else
			{
				Cursor = Cursors.Default;
				this._resizeType = WindowResizeType.NoResize;
			}

			if (this._startResize) return;

			if (this.Cursor != Cursors.Default & !this._startResize)
			{
				_delayCount = 1;
			}			
		}

		/// <summary>
		/// The recorder is released before closing. With a progress form open, closing waits for
		/// the 700 ms timer, which also disposes that form.
		/// </summary>
		private void GifEncoder_Failed(object sender, ThreadExceptionEventArgs e)
		{
			MessageBox.Show("The error occured while encoding animated gif:\r\n" + e.Exception.Message + "\r\nв " + e.Exception.Source, AppSettings.AppProduct,MessageBoxButtons.OK, MessageBoxIcon.Error);
			this._recorder.Release();
			if (_progress != null)
			{
				_progressTimer.Start();
				return;
			}				
			Close();
			
		}

		internal void GifCreatingCancelled()
		{
			this.Close();
		}
		
		/// <summary>
		/// The file name goes to standard output only if the file exists. The follow-up dialog is
		/// skipped when opened from the editor. StartNewRecording only clears
		/// Program.GifRecorderCanBeClosed, and this form still closes afterwards.
		/// </summary>
		internal void GifCompleted(string fileName)
		{
			if (File.Exists(fileName))
				Console.Write(fileName);

			this._recorder.Release();
			if (!_isCalledFromEditor)
			{
			using (WhatToDoDialog form = new WhatToDoDialog()) 
			{
				if (form.ShowDialog() == DialogResult.OK)
				{
					switch(form.DialogAction)
					{
						case WhatToDoDialog.WhatToDoDialogResult.OpenInEditor:
							WhatToDoDialog.OpenInEditor(fileName);
							break;
						case WhatToDoDialog.WhatToDoDialogResult.OpenInBrowser:
							WhatToDoDialog.OpenInBrowser(fileName);
							break;
						case WhatToDoDialog.WhatToDoDialogResult.OpenFolder:
							WhatToDoDialog.OpenFolder(fileName);
							break;
						case WhatToDoDialog.WhatToDoDialogResult.StartNewRecording:
							Program.GifRecorderCanBeClosed = false;
							break;
					}
				}
			}
			}
			// Same delayed-close path as in GifEncoder_Failed.
			if (_progress != null)
			{
				_progressTimer.Start();
				return;
			}				
			Close();
		}

		internal bool IsRecording
		{
			get
			{
				return _isRecording;
			}
			set
			{
				_isRecording = value;
			}
		}

		internal bool IsPause
		{
			get{return _isPause;}
			set{_isPause = value;}
		}

		/// <summary>
		/// The recorder captures the current inner frame and takes quality and FPS from the panel.
		/// These settings are copied before StartRecording is called.
		/// </summary>
		internal void StartRecord()
		{
			_isRecording = true;
			_recorder = new GifRecorder(this, RecordingFrame());
			_recorder.RecorderQuality = this._panel.RecordQuality;
			_recorder.FPS = this._panel.FPS;
			
			this._recorder.StartRecording();
		}

		/// <summary>
		/// The panel is closed and this window hidden before the recorder is stopped. CancelRecord
		/// follows the same order.
		/// </summary>
		internal void StopRecord()
		{
			_panel.Close();
			this.Visible = false;
			_recorder.StopRecording();
		}

		internal void CancelRecord()
		{
			_panel.Close();
			this.Visible = false;
			_recorder.CancelRecording();
		}
		
		internal void PauseRecord()
		{
			this._isPause = true;
			this._recorder.PauseRecording();
		}

		internal void ContinueRecord()
		{
			this._isPause = false;
			this._recorder.ContinueRecording();
		}

		/// <summary>
		/// A 2-pixel ring is made by XOR-ing the full window rectangle with one inset by 2. Only
		/// the red border is drawn and the inside is left out of the window. Under Mono the region
		/// scans are also passed to a native call, and only rcData is disposed here because
		/// rcRegion is now owned by the form.
		/// </summary>
		private void SetRectangle()
		{					
			StopShot = true;
			NativeMethods.SetTopmost(this.Handle);
			
			this.BackColor = Color.Red;
			
			//Создание региона с указанной формой окна
			Region rcRegion = new Region(new Rectangle(0, 0, this.Width, this.Height));
			Region rcData = new Region(new Rectangle(2, 2, this.Width - 4, this.Height - 4));
			rcRegion.Xor(rcData);
			
			this.Region = rcRegion;
			if (Type.GetType("Mono.Runtime") != null)
				NativeMethods.SetWindowShape(this.Handle, rcRegion.GetRegionScans(new System.Drawing.Drawing2D.Matrix()));
			// Release
			rcData.Dispose();
			StopShot = false;
		}

		/// <summary>
		/// Applies new bounds, then keeps the panel above the frame and its size display current.
		/// </summary>
		private void DrawRectangle(Rectangle rcNewBorder)
		{			
			StopShot = true;
			SetDesktopBounds(rcNewBorder.Left, rcNewBorder.Top, rcNewBorder.Width, rcNewBorder.Height);
			
			_panel.Location = new Point(this.Left, this.Top - _panel.Height);
			
			if (this.Width > _panel.MinimumSize.Width)
			{
				_panel.Width = this.Width;
			}
			ShowSize();
			StopShot = false;
		}

		/// <summary>
		/// The window bounds less the 2-pixel border on each side, e.g. a 504x304 window at
		/// (100,50) gives (102,52,500,300).
		/// </summary>
		internal Rectangle RecordingFrame()
		{
			return new Rectangle(this.Bounds.Left + 2, this.Bounds.Top + 2 , this.Bounds.Width - 4, this.Bounds.Height - 4);
		}

		/// <summary>
		/// Creates a "Help Generator" folder under the user's personal folder if it is missing, and
		/// returns its path.
		/// </summary>
		private string HelpGeneratorFolder()
		{
			string combinedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Help Generator");

			if (!Directory.Exists(combinedPath))
				Directory.CreateDirectory(combinedPath);

			return combinedPath;
		}

		private void UnloadHook()
		{
			// Any exception from disabling or disposing the hook is swallowed, so closing cannot
			// fail here.
			try
			{
				_keyboardHookManager.Enabled = false;
				_keyboardHookManager.Dispose();
			}
			catch
			{
			}
		}

		private void ShowSize()
		{
			Rectangle rc = RecordingFrame();
			_panel.RecordAreaSize = new Size(rc.Width, rc.Height);
		}
		/// <summary>
		/// When called off _progress's thread, the call is marshalled onto that thread and from
		/// there re-invoked on this form's thread. The bar is set to ten times the percentage, and
		/// only while that stays within 100. Example: _progressMax 50 and third call gives 6%, so
		/// value 60.
		/// </summary>
		public void IncrementProgress(Object sender)
        {
			if (_progress.InvokeRequired)
			{
				_progress.Invoke((MethodInvoker)delegate
				{
					ProgressDelegate pd = new ProgressDelegate(IncrementProgress);
					this.Invoke(pd,new object[] { sender });
                });
				return;
			}

			_progressCurrent ++;
			int progressPercent = _progressCurrent*100/_progressMax;
			if (progressPercent*10 <= 100)
				_progress.ProgressValue(progressPercent*10);
        }

		/// <summary>
		/// Keeps the top-left and sizes the window 4 larger, so the recording frame equals the
		/// given size.
		/// </summary>
		public void SetArea(Size size)
		{
			Rectangle rcNewBorder = new Rectangle(this.Bounds.Left, this.Bounds.Top, size.Width+4, size.Height+4);
			if (!rcNewBorder.IsEmpty)
				DrawRectangle(rcNewBorder);
		}
		/// <summary>
		/// The rectangle is used as the window bounds, border included.
		/// </summary>
		public void SetArea(Rectangle rc)
		{
			if (!rc.IsEmpty)
				DrawRectangle(rc);
		}
		/// <summary>
		/// The offsets are subtracted, so a positive x moves the frame left and a positive y moves
		/// it up.
		/// </summary>
		public void MoveArea(int x, int y)
		{
			Rectangle rcNewBorder = new Rectangle(this.Bounds.Left - x, this.Bounds.Top - y, this.Bounds.Width, this.Bounds.Height);
			if (!rcNewBorder.IsEmpty)
				DrawRectangle(rcNewBorder);

			if (_isRecording & _recorder!=null)
				_recorder.Frame = RecordingFrame();
		}

	}
}
