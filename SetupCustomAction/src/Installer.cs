/*
 * Runs as a setup custom action: after the base install it makes sure a product folder exists
 * under common application data and, if that folder holds no *.date file yet, creates an empty one
 * whose name comes from DateToFieName. Each step is appended to a trace log in the install target
 * directory through WriteLogText. On uninstall that trace log is deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Windows.Forms;

namespace SetupCustomAction
{
    [RunInstaller(true)]
    public partial class Installer : System.Configuration.Install.Installer
    {
        private const string ProductName = "Gif Recorder";
        /// <summary>
        /// The log path is formed by plain concatenation with TargetDir, so it only lands inside
        /// that folder when TargetDir ends in a separator.
        /// </summary>
        private string _logFile = "agrsetuptrace.txt";
        /// <summary>
        /// Once set, WriteLogText returns at once, so the error box appears at most once per
        /// instance.
        /// </summary>
        private bool _setupLogFailed = false;
        public Installer()
        {
            InitializeComponent();
        }
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand)]
        public override void Install(System.Collections.IDictionary savedState)
        {
            WriteLogText("Setup started");
            // If the base install throws, no logging or app-data work below runs.
            base.Install(savedState);
            WriteLogText("End base.Install");
            try
            {   //settings file are created in common app data
                var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
                if (!Directory.Exists(appDataFolder))
                {
                    WriteLogText("CreateDirectory " + appDataFolder);
                    Directory.CreateDirectory(appDataFolder);
                }

                // Only creates a marker when none exists, so a reinstall keeps the first file.
                if (Directory.GetFiles(appDataFolder, "*.date").Length == 0)
                { //Files to identify install date
                    var file = DateToFieName();
                    var setupActiveFile = Path.Combine(appDataFolder, file);
                    try
                    {
                        WriteLogText("Create file " + setupActiveFile);
                        // Failures here are swallowed, and "Setup successfully finished" is still
                        // logged.
                        File.Create(setupActiveFile).Dispose(); //Just create file
                    }
                    catch { }

                    //Filename is representing the write time
                }
                WriteLogText("Setup successfully finished");
            }
            catch (Exception e)
            {
                // Install does not rethrow, so folder errors never fail the setup.
                WriteLogText("Create file " + e.Message);
            }
        }
        // Called during uninstall.
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            try
            {
                // Only the trace log is removed; the folder and the .date file in common app data
                // stay.
                string logFile = Context.Parameters["TargetDir"].Trim() + _logFile;
                if (File.Exists(logFile)) { File.Delete(logFile); }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        /// <summary>
        /// Interleaves six random digits with the first five digits of the rounded OLE Automation
        /// day number. For example, day 12345 and random 678901 give "15019482736.date". The day
        /// string must have at least five digits or Substring throws.
        /// </summary>
        private static string DateToFieName()
        {
            var ret = "";
            var now = DateTime.Now;
            var numbers = now.ToOADate();
            int intDateNumber = Convert.ToInt32(numbers);
            var strDateNumbers = intDateNumber.ToString();  //date to numbers

            var random = new System.Random();
            var randNum = random.Next(0, 1000000);
            var strNums = randNum.ToString("D6"); //random to numbers

            ret = strNums.Substring(5, 1) +
                strDateNumbers.Substring(4, 1) +

                strNums.Substring(4, 1) +
                strDateNumbers.Substring(0, 1) +

                strNums.Substring(3, 1) +
                strDateNumbers.Substring(3, 1) +

                strNums.Substring(2, 1) +
                strDateNumbers.Substring(1, 1) +

                strNums.Substring(1, 1) +
                strDateNumbers.Substring(2, 1) +

                strNums.Substring(0, 1) + ".date";
            return ret;
        }

        private void WriteLogText(string text, bool addTime = true)
        {
            if (_setupLogFailed) return;
            var logFile = Context.Parameters["TargetDir"].Trim() + _logFile;
            try
            {
                // Each call opens, appends one line and closes the file, so lines from earlier
                // calls survive.
                if (addTime) text = DateTime.Now.ToString("MM/dd HH:mm:ss") + "    " + text;
                using (var fileStrm = new StreamWriter(logFile, true))
                {
                    fileStrm.WriteLine(text);
                }
            }
            catch (Exception e)
            {
                _setupLogFailed = true;
                MessageBox.Show("Setup failed to create log file" + Environment.NewLine + e.ToString());
            }
        }

    }
}
