using System;
using System.Threading;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("tests")]

namespace animatedgifeditor
{
    /// <summary>
    /// Запуск редактора
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Код редактора на сервере лицензий
        /// </summary>
        private const int PRODUCT_ID = 254;

        private static bool _isLicensed = false;

        /// <summary>
        /// Открывает GIF, указанный в командной строке, иначе новый пустой GIF
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            TestLicense();

            Application.Run(new Editor(args.Length > 0 ? args[0] : null));
        }

        /// <summary>
        /// Результат последней проверки лицензии редактора
        /// </summary>
        internal static bool IsLicensed
        {
            get { return _isLicensed; }
        }

        /// <summary>
        /// Проверяет лицензию редактора на сервере лицензий (ждет ответа)
        /// </summary>
        public static void TestLicense()
        {
            animatedgifrecorder.License license = new animatedgifrecorder.License();
            bool? isValid = null;
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                license.ValidationCompleted += delegate(object sender, EventArgs e)
                {
                    isValid = ((animatedgifrecorder.License)sender).IsValid;
                    completed.Set();
                };
                license.BeginLicenseValidation(PRODUCT_ID);
                completed.WaitOne(30000);
            }
            license.CloseThreads();
            _isLicensed = isValid.HasValue && isValid.Value;
        }
    }
}
