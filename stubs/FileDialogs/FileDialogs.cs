// Stand-in for the FileDialogs library (custom file dialog wrappers the product uses).
// Both classes hand on to the WinForms file dialogs.
using System;
using System.Windows.Forms;

namespace FileDialogs
{
    public class OpenFileDialog : IDisposable
    {
        private readonly System.Windows.Forms.OpenFileDialog _dialog = new System.Windows.Forms.OpenFileDialog();

        public string Filter { get { return _dialog.Filter; } set { _dialog.Filter = value; } }
        public string DefaultExt { get { return _dialog.DefaultExt; } set { _dialog.DefaultExt = value; } }
        public bool Multiselect { get { return _dialog.Multiselect; } set { _dialog.Multiselect = value; } }
        public bool RestoreDirectory { get { return _dialog.RestoreDirectory; } set { _dialog.RestoreDirectory = value; } }
        public string InitialDirectory { get { return _dialog.InitialDirectory; } set { _dialog.InitialDirectory = value; } }
        public string FileName { get { return _dialog.FileName; } set { _dialog.FileName = value; } }
        public string[] FileNames { get { return _dialog.FileNames; } }

        public DialogResult ShowDialog()
        {
            return _dialog.ShowDialog();
        }

        public void Dispose()
        {
            _dialog.Dispose();
        }
    }

    public class SaveFileDialog : IDisposable
    {
        private readonly System.Windows.Forms.SaveFileDialog _dialog = new System.Windows.Forms.SaveFileDialog();

        public string Filter { get { return _dialog.Filter; } set { _dialog.Filter = value; } }
        public string DefaultExt { get { return _dialog.DefaultExt; } set { _dialog.DefaultExt = value; } }
        public bool AddExtension { get { return _dialog.AddExtension; } set { _dialog.AddExtension = value; } }
        public bool RestoreDirectory { get { return _dialog.RestoreDirectory; } set { _dialog.RestoreDirectory = value; } }
        public string InitialDirectory { get { return _dialog.InitialDirectory; } set { _dialog.InitialDirectory = value; } }
        public string FileName { get { return _dialog.FileName; } set { _dialog.FileName = value; } }

        public DialogResult ShowDialog()
        {
            return _dialog.ShowDialog();
        }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            return _dialog.ShowDialog(owner);
        }

        public void Dispose()
        {
            _dialog.Dispose();
        }
    }
}
