/*
 * Holds the editor window's state and its core machinery. Each entry of _frames is an editable
 * frame whose image file may be a sub-image placed at Position. _images holds, at the same index,
 * a temporary PNG of the full picture as seen during playback. These visual images are built by
 * compositing the decoded GIF frames, and after an external edit caught by a file watcher they are
 * rebuilt from the frame images following each disposal method. Encoding runs on a background
 * thread and reports back through BeginInvoke to GifSaved, GifStreamCompleted or
 * GifEncoder_Failed. Opening and closing ask to save unsaved changes first, and HTML export fills
 * a page template.
 */
namespace animatedgifeditor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    public partial class Editor : Form
    {
        #region Поля

        private string _repetitionsSaved;
        /// <summary>
        /// Indices of the selected items; the code treats the last entry as the current frame.
        /// </summary>
        private List<int> _itemsSelectedIndex = new List<int>();
        /// <summary>
        /// Frames in GIF order. _frames[i] pairs with _images[i], the visual image that
        /// GetVisualImageWithoutSubtitle(i) reads.
        /// </summary>
        private List<Frame> _frames = new List<Frame>();
        // The visual images are static: GetVisualImageWithoutSubtitle is called through the type name.
        private static List<ImageInfo> _images = new List<ImageInfo>();
        /// <summary>
        /// While this is set, the delay and disposal-method handlers do nothing.
        /// </summary>
        private bool _frameChanging = false;
        /// <summary>
        /// Unsaved changes. With at least one frame, opening another file or closing the window
        /// asks to save first.
        /// </summary>
        private bool _dirty = false;
        private bool _saveVisualImagesOnDemand = false;
        private bool _displayDifference = false;
        private bool _isDisposalMethodManaged = true;
        /// <summary>
        /// These two flags tell GifSaved what to do after a save started from the open button or
        /// from closing: show the open dialog, or close the window.
        /// </summary>
        private bool _isFileOpenOperation = false;
        private bool _isCloseOperation = false;
        private string _filename;
        private string _gifImageFileClone;
        private string _lastCopyOfFile;
        /// <summary>
        /// _filename keeps this placeholder until the GIF is saved. Comparing against it detects an
        /// unsaved GIF, which has no folder and no style file.
        /// </summary>
        private readonly string _newAnimatedGifName = "Новый.gif";
        private Image _animatedImage;
        private Image _animatedImageClone;
        private FileSystemWatcher _imageFileWatcher;
        private FileSystemWatcher _styleFileWatcher;
        /// <summary>
        /// Set by DecodeGifBitmap on the background thread and read by DecodeProcedure.
        /// </summary>
        private gifengine.GifDecoder _decoder;
        private decimal _duration;
        /// <summary>
        /// Receives the GIF when EncodeGif is called without a file name.
        /// </summary>
        private Stream _outputStream;
        private readonly HelpEditor.MRUManager _mruManager = new HelpEditor.MRUManager();
        private readonly string _startFile;

        /// <summary>
        /// Высота полосы субтитра, рисуемой средствами GDI+
        /// </summary>
        private const int SubtitleHeight = 20;

        #endregion

        public Editor()
            : this(null)
        {
        }

        /// <param name="gifFile">GIF, открываемый при запуске; null - новый пустой GIF</param>
        public Editor(string gifFile)
        {
            // _filename starts as the placeholder, so an editor without a start file behaves as a
            // new GIF. The start file itself is opened in Editor_Load, not here.
            InitializeComponent();
            _startFile = gifFile;
            _filename = _newAnimatedGifName;
            PrepareDisposalMethodCombo();
            PrepareGifRepetitionsCombo();
        }

        #region Обработчики событий

        private void Editor_Load(object sender, EventArgs e)
        {
            // The custom templates folder is read each time the HTML menu opens.
            if (!Directory.Exists(AppSettings.AppDataTemplatesFolder))
                Directory.CreateDirectory(AppSettings.AppDataTemplatesFolder);

            tsmiGlobalColorTable.Checked = AppSettings.GlobalColorTable;

            // The recent-files list is kept in recent.txt in the application data folder and is
            // loaded before any GIF opens.
            _mruManager.Initialize(this, new FileInfo(Path.Combine(AppSettings.AppDataFolder, "recent.txt")));
            RefreshRecentFiles();

            // With no start file or a missing start file, an empty GIF is shown with fresh
            // watchers; an existing start file is loaded.
            if (string.IsNullOrEmpty(_startFile))
            {
                NewEmpty();
                CreateFileWatchers();
            }
            else if (File.Exists(_startFile))
            {
                // GetFullPath turns a relative command-line path into an absolute one before
                // loading.
                LoadGif(Path.GetFullPath(_startFile));
            }
            else
            {
                MessageBox.Show("Файл " + _startFile + " не существует!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                NewEmpty();
                CreateFileWatchers();
            }
        }

        private void Editor_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_dirty && (_frames.Count > 0))
            {
                _isCloseOperation = true;
                // No lets the window close without saving. Cancel keeps it open and resets
                // _isCloseOperation to false.
                DialogResult result = SaveChangesDialog();
                if (result == DialogResult.No)
                    return;

                // OK: the GIF is being written, and GifSaved closes the window afterwards.
                e.Cancel = true;
                _isCloseOperation = (result == DialogResult.OK);
            }
        }

        private void Editor_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The watchers are released first; after that, ClearTempFolder removes the temporary
            // files.
            if (_imageFileWatcher != null)
            {
                _imageFileWatcher.Dispose();
                _imageFileWatcher = null;
            }
            if (_styleFileWatcher != null)
            {
                _styleFileWatcher.Dispose();
                _styleFileWatcher = null;
            }
            ClearTempFolder();
        }

        private void tsbtnNew_Click(object sender, EventArgs e)
        {
            NewEmpty();
            CreateFileWatchers();
        }

        private void tssbOpen_ButtonClick(object sender, EventArgs e)
        {
            if (_dirty && (_frames.Count > 0))
            {
                _isFileOpenOperation = true;
                // No opens a file at once without saving. Cancel clears the flag and nothing
                // happens.
                DialogResult result = SaveChangesDialog();
                if (result == DialogResult.No)
                    OpenFile();
                else if (result != DialogResult.OK)
                    _isFileOpenOperation = false;
                // OK: GifSaved shows the open dialog once the GIF is written.
            }
            else
            {
                OpenFile();
            }
        }

        private void tssbOpen_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            string fileName = e.ClickedItem.Tag as string;
            // The menu is rebuilt on opening, so that runs after the click has been handled.
            if (!string.IsNullOrEmpty(fileName))
                BeginInvoke(new MethodInvoker(() => OpenRecentFile(fileName)));
        }

        private void tsbtnSave_Click(object sender, EventArgs e)
        {
            // The read-only warning appears only when saving returned Cancel for a real, existing,
            // read-only file. For a new GIF or a missing file, Cancel stays silent.
            if (SaveFile() == DialogResult.Cancel && _filename != _newAnimatedGifName && File.Exists(_filename) && !TestReadOnly(_filename))
            {
                MessageBox.Show("Файл " + _filename + " только для чтения.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void tsbtnSaveAs_Click(object sender, EventArgs e)
        {
            using (FileDialogs.SaveFileDialog saveFileDialog = new FileDialogs.SaveFileDialog())
            {
                // Only the name goes into FileName; the folder is given separately through
                // InitialDirectory.
                saveFileDialog.FileName = Path.GetFileName(_filename);
                saveFileDialog.Filter = "GIF Files (*.gif)|*.gif";
                saveFileDialog.RestoreDirectory = true;
                if (_filename == _newAnimatedGifName)
                    saveFileDialog.InitialDirectory = AnimatedGifsFolder();
                else
                    saveFileDialog.InitialDirectory = Path.GetDirectoryName(_filename);

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    SaveFileAs(saveFileDialog.FileName);
            }
        }

        private void tsnudDelay_ValueChanged(object sender, EventArgs e)
        {
            // Ignored while _frameChanging is set or no frame is selected; otherwise SetDirty
            // receives the control as sender.
            if (_frameChanging || lstImages.SelectedItems.Count == 0)
                return;

            SetDirty(sender);
        }

        private void tscboDisposalMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A SelectedIndex of -1, meaning no value, is ignored as well.
            if (_frameChanging || lstImages.SelectedItems.Count == 0 || tscboDisposalMethod.ComboBox.SelectedIndex == -1)
                return;

            SetDirty(sender);
        }

        private void tsbtnShowAnimation_Click(object sender, EventArgs e)
        {
            try
            {
                // A null file name makes EncodeGif write to _outputStream. Errors raised while the
                // frames are prepared on this thread land here; errors in the encoding thread go
                // to GifEncoder_Failed.
                EncodeGif(null, _frames);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при кодировании gif:\r\n" + ex.Message, AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void tsmiDisplayImage_Click(object sender, EventArgs e)
        {
            // The mode is toggled only when it differs, so choosing the mode already shown does
            // nothing.
            if (_displayDifference)
                ChangeFrameShowMode();
        }

        private void tsmiDifference_Click(object sender, EventArgs e)
        {
            if (!_displayDifference)
                ChangeFrameShowMode();
        }

        private void tsddbOptions_DropDownOpening(object sender, EventArgs e)
        {
            // The value shown when the menu opens is the accepted one; a refused value rolls back to it.
            tscboGifRepetitions.Tag = tscboGifRepetitions.Text;
        }

        private void tsmiGlobalColorTable_Click(object sender, EventArgs e)
        {
            // The setting is read again each time EncodeGif or ExportSelectedFramesToGif runs.
            AppSettings.GlobalColorTable = tsmiGlobalColorTable.Checked;
        }

        private void progressTimer_Tick(object sender, EventArgs e)
        {
            // The timer is one-shot and stops itself. After decoding it hides the progress bar,
            // re-enables the controls and restores the title.
            progressTimer.Stop();
            tspbProgress.Visible = false;
            tspbProgress.Value = 0;
            tsslInfo.Text = string.Empty;
            SetControlsEnable();
            UpdateTitle();
        }

        /// <summary>
        /// Файл стиля субтитров изменен: выделенный кадр показывается с субтитром в новом стиле
        /// </summary>
        private void StyleFile_Changed(object sender, FileSystemEventArgs e)
        {
            DisplaySelectedFrame();
        }

        #endregion

        /// <summary>
        /// Файл стиля субтитров текущего GIF (рядом с GIF, с расширением .css); создается из шаблона, если его нет
        /// </summary>
        private string SubtitlesStyleFile
        {
            get
            {
                // The getter has a side effect: if the file is missing, it writes it from CssText
                // as UTF-8 without a byte order mark. For an opened GIF, _styleFileWatcher sees
                // this creation.
                string styleFile = Path.ChangeExtension(_filename, ".css");
                if (!File.Exists(styleFile))
                    File.WriteAllText(styleFile, CssText(), new UTF8Encoding(false));
                return styleFile;
            }
        }

        /// <summary>
        /// Текст стиля из шаблона subtitles.css (папка шаблонов пользователя или программы), иначе встроенный;
        /// метки [=gifwidth] и [=gifhight] заменяются размером GIF
        /// </summary>
        private string CssText()
        {
            string css = AppSettings.CssTemplate;
            // An empty CssTemplate setting falls back to the embedded template text.
            string text = string.IsNullOrEmpty(css) ? Properties.Resources.cssTemplate : File.ReadAllText(css);
            Size size = Size.Empty;
            // With no images the size stays 0 by 0. A 320 by 240 GIF turns "[=gifwidth]" into
            // "320".
            if (_images.Count > 0)
            {
                using (Bitmap image = GetVisualImageWithoutSubtitle(0))
                    size = image.Size;
            }
            return text.Replace("[=gifwidth]", size.Width.ToString()).Replace("[=gifhight]", size.Height.ToString());
        }

        /// <summary>
        /// Открывает файл из списка последних файлов
        /// </summary>
        private void OpenRecentFile(string fileName)
        {
            // A missing file is dropped from the recent list and the menu is rebuilt.
            if (!File.Exists(fileName))
            {
                MessageBox.Show("Файл " + fileName + " не существует!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                _mruManager.Remove(fileName);
                RefreshRecentFiles();
                return;
            }

            // Only Cancel stops the open; after No or OK, LoadGif runs.
            if (_dirty && (_frames.Count > 0) && (SaveChangesDialog() == DialogResult.Cancel))
                return;

            LoadGif(fileName);
        }

        /// <summary>
        /// Сохраняет GIF под указанным именем (Сохранить как)
        /// </summary>
        private bool SaveFileAs(string fileName)
        {
            // A read-only target returns false before anything is backed up. A writable one is
            // backed up first, and the copy's path is kept in _lastCopyOfFile.
            if (File.Exists(fileName))
            {
                if (!TestReadOnly(fileName))
                {
                    MessageBox.Show("Файл " + fileName + " только для чтения.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
                _lastCopyOfFile = BackupFile(fileName);
            }

            string lastSaveFolder = Path.GetDirectoryName(fileName);
            // The folder is remembered only when it differs from the stored one.
            if (lastSaveFolder != AppSettings.AnimatedGifLastUsedFolder)
                AppSettings.AnimatedGifLastUsedFolder = lastSaveFolder;

            // On failure the file is not added to the recent list.
            if (!SaveFile(fileName))
            {
                MessageBox.Show("Не удалось сохранить файл " + fileName + ".", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            AddFileToRecent(fileName);
            return true;
        }

        /// <summary>
        /// Переносит значение измененного элемента управления (задержка, способ обработки) в выделенные кадры
        /// </summary>
        private void UpdateControls(object sender)
        {
            if (sender == tsnudDelay)
            {
                // Delays are kept in hundredths of a second; a frame with delay 0 would not be shown.
                int delay = (int)Math.Round(tsnudDelay.Value * 100);
                // For example, 0.123 seconds rounds to 12 hundredths. Values that round to 0
                // change nothing.
                if (delay > 0)
                {
                    foreach (ListViewItem item in lstImages.SelectedItems)
                    {
                        _frames[item.Index].Delay = delay;
                        decimal seconds = delay / 100m;
                        // One decimal is shown when it is exact: 150 shows as 1.5 in "n1" format,
                        // while 125 is not equal to 1.3, so 1.25 is shown in full.
                        item.SubItems[2].Text = (seconds == decimal.Round(seconds, 1)) ? seconds.ToString("n1") : seconds.ToString();
                    }
                    CalculateCumulativeTime();
                }
            }
            else if (sender == tscboDisposalMethod && tscboDisposalMethod.ComboBox.SelectedValue != null)
            {
                gifengine.DisposalMethod disposalMethod = (gifengine.DisposalMethod)tscboDisposalMethod.ComboBox.SelectedValue;
                foreach (ListViewItem item in lstImages.SelectedItems)
                {
                    _frames[item.Index].DisposalMethod = disposalMethod;
                    item.SubItems[3].Text = AcronymForDisposalMethod(disposalMethod);
                }
            }

            // The control states are refreshed after either branch.
            SetControlsEnable();
        }

        /// <summary>
        /// Сортирует имена файлов с учетом чисел в них ("кадр2" раньше "кадр10")
        /// </summary>
        private string[] SortFileNames(string[] fileNames)
        {
            // Each run of digits is left-padded to 10 digits, so "кадр2" sorts as
            // "кадр0000000002", ahead of "кадр0000000010". Case is ignored. Runs longer than 10
            // digits keep their length and compare as text.
            return fileNames.OrderBy(name => Regex.Replace(name, @"\d+", m => m.Value.PadLeft(10, '0')), StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Визуальное изображение кадра с субтитром
        /// </summary>
        private Image GetVisualImage(int frameIndex)
        {
            // The bitmap is a fresh copy loaded from file and owned by the caller. The subtitle is
            // painted only onto this copy, so the stored visual image never contains it.
            Bitmap image = GetVisualImageWithoutSubtitle(frameIndex);
            // An index past the end of _frames gets no subtitle.
            string subtitle = frameIndex < _frames.Count ? _frames[frameIndex].Subtitle : null;
            if (!string.IsNullOrEmpty(subtitle))
            {
                // The style file exists once the user has styled the subtitles; it is drawn by the web browser.
                // Until then GDI+ draws the subtitle.
                string styleFile = Path.ChangeExtension(_filename, ".css");
                Bitmap subtitleImage;
                if (File.Exists(styleFile))
                    subtitleImage = SubtitleMaker.SubtitleBitmap(subtitle, image.Width, styleFile);
                else
                    subtitleImage = SubtitleMaker.SubtitleBitmap(subtitle, image.Width, Math.Min(SubtitleHeight, image.Height));

                // If no subtitle bitmap is made, the image is returned without a subtitle.
                if (subtitleImage != null)
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        // The strip is aligned to the bottom: in a 240-pixel-high image a 20-pixel
                        // strip starts at y = 220.
                        g.DrawImage(subtitleImage, new Rectangle(0, image.Height - subtitleImage.Height, subtitleImage.Width, subtitleImage.Height));
                    }
                    subtitleImage.Dispose();
                }
            }
            return image;
        }

        /// <summary>
        /// Визуальное изображение кадра (кадр целиком, как он виден при проигрывании) без субтитра
        /// </summary>
        private static Bitmap GetVisualImageWithoutSubtitle(int frameIndex)
        {
            // The file is read on every call, so each caller gets its own bitmap to dispose.
            ImageInfo imageInfo = _images[frameIndex];
            Bitmap image = Helper.LoadBitmap(imageInfo.ImageFile);
            // An indexed bitmap is replaced by a non-indexed copy, because Graphics.FromImage
            // cannot draw on indexed pixel formats and callers draw on the result.
            if ((image.PixelFormat & PixelFormat.Indexed) != 0)
            {
                Bitmap nonIndexedImage = animatedgifrecorder.BitmapOperations.CreateNonIndexedImage(image);
                image.Dispose();
                image = nonIndexedImage;
            }
            // The stored ImageSize is refreshed from the file just read.
            imageInfo.ImageSize = image.Size;
            return image;
        }

        /// <summary>
        /// Строит кадры GIF целиком, накладывая каждый кадр на предыдущие по правилам способа обработки,
        /// и записывает их в файлы визуальных изображений (ImageInfo.FrameIndex - номер кадра в GIF)
        /// </summary>
        private static void SaveVisualImages(gifengine.GifDecoder decoder, Size screenSize)
        {
            // Maps each GIF frame number to its visual image. Added pictures carry -1 and are
            // skipped; if two entries share a frame number, the later one wins.
            Dictionary<int, ImageInfo> imagesByFrame = new Dictionary<int, ImageInfo>();
            foreach (ImageInfo imageInfo in _images)
            {
                if (imageInfo.FrameIndex >= 0)
                    imagesByFrame[imageInfo.FrameIndex] = imageInfo;
            }

            // The canvas has the GIF's logical screen size and starts fully transparent.
            using (Bitmap canvas = new Bitmap(screenSize.Width, screenSize.Height, PixelFormat.Format32bppArgb))
            {
                for (int i = 0; i < decoder.Frames.Count; i++)
                {
                    gifengine.GifFrame frame = decoder.Frames[i];
                    Rectangle area = new Rectangle(frame.Position, frame.Image.Size);
                    Bitmap previous = null;
                    // The canvas is saved before drawing, so that a RestoreToPrevious frame can
                    // undo its own drawing afterwards.
                    if (frame.DisposalMethod == gifengine.DisposalMethod.RestoreToPrevious)
                        previous = new Bitmap(canvas);

                    using (Bitmap image = animatedgifrecorder.BitmapOperations.CreateNonIndexedImage(frame.Image))
                    {
                        // Pixels of the transparent colour are keyed out, so the canvas shows
                        // through them.
                        if (!frame.TransparentColour.IsEmpty)
                            image.MakeTransparent(frame.TransparentColour);
                        using (Graphics g = Graphics.FromImage(canvas))
                        {
                            g.DrawImage(image, area);
                        }
                    }

                    ImageInfo imageInfo;
                    // GIF frames without an ImageInfo are still drawn, because later frames build
                    // on the canvas they leave behind.
                    if (imagesByFrame.TryGetValue(i, out imageInfo))
                    {
                        canvas.Save(imageInfo.ImageFile, ImageFormat.Png);
                        imageInfo.ImageSize = canvas.Size;
                    }

                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        // RestoreToBackgroundColor clears only the frame's own rectangle. Other
                        // methods, apart from RestoreToPrevious, leave the canvas as drawn.
                        if (frame.DisposalMethod == gifengine.DisposalMethod.RestoreToBackgroundColor)
                        {
                            g.SetClip(area);
                            g.Clear(Color.Transparent);
                        }
                        else if (previous != null)
                        {
                            // SourceCopy makes the snapshot replace every pixel, transparent ones
                            // included, instead of blending it over the frame just drawn.
                            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            g.DrawImage(previous, new Rectangle(Point.Empty, canvas.Size));
                        }
                    }
                    if (previous != null)
                        previous.Dispose();
                }
            }
        }

        private bool HasSubtitles(List<Frame> frames)
        {
            // True if at least one frame has a non-empty subtitle.
            return frames.Any(frame => !string.IsNullOrEmpty(frame.Subtitle));
        }

        /// <summary>
        /// Проверяет, можно ли записать файл
        /// </summary>
        /// <returns>false, если файл только для чтения</returns>
        private bool TestReadOnly(string fileName)
        {
            // Returns true when the file is writable.
            return (File.GetAttributes(fileName) & FileAttributes.ReadOnly) == 0;
        }

        /// <summary>
        /// Записывает субтитры в текстовый файл: строка "время_начала_в_секундах текст" на каждый кадр с субтитром
        /// (формат, который читает SubtitleMaker.ReadTxt)
        /// </summary>
        private void ExportSubtitles(string fileName)
        {
            // The en-US culture keeps a decimal point in the times whatever the user's culture,
            // e.g. "2.3 Hello". StreamWriter with Encoding.UTF8 writes a byte order mark.
            CultureInfo ci = new CultureInfo("en-US");
            using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                for (int i = 0; i < _frames.Count; i++)
                {
                    if (!string.IsNullOrEmpty(_frames[i].Subtitle))
                        sw.WriteLine(CalculateCumulativeTime(i).ToString(ci) + " " + _frames[i].Subtitle);
                }
            }
        }

        /// <summary>
        /// Удаляет файлы изображений кадров из временной папки программы
        /// </summary>
        private void ClearTempFolder()
        {
            // Every file in the temporary folder is deleted. Files that cannot be deleted, for
            // example locked ones, are skipped silently.
            foreach (string file in Directory.GetFiles(AppSettings.AppTempFolder))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Следит за файлами изображений кадров (кадр, измененный во внешнем редакторе, перечитывается)
        /// и за файлом стиля субтитров открытого GIF
        /// </summary>
        private void CreateFileWatchers()
        {
            if (_imageFileWatcher != null)
                _imageFileWatcher.Dispose();
            // The watcher covers the whole temporary folder; ImageFile_Changed picks out frame
            // images by path.
            _imageFileWatcher = new FileSystemWatcher(AppSettings.AppTempFolder);
            _imageFileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
            // SynchronizingObject raises the events on the UI thread, so the handlers may touch
            // controls.
            _imageFileWatcher.SynchronizingObject = this;
            _imageFileWatcher.Changed += new FileSystemEventHandler(ImageFile_Changed);
            _imageFileWatcher.Created += new FileSystemEventHandler(ImageFile_Changed);
            // Created and Renamed also lead to ImageFile_Changed, so a file that is replaced
            // rather than rewritten is still picked up.
            _imageFileWatcher.Renamed += new RenamedEventHandler(ImageFile_Changed);
            _imageFileWatcher.EnableRaisingEvents = true;

            if (_styleFileWatcher != null)
                _styleFileWatcher.Dispose();
            _styleFileWatcher = null;
            // An unsaved GIF has no folder, so no style watcher is made.
            if (_filename == _newAnimatedGifName)
                return;
            // The filter is the exact name of the GIF's .css file in the GIF's folder.
            _styleFileWatcher = new FileSystemWatcher(Path.GetDirectoryName(_filename), Path.GetFileName(Path.ChangeExtension(_filename, ".css")));
            _styleFileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
            _styleFileWatcher.SynchronizingObject = this;
            _styleFileWatcher.Changed += new FileSystemEventHandler(StyleFile_Changed);
            _styleFileWatcher.Created += new FileSystemEventHandler(StyleFile_Changed);
            _styleFileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Файл изображения кадра изменен: визуальное изображение кадра строится заново. Запись самого редактора
        /// (изображение кадра, дающее то же визуальное изображение) изменением не считается.
        /// </summary>
        private void ImageFile_Changed(object sender, FileSystemEventArgs e)
        {
            // The event is matched to a frame by its own image file. Events for any other file in
            // the folder match no frame and return here.
            int frameIndex = _frames.FindIndex(frame => frame.ImageInfo.ImageFile == e.FullPath);
            if (frameIndex < 0 || frameIndex >= _images.Count)
                return;

            Bitmap visualImage;
            try
            {
                visualImage = RenderVisualImage(frameIndex);
            }
            catch
            {
                // The file is still being written; its next change is handled.
                return;
            }

            using (visualImage)
            {
                using (Bitmap currentImage = GetVisualImageWithoutSubtitle(frameIndex))
                {
                    // If the rebuilt picture equals the stored one, nothing visible changed, for
                    // example on the repeated Changed events a single save can raise. Then the
                    // handler stops.
                    if (SameImage(visualImage, currentImage))
                        return;
                }
                visualImage.Save(_images[frameIndex].ImageFile, ImageFormat.Png);
            }

            // The frames drawn over this one are built again, up to the first that comes out the same.
            for (int next = frameIndex + 1; next < _frames.Count && next < _images.Count; next++)
            {
                using (Bitmap nextImage = RenderVisualImage(next))
                using (Bitmap currentImage = GetVisualImageWithoutSubtitle(next))
                {
                    if (SameImage(nextImage, currentImage))
                        break;
                    nextImage.Save(_images[next].ImageFile, ImageFormat.Png);
                }
            }

            _frames[frameIndex].IndexedImageFile = null;
            SetDirty();
            // The current frame is redisplayed only if it is the edited frame or a later one,
            // since earlier frames cannot change.
            if (_itemsSelectedIndex.Count > 0 && _itemsSelectedIndex[_itemsSelectedIndex.Count - 1] >= frameIndex)
                DisplaySelectedFrame();
        }

        /// <summary>
        /// Визуальное изображение кадра из файла его изображения: кадр накладывается на то, что оставил предыдущий кадр
        /// </summary>
        private Bitmap RenderVisualImage(int frameIndex)
        {
            Frame frame = _frames[frameIndex];
            // The result starts as a new bitmap from VisualImageBefore, and the caller disposes
            // it.
            Bitmap visualImage = VisualImageBefore(frameIndex);
            using (Bitmap frameImage = Helper.LoadBitmap(frame.ImageInfo.ImageFile))
            using (Bitmap image = animatedgifrecorder.BitmapOperations.CreateNonIndexedImage(frameImage))
            {
                if (!frame.TransparentColour.IsEmpty)
                    image.MakeTransparent(frame.TransparentColour);
                // A frame image of full size is drawn at the origin; a smaller one is drawn at the
                // frame's Position. For a 100 by 80 GIF, a 20 by 10 patch with Position (30, 40)
                // covers x 30 to 49 and y 40 to 49.
                Point position = (image.Size == visualImage.Size) ? Point.Empty : frame.Position;
                using (Graphics g = Graphics.FromImage(visualImage))
                {
                    g.DrawImage(image, new Rectangle(position, image.Size));
                }
            }
            return visualImage;
        }

        /// <summary>
        /// Изображение, на которое ложится кадр: визуальное изображение предыдущего кадра после его обработки
        /// </summary>
        private Bitmap VisualImageBefore(int frameIndex)
        {
            // Frame 0 lies on a transparent canvas the size of the first visual image.
            if (frameIndex == 0)
            {
                using (Bitmap first = GetVisualImageWithoutSubtitle(0))
                    return new Bitmap(first.Width, first.Height, PixelFormat.Format32bppArgb);
            }

            Frame previous = _frames[frameIndex - 1];
            // A previous frame with RestoreToPrevious leaves the picture that existed before it.
            // The recursion goes back through a chain of such frames, at most down to frame 0.
            if (previous.DisposalMethod == gifengine.DisposalMethod.RestoreToPrevious)
                return VisualImageBefore(frameIndex - 1);

            // For the other methods, the previous visual image is the base.
            Bitmap image = GetVisualImageWithoutSubtitle(frameIndex - 1);
            if (previous.DisposalMethod == gifengine.DisposalMethod.RestoreToBackgroundColor)
            {
                using (Bitmap previousImage = Helper.LoadBitmap(previous.ImageInfo.ImageFile))
                using (Graphics g = Graphics.FromImage(image))
                {
                    // RestoreToBackgroundColor clears the previous frame's rectangle to
                    // transparent. A full-size previous image clears the whole base.
                    Point position = (previousImage.Size == image.Size) ? Point.Empty : previous.Position;
                    g.SetClip(new Rectangle(position, previousImage.Size));
                    g.Clear(Color.Transparent);
                }
            }
            return image;
        }

        /// <summary>
        /// Совпадают ли изображения точка в точку (полностью прозрачные точки считаются равными)
        /// </summary>
        private static bool SameImage(Bitmap image1, Bitmap image2)
        {
            // Images of different sizes are never equal.
            if (image1.Size != image2.Size)
                return false;
            Rectangle area = new Rectangle(Point.Empty, image1.Size);
            // Both images are locked as 32-bit ARGB, so their own pixel formats do not matter to
            // the comparison.
            BitmapData data1 = image1.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData data2 = image2.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row1 = new int[area.Width];
                int[] row2 = new int[area.Width];
                for (int y = 0; y < area.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(data1.Scan0.ToInt64() + (long)y * data1.Stride), row1, 0, area.Width);
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(data2.Scan0.ToInt64() + (long)y * data2.Stride), row2, 0, area.Width);
                    for (int x = 0; x < area.Width; x++)
                    {
                        // A pixel differs only if its values differ and at least one of the two
                        // has a non-zero alpha. So 0x00FF0000 and 0x00000000 count as equal, while
                        // 0xFFFF0000 and 0xFEFF0000 do not.
                        if (row1[x] != row2[x] && ((row1[x] >> 24) != 0 || (row2[x] >> 24) != 0))
                            return false;
                    }
                }
            }
            finally
            {
                // The unlocks run in finally, so they also happen after the early return.
                image1.UnlockBits(data1);
                image2.UnlockBits(data2);
            }
            return true;
        }

        private void AddFileToRecent(string fileName)
        {
            _mruManager.Add(fileName);
            RefreshRecentFiles();
        }

        /// <summary>
        /// Заполняет меню последних файлов кнопки "Открыть"
        /// </summary>
        private void RefreshRecentFiles()
        {
            tssbOpen.DropDownItems.Clear();
            foreach (HelpEditor.MRUManager.MruItem mruItem in _mruManager.MruList)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(mruItem.GetDisplayName(mruItem.FullName));
                // The full path in Tag is what tssbOpen_DropDownItemClicked opens.
                mi.Tag = mruItem.FullName;
                mi.ToolTipText = mruItem.FullName;
                tssbOpen.DropDownItems.Add(mi);
            }
        }

        /// <summary>
        /// Делает недоступными элементы управления на время декодирования
        /// </summary>
        private void DisableControls()
        {
            // SetControlsEnable, called from progressTimer_Tick, brings these controls back.
            tsmiConvertToAvi.Enabled = tsbtnSaveAs.Enabled = tsddbDisplayImage.Enabled = tsddbExport.Enabled = false;
            tsbtnSave.Enabled = tsbtnShowAnimation.Enabled = false;
            tsbtnDeleteImage.Enabled = tsmiImage.Enabled = tsbtnEditImage.Enabled = tsmiImageWithStart.Enabled =
                tsmiImageWithStop.Enabled = tsmiSelectedToFolder.Enabled = tsmiSelectedToNewGif.Enabled = false;
            tsbtnAddImage.Enabled = tsmiStyleSubtitles.Enabled = false;
        }

        /// <summary>
        /// Декодирует GIF (выполняется в фоновом потоке)
        /// </summary>
        private void DecodeGifBitmap(string gifFullname)
        {
            // The result is stored in _decoder for DecodeProcedure.
            _decoder = new gifengine.GifDecoder(gifFullname);
        }

        /// <summary>
        /// Строит визуальные изображения кадров из декодированного GIF: кадры накладываются друг на друга
        /// по правилам способа обработки (libgdiplus отдает кадр без наложения на предыдущие)
        /// </summary>
        private void DecodeProcedure()
        {
            // The decoded frames are composited at the size of _animatedImage, and then the timer
            // restores the UI.
            SaveVisualImages(_decoder, _animatedImage.Size);
            progressTimer.Start();
        }

        private void UpdateTitle()
        {
            // The title is the file name and the application title, with a trial note when
            // Program.IsLicensed is false.
            this.Text = Path.GetFileName(_filename) + " - " + AppSettings.AppTitle + (Program.IsLicensed ? string.Empty : " (пробная версия)");
        }

        /// <summary>
        /// Сохраняет визуальное изображение во временный файл
        /// </summary>
        /// <param name="image">null - изображение будет построено по требованию из копии GIF</param>
        /// <param name="frameIndex">номер кадра в GIF, -1 для добавленной картинки</param>
        private ImageInfo CreateImageInfo(Image image, int frameIndex = -1, string kind = "visual")
        {
            // The file goes into the application temp folder, named kind + "_" + the temp file
            // name, so ClearTempFolder and _imageFileWatcher both cover it.
            string imageFile = Path.Combine(AppSettings.AppTempFolder, kind + "_" + Path.GetFileName(Helper.TempFileName()));
            Size size = Size.Empty;
            // With a null image nothing is written and the size stays Empty.
            if (image != null)
            {
                image.Save(imageFile, ImageFormat.Png);
                size = image.Size;
            }
            return new ImageInfo(imageFile, size, frameIndex);
        }

        /// <summary>
        /// Сохраняет изображение кадра во временный файл
        /// </summary>
        private gifengine.FrameImageInfo CreateFrameImageInfo(Image image)
        {
            // The path from Helper.TempFileName is used as it is.
            string imageFile = Helper.TempFileName();
            image.Save(imageFile, ImageFormat.Png);
            return new gifengine.FrameImageInfo(imageFile, image.Size);
        }

        /// <summary>
        /// Заменяет изображение кадра (изображение размером с кадр GIF, поэтому без смещения)
        /// </summary>
        private void ReplaceFrameImage(Frame frame, Bitmap image)
        {
            // The frame's image is disposed before its file is overwritten with the new full-size
            // picture.
            frame.DisposeImage();
            image.Save(frame.ImageInfo.ImageFile, ImageFormat.Png);
            frame.Position = Point.Empty;
        }

        /// <summary>
        /// Кодирует кадры в GIF в фоновом потоке: в файл (затем GifSaved) или, если fileName = null, в _outputStream
        /// (затем GifStreamCompleted); при ошибке - GifEncoder_Failed
        /// </summary>
        private void EncodeGif(string fileName, List<Frame> frames)
        {
            // The settings are read here on the UI thread, so the encoding thread never touches
            // the controls or the settings.
            int repeatCount = GifRepetitions;
            gifengine.ColourTableStrategy colourTableStrategy = AppSettings.GlobalColorTable ? gifengine.ColourTableStrategy.Global : gifengine.ColourTableStrategy.Local;

            Size screenSize;
            // The GIF size is taken from the first visual image.
            using (Bitmap image = GetVisualImageWithoutSubtitle(0))
                screenSize = image.Size;

            // The images are read here, so the frames may change while the encoder runs.
            List<gifengine.GifFrame> gifFrames = new List<gifengine.GifFrame>();
            foreach (Frame frame in frames)
            {
                // Each bitmap becomes owned by its GifFrame, and the encoding thread disposes it
                // after AddFrame or on failure.
                Bitmap image = Helper.LoadBitmap(frame.ImageInfo.ImageFile);
                // A frame image the size of the GIF was stored whole; a smaller one is a sub-image at the frame's position.
                Point position = (image.Size == screenSize) ? Point.Empty : frame.Position;
                if (gifFrames.Count == 0 && image.Size != screenSize)
                {
                    // The first frame sets the size of the GIF, so it is written whole.
                    image.Dispose();
                    // IndexOf searches _frames, because frames may be a separate list.
                    image = GetVisualImageWithoutSubtitle(_frames.IndexOf(frame));
                    position = Point.Empty;
                }

                gifengine.GifFrame gifFrame = new gifengine.GifFrame(image);
                gifFrame.Delay = frame.Delay;
                gifFrame.DisposalMethod = frame.DisposalMethod;
                gifFrame.TransparentColour = frame.TransparentColour;
                gifFrame.ExpectsUserInput = frame.ExpectsUserInput;
                gifFrame.Position = position;
                // A subtitle is written as a "Субтитры" comment. Any other existing comment is
                // kept, but an old subtitle comment is dropped, so a deleted subtitle does not
                // return.
                if (!string.IsNullOrEmpty(frame.Subtitle))
                    gifFrame.Comment = new GifFrameComment("Субтитры", frame.Subtitle).ToString();
                else if (!string.IsNullOrEmpty(frame.Comment) && new GifFrameComment(frame.Comment).Usage != "Субтитры")
                    gifFrame.Comment = frame.Comment;
                gifFrames.Add(gifFrame);
            }

            Stream output;
            if (fileName == null)
            {
                // The MemoryStream stays open in _outputStream for GifStreamCompleted.
                _outputStream = new MemoryStream();
                output = _outputStream;
            }
            else
            {
                // FileShare.None keeps other programs from opening the file while it is being
                // written.
                output = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
            }

            tspbProgress.Value = 0;
            tspbProgress.Step = 1;
            // The bar advances one step per encoded frame.
            tspbProgress.Maximum = gifFrames.Count;
            tspbProgress.Visible = true;
            tsslInfo.Text = "Кодирование ...";

            Thread encodeThread = new Thread(delegate()
            {
                try
                {
                    gifengine.AnimatedGifEncoder encoder = new gifengine.AnimatedGifEncoder();
                    encoder.RepeatCount = repeatCount;
                    encoder.ColourTableStrategy = colourTableStrategy;
                    encoder.OutputStream = output;
                    foreach (gifengine.GifFrame gifFrame in gifFrames)
                    {
                        encoder.AddFrame(gifFrame);
                        gifFrame.DisposeImage();
                        // BeginInvoke moves the progress update onto the UI thread.
                        BeginInvoke(new ProgressDelegate(IncrementEncodeProgress), new object[] { this });
                    }
                    encoder.Finish();
                    if (fileName != null)
                    {
                        // The file is closed before GifSaved runs, so it is complete by then.
                        output.Close();
                        BeginInvoke(new EventHandler(GifSaved), new object[] { this, EventArgs.Empty });
                    }
                    else
                    {
                        BeginInvoke(new EventHandler(GifStreamCompleted), new object[] { this, EventArgs.Empty });
                    }
                }
                catch (Exception ex)
                {
                    if (fileName != null)
                        output.Close();
                    foreach (gifengine.GifFrame gifFrame in gifFrames)
                        gifFrame.DisposeImage();
                    BeginInvoke(new ThreadExceptionEventHandler(GifEncoder_Failed), new object[] { this, new ThreadExceptionEventArgs(ex) });
                }
            });
            // As a background thread, it does not keep the process alive after the window closes.
            encodeThread.IsBackground = true;
            encodeThread.Start();
        }

        /// <summary>
        /// Копия изображения со знаком "старт" или "стоп" в центре; размер знака (32, 64, 128) выбирается по размеру изображения
        /// </summary>
        internal Bitmap GetImageWithSign(Image image, bool start)
        {
            // The sign size follows the shorter side: 384 or more gives 128, 192 or more gives 64,
            // otherwise 32. For a 400 by 300 image the side is 300, so a 64-pixel sign is drawn at
            // (168, 118).
            int side = Math.Min(image.Width, image.Height);
            Bitmap sign;
            if (side >= 384)
                sign = start ? Properties.Resources.start128 : Properties.Resources.stop128;
            else if (side >= 192)
                sign = start ? Properties.Resources.start64 : Properties.Resources.stop64;
            else
                sign = start ? Properties.Resources.start32 : Properties.Resources.stop32;

            Bitmap result = animatedgifrecorder.BitmapOperations.CreateNonIndexedImage(image);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(sign, new Rectangle((result.Width - sign.Width) / 2, (result.Height - sign.Height) / 2, sign.Width, sign.Height));
            }
            // The sign bitmap is disposed after drawing. The result is a new non-indexed copy,
            // owned by the caller, and the input image is left unchanged.
            sign.Dispose();
            return result;
        }

        /// <summary>
        /// Экспорт в HTML-страницу по шаблону: встроенному ("старт/стоп", HTML5 со звуком) или из папки шаблонов пользователя
        /// </summary>
        /// <param name="templateFile">файл шаблона пользователя; для встроенных шаблонов не нужен</param>
        private void ExportToHtmlPage(MenuExportToHtml kind, string templateFile)
        {
            // The page links to the GIF file, so an unsaved GIF or a file missing on disk stops
            // the export.
            if (_frames.Count == 0 || _filename == _newAnimatedGifName || !File.Exists(_filename))
            {
                MessageBox.Show("Сначала сохраните GIF: страница ссылается на файл GIF.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            switch (kind)
            {
                case MenuExportToHtml.ExportToHtml:
                    // The built-in kinds use the first and second entries of
                    // AppSettings.Templates; any other kind uses the templateFile passed in.
                    templateFile = Path.Combine(AppSettings.AppTemplatesFolder, AppSettings.Templates[0]);
                    break;
                case MenuExportToHtml.ExportToHtml5:
                    templateFile = Path.Combine(AppSettings.AppTemplatesFolder, AppSettings.Templates[1]);
                    break;
            }

            if (!File.Exists(templateFile))
            {
                MessageBox.Show("Шаблон " + templateFile + " не найден!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            string template = File.ReadAllText(templateFile);

            string audioFile = null;
            // The audio file is asked for only when the template uses [=audio]. Cancelling this
            // dialog or the save dialog ends the export with nothing written.
            if (template.Contains("[=audio]"))
            {
                using (FileDialogs.OpenFileDialog dlg = new FileDialogs.OpenFileDialog())
                {
                    dlg.Filter = "Audio Files (*.mp3;*.ogg;*.wav)|*.mp3;*.ogg;*.wav";
                    dlg.RestoreDirectory = true;
                    dlg.InitialDirectory = Path.GetDirectoryName(_filename);
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return;
                    audioFile = dlg.FileName;
                }
            }

            string htmlFile;
            using (FileDialogs.SaveFileDialog sfd = new FileDialogs.SaveFileDialog())
            {
                sfd.FileName = Path.GetFileNameWithoutExtension(_filename) + ".htm";
                sfd.Filter = "HTML Files (*.htm;*.html)|*.htm;*.html";
                sfd.RestoreDirectory = true;
                sfd.InitialDirectory = Path.GetDirectoryName(_filename);
                if (sfd.ShowDialog() != DialogResult.OK)
                    return;
                htmlFile = sfd.FileName;
            }

            WriteHtmlPage(template, htmlFile, audioFile);

            try
            {
                // The page is opened with the program associated with its extension. If that
                // fails, the saved page stays.
                Process.Start(htmlFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Страница " + htmlFile + " сохранена, но не открыта:\r\n" + ex.Message, AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Заполняет метки шаблона ([=gifname], [=gifwidth], [=gifhight], [=title], [=startimage], [=stopimage], [=audio], [=css])
        /// и записывает страницу; изображения со знаками "старт"/"стоп" записываются рядом со страницей
        /// </summary>
        private void WriteHtmlPage(string template, string htmlFile, string audioFile)
        {
            string pageFolder = Path.GetDirectoryName(Path.GetFullPath(htmlFile));
            string pageName = Path.GetFileNameWithoutExtension(htmlFile);
            Size size;
            // The sign images are named after the page: "demo.htm" gives "demo_start.png" and
            // "demo_stop.png" in the page's folder.
            string startImage = pageName + "_start.png";
            string stopImage = pageName + "_stop.png";
            using (Bitmap image = GetVisualImageWithoutSubtitle(0))
            {
                size = image.Size;
                // Each sign image is written only if the template has its placeholder.
                if (template.Contains("[=startimage]"))
                {
                    using (Bitmap imageWithSign = GetImageWithSign(image, true))
                        imageWithSign.Save(Path.Combine(pageFolder, startImage), ImageFormat.Png);
                }
                if (template.Contains("[=stopimage]"))
                {
                    using (Bitmap imageWithSign = GetImageWithSign(image, false))
                        imageWithSign.Save(Path.Combine(pageFolder, stopImage), ImageFormat.Png);
                }
            }

            string styleFile = Path.ChangeExtension(_filename, ".css");
            // The GIF's style file is used if it exists; otherwise the template text from CssText
            // is used.
            string css = File.Exists(styleFile) ? File.ReadAllText(styleFile) : CssText();

            // The GIF and audio paths become URLs relative to the page folder, and the title is
            // HTML-encoded.
            string html = template
                .Replace("[=gifname]", RelativeUrl(pageFolder, _filename))
                .Replace("[=gifwidth]", size.Width.ToString())
                .Replace("[=gifhight]", size.Height.ToString())
                .Replace("[=title]", System.Net.WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(_filename)))
                .Replace("[=startimage]", startImage)
                .Replace("[=stopimage]", stopImage)
                .Replace("[=audio]", string.IsNullOrEmpty(audioFile) ? string.Empty : RelativeUrl(pageFolder, audioFile))
                .Replace("[=css]", css);
            // The page is written as UTF-8 without a byte order mark.
            File.WriteAllText(htmlFile, html, new UTF8Encoding(false));
        }

        /// <summary>
        /// Адрес файла относительно папки страницы
        /// </summary>
        private static string RelativeUrl(string folder, string fileName)
        {
            // The trailing separator makes MakeRelativeUri treat the folder as a directory. With
            // folder C:\site, the file C:\site\gifs\a.gif gives "gifs/a.gif" and C:\a.gif gives
            // "../a.gif". UnescapeDataString turns escapes such as %20 back into plain characters.
            Uri folderUri = new Uri(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(new Uri(Path.GetFullPath(fileName))).ToString());
        }
    }
}
