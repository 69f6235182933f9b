using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("tests")]

namespace animatedgifrecorder
{
	/// <summary>
	/// The recorder's start.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Product id of the recorder at the licence server
		/// </summary>
		private const int PRODUCT_ID = 253;

		private static bool _gifRecorderCanBeClosed = true;

		/// <summary>
		/// Shows the recording frame. The what-to-do dialog's "start new recording" sets
		/// GifRecorderCanBeClosed to false, and a new frame is shown. With a command-line argument
		/// (started by another program) the GIF's path is printed on stdout and no dialog is shown.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			bool isCalledFromEditor = args.Length > 0;
			do
			{
				_gifRecorderCanBeClosed = true;
				Application.Run(isCalledFromEditor ? new RecordArea(true) : new RecordArea());
			}
			while (!_gifRecorderCanBeClosed);

			try
			{
				Directory.Delete(TempFolder, true);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Set to false to start a new recording when the frame closes.
		/// </summary>
		internal static bool GifRecorderCanBeClosed
		{
			get { return _gifRecorderCanBeClosed; }
			set { _gifRecorderCanBeClosed = value; }
		}

		/// <summary>
		/// Folder for the screenshots of a recording
		/// </summary>
		internal static string TempFolder
		{
			get
			{
				string _temp = Path.Combine(Path.GetTempPath(), "animatedgifrecorder");
				if (!Directory.Exists(_temp))
				{
					Directory.CreateDirectory(_temp);
				}
				return _temp;
			}
		}

		/// <summary>
		/// Asks the licence server whether the recorder is licensed (waits for the answer).
		/// </summary>
		internal static bool IsLicensed
		{
			get
			{
				License license = new License();
				bool? isValid = null;
				using (ManualResetEvent completed = new ManualResetEvent(false))
				{
					license.ValidationCompleted += delegate(object sender, EventArgs e)
					{
						isValid = ((License)sender).IsValid;
						completed.Set();
					};
					license.BeginLicenseValidation(PRODUCT_ID);
					completed.WaitOne(30000);
				}
				license.CloseThreads();
				return isValid.HasValue && isValid.Value;
			}
		}
	}
}
