/*
 * Handles the editor's export commands and its frame-editing commands. Each menu handler first
 * checks that something is selected or that frames exist. It then asks for a target through a save
 * or folder dialog and passes it to a writer. A single frame becomes a picture, optionally with a
 * start or stop sign; selected frames become a folder of PNGs or a new GIF; all frames become an
 * uncompressed AVI. Every picture comes from GetVisualImage or GetVisualImageWithoutSubtitle, so
 * exports show frames as they look during playback. The editing commands open a frame image in
 * Paint, or write subtitles to the selected frames and then mark the GIF dirty and redraw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using gifengine;

namespace animatedgifeditor
{
    public partial class Editor : Form
    {
        #region Экспорт
        /// <summary>
        /// null means no sign. The three image handlers differ only in this argument, which
        /// ExportSelectedFrameImage also turns into the file-name suffix.
        /// </summary>
        private void tsmiImage_Click(object sender, EventArgs e)
        {
            ExportSelectedFrameImage(null);
        }

        private void tsmiImageWithStart_Click(object sender, EventArgs e)
        {
            ExportSelectedFrameImage(true);
        }

        private void tsmiImageWithStop_Click(object sender, EventArgs e)
        {
            ExportSelectedFrameImage(false);
        }

        private void tsmiSelectedToFolder_Click(object sender, EventArgs e)
        {
            if (lstImages.SelectedItems.Count == 0)
                return;

            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Выберите папку для сохранения выделенных кадров";
                // The dialog starts in the folder of the current GIF, or in the default GIF folder
                // while the GIF is still unsaved.
                fbd.SelectedPath = ExportFolder();
                if (fbd.ShowDialog() == DialogResult.OK)
                    ExportSelectedFramesToFolder(fbd.SelectedPath);
            }
        }

        private void tsmiSelectedToNewGif_Click(object sender, EventArgs e)
        {
            if (lstImages.SelectedItems.Count == 0)
                return;

            // The suggested name comes from the GIF name, e.g. "cat.gif" suggests "cat_кадры.gif".
            // A null result means the dialog was cancelled or the target is read-only, and then
            // nothing is written.
            string fileName = AskExportFileName(Path.GetFileNameWithoutExtension(_filename) + "_кадры.gif", "GIF Files (*.gif)|*.gif");
            if (fileName != null)
                ExportSelectedFramesToGif(fileName);
        }

        private void tsmiConvertToAvi_Click(object sender, EventArgs e)
        {
            // At least one frame is needed, because the AVI picture size is taken from frame 0.
            if (_frames.Count == 0)
                return;

            string fileName = AskExportFileName(Path.GetFileNameWithoutExtension(_filename) + ".avi", "AVI Files (*.avi)|*.avi");
            if (fileName != null)
                ExportToAvi(fileName);
        }

        /// <summary>
        /// Сохраняет изображение выделенного кадра; start задан - со знаком "старт" (true) или "стоп" (false),
        /// как на странице HTML "старт/стоп"
        /// </summary>
        private void ExportSelectedFrameImage(bool? start)
        {
            if (lstImages.SelectedItems.Count == 0)
                return;

            // The last entry of _itemsSelectedIndex is the frame exported, not the lowest selected
            // index. For example, frame index 2 of cat.gif with start = true suggests
            // "cat_3_start.png".
            int frameIndex = _itemsSelectedIndex[_itemsSelectedIndex.Count - 1];
            string suffix = start == null ? string.Empty : (start.Value ? "_start" : "_stop");
            string fileName = AskExportFileName(string.Format("{0}_{1}{2}.png", Path.GetFileNameWithoutExtension(_filename), frameIndex + 1, suffix),
                "PNG Files (*.png)|*.png|JPEG Files (*.jpg)|*.jpg|BMP Files (*.bmp)|*.bmp|GIF Files (*.gif)|*.gif");
            if (fileName != null)
                ExportFrameImage(frameIndex, fileName, start);
        }

        /// <summary>
        /// Сохраняет кадр (как он виден, с субтитром) рисунком; формат определяется расширением файла
        /// </summary>
        private void ExportFrameImage(int frameIndex, string fileName, bool? start)
        {
            using (Image image = GetVisualImage(frameIndex))
            {
                if (start == null)
                {
                    // The format follows the extension in the chosen name, whichever filter entry
                    // was active.
                    image.Save(fileName, ImageFormatOf(fileName));
                }
                else
                {
                    // The sign is drawn on a separate non-indexed copy, so the visual image itself
                    // is left unchanged.
                    using (Bitmap imageWithSign = GetImageWithSign(image, start.Value))
                        imageWithSign.Save(fileName, ImageFormatOf(fileName));
                }
            }
        }

        private static ImageFormat ImageFormatOf(string fileName)
        {
            // The extension is lowercased, so ".JPG" maps to JPEG. Any other or missing extension
            // falls back to PNG.
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                default:
                    return ImageFormat.Png;
            }
        }

        private void ExportSelectedFramesToFolder(string folder)
        {
            Cursor.Current = Cursors.WaitCursor;
            string name = Path.GetFileNameWithoutExtension(_filename);
            // Each file is named from the GIF name plus the 1-based frame number padded to three
            // digits; frame index 11 of cat.gif gives cat_012.png. Files are always PNG, an
            // existing file of that name is overwritten, and ExportFrameImage draws the subtitle
            // into the picture.
            foreach (int frameIndex in lstImages.SelectedIndices)
            {
                ExportFrameImage(frameIndex, Path.Combine(folder, string.Format("{0}_{1:000}.png", name, frameIndex + 1)), null);
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Создает новый GIF из выделенных кадров (полные изображения кадров с их задержками)
        /// </summary>
        private void ExportSelectedFramesToGif(string fileName)
        {
            Cursor.Current = Cursors.WaitCursor;
            using (FileStream stream = File.Create(fileName))
            {
                // The frames are complete composited pictures without the subtitle drawn in, so no
                // position or disposal method is copied. The subtitle is kept as a GIF comment
                // tagged "Субтитры", the same form that EncodeGif writes.
                AnimatedGifEncoder encoder = new AnimatedGifEncoder();
                encoder.RepeatCount = GifRepetitions;
                encoder.ColourTableStrategy = AppSettings.GlobalColorTable ? ColourTableStrategy.Global : ColourTableStrategy.Local;
                encoder.OutputStream = stream;
                foreach (int frameIndex in lstImages.SelectedIndices)
                {
                    using (Bitmap image = GetVisualImageWithoutSubtitle(frameIndex))
                    {
                        GifFrame frame = new GifFrame(image);
                        frame.Delay = _frames[frameIndex].Delay;
                        if (!string.IsNullOrEmpty(_frames[frameIndex].Subtitle))
                            frame.Comment = new GifFrameComment("Субтитры", _frames[frameIndex].Subtitle).ToString();
                        encoder.AddFrame(frame);
                        frame.Dispose();
                    }
                }
                encoder.Finish();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Записывает кадры в несжатый AVI. Длительность кадра AVI - наибольший общий делитель задержек,
        /// каждый кадр GIF повторяется столько раз, сколько таких долей в его задержке.
        /// </summary>
        private void ExportToAvi(string fileName)
        {
            Cursor.Current = Cursors.WaitCursor;

            // This is the GCD of all delays, in hundredths of a second. Delays of 10, 20 and 30
            // give a tick of 10, so the frames are written 1, 2 and 3 times: 6 AVI frames at
            // 100/10 = 10 per second. Starting from 0 works because GreatestCommonDivisor(0, d)
            // returns d.
            int tick = 0;
            foreach (Frame frame in _frames)
                tick = GreatestCommonDivisor(tick, frame.Delay);
            // When every delay is 0 the tick would stay 0 and the divisions below would fail. With
            // tick 10 each delay / tick is 0, so totalFrames is 0 and no frame chunks are written.
            if (tick == 0)
                tick = 10;

            Size size;
            // Every frame is drawn onto a canvas of frame 0's size: larger parts are cut off, and
            // uncovered areas stay black.
            using (Image first = GetVisualImage(0))
                size = first.Size;

            // DIB rows are padded to a multiple of 4 bytes. A width of 101 needs 303 bytes, and
            // (303 + 3) & ~3 gives a stride of 304.
            int stride = (size.Width * 3 + 3) & ~3;
            int frameBytes = stride * size.Height;
            int totalFrames = 0;
            foreach (Frame frame in _frames)
                totalFrames += frame.Delay / tick;

            // The movi list holds its own 4-byte tag plus, for every AVI frame, an 8-byte chunk
            // header and the pixels. Each idx1 entry is 16 bytes.
            int moviSize = 4 + totalFrames * (8 + frameBytes);
            int idx1Size = 16 * totalFrames;
            using (BinaryWriter w = new BinaryWriter(File.Create(fileName)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size covers "AVI " (4 bytes), the hdrl list (8 + 192), movi and idx1.
                // The 192 is "hdrl" (4) + avih (8 + 56) + the strl list (8 + 116). The 116 is
                // "strl" (4) + strh (8 + 56) + strf (8 + 40).
                w.Write(4 + (8 + 192) + (8 + moviSize) + (8 + idx1Size));
                w.Write(Encoding.ASCII.GetBytes("AVI LIST"));
                w.Write(192);
                w.Write(Encoding.ASCII.GetBytes("hdrlavih"));
                w.Write(56);
                // A tick of 10 hundredths gives 100000 microseconds per frame.
                w.Write(tick * 10000);                      // dwMicroSecPerFrame
                // Bytes per frame times 100 / tick frames per second.
                w.Write(frameBytes * 100 / tick);           // dwMaxBytesPerSec
                w.Write(0);                                 // dwPaddingGranularity
                w.Write(0x10);                              // dwFlags: AVIF_HASINDEX
                w.Write(totalFrames);
                w.Write(0);                                 // dwInitialFrames
                w.Write(1);                                 // dwStreams
                w.Write(frameBytes);                        // dwSuggestedBufferSize
                w.Write(size.Width);
                w.Write(size.Height);
                w.Write(new byte[16]);                      // dwReserved
                w.Write(Encoding.ASCII.GetBytes("LIST"));
                w.Write(116);
                w.Write(Encoding.ASCII.GetBytes("strlstrh"));
                w.Write(56);
                w.Write(Encoding.ASCII.GetBytes("vidsDIB "));
                w.Write(0);                                 // dwFlags
                w.Write(0);                                 // wPriority, wLanguage
                w.Write(0);                                 // dwInitialFrames
                w.Write(tick);                              // dwScale
                w.Write(100);                               // dwRate: dwRate / dwScale = кадров в секунду
                w.Write(0);                                 // dwStart
                w.Write(totalFrames);                       // dwLength
                w.Write(frameBytes);                        // dwSuggestedBufferSize
                w.Write(-1);                                // dwQuality
                w.Write(frameBytes);                        // dwSampleSize
                w.Write((short)0);                          // rcFrame
                w.Write((short)0);
                w.Write((short)size.Width);
                w.Write((short)size.Height);
                w.Write(Encoding.ASCII.GetBytes("strf"));
                w.Write(40);
                w.Write(40);                                // BITMAPINFOHEADER: biSize
                w.Write(size.Width);
                w.Write(size.Height);                       // положительная высота: строки снизу вверх
                w.Write((short)1);                          // biPlanes
                w.Write((short)24);                         // biBitCount
                w.Write(0);                                 // biCompression: BI_RGB
                w.Write(frameBytes);                        // biSizeImage
                w.Write(new byte[16]);                      // biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant
                w.Write(Encoding.ASCII.GetBytes("LIST"));
                w.Write(moviSize);
                w.Write(Encoding.ASCII.GetBytes("movi"));

                // One pixel buffer is reused for every frame. The padding bytes at the end of each
                // row are never written, so they stay zero.
                byte[] pixels = new byte[frameBytes];
                for (int frameIndex = 0; frameIndex < _frames.Count; frameIndex++)
                {
                    using (Bitmap canvas = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(canvas))
                        using (Image image = GetVisualImage(frameIndex))
                        {
                            // 24-bit output has no alpha, so areas that are transparent in the GIF
                            // come out black.
                            g.Clear(Color.Black);
                            g.DrawImage(image, 0, 0, image.Width, image.Height);
                        }
                        BitmapData data = canvas.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                        // The rows are copied bottom row first, matching the positive biHeight:
                        // for a height of 80, canvas row 79 becomes buffer row 0. Only Width * 3
                        // bytes per row are copied, because the canvas stride may differ from the
                        // DIB stride.
                        for (int y = 0; y < size.Height; y++)
                            Marshal.Copy(data.Scan0 + (size.Height - 1 - y) * data.Stride, pixels, y * stride, size.Width * 3);
                        canvas.UnlockBits(data);
                    }
                    // A GIF frame with delay 30 and tick 10 becomes three identical '00db' chunks.
                    for (int i = _frames[frameIndex].Delay / tick; i > 0; i--)
                    {
                        w.Write(Encoding.ASCII.GetBytes("00db"));
                        w.Write(frameBytes);
                        w.Write(pixels);
                    }
                }

                w.Write(Encoding.ASCII.GetBytes("idx1"));
                w.Write(idx1Size);
                // Every chunk has the same size, so the i-th chunk starts at 4 + i * (8 +
                // frameBytes). The 4 skips the 'movi' tag. All entries are flagged as key frames
                // because the frames are uncompressed.
                for (int i = 0; i < totalFrames; i++)
                {
                    w.Write(Encoding.ASCII.GetBytes("00db"));
                    w.Write(0x10);                          // AVIIF_KEYFRAME
                    w.Write(4 + i * (8 + frameBytes));      // смещение от начала данных 'movi'
                    w.Write(frameBytes);
                }
            }

            Cursor.Current = Cursors.Default;
        }

        private static int GreatestCommonDivisor(int a, int b)
        {
            // This is Euclid's algorithm. For (20, 30) the pairs run (30, 20), (20, 10), (10, 0),
            // so the result is 10.
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            return a;
        }

        private string ExportFolder()
        {
            // An unsaved GIF has no folder of its own, so exports start in the default GIF folder.
            if (_filename == _newAnimatedGifName || string.IsNullOrEmpty(_filename))
                return AnimatedGifsFolder();
            return Path.GetDirectoryName(_filename);
        }

        private string AskExportFileName(string fileName, string filter)
        {
            using (FileDialogs.SaveFileDialog sfd = new FileDialogs.SaveFileDialog())
            {
                sfd.FileName = fileName;
                sfd.Filter = filter;
                sfd.RestoreDirectory = true;
                sfd.InitialDirectory = ExportFolder();
                if (sfd.ShowDialog() != DialogResult.OK)
                    return null;
                // TestReadOnly returns true when the file is writable. An existing read-only
                // target gets a warning and null, so the caller writes nothing.
                if (File.Exists(sfd.FileName) && !TestReadOnly(sfd.FileName))
                {
                    MessageBox.Show("Файл " + sfd.FileName + " только для чтения.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return null;
                }
                return sfd.FileName;
            }
        }
        #endregion

        #region Редактирование кадра и субтитры
        /// <summary>
        /// Открывает файл изображения выделенного кадра во внешнем графическом редакторе; измененный файл
        /// перечитывается через _imageFileWatcher (ImageFile_Changed)
        /// </summary>
        private void tsbtnEditImage_Click(object sender, EventArgs e)
        {
            if (lstImages.SelectedItems.Count == 0)
                return;

            int frameIndex = _itemsSelectedIndex[_itemsSelectedIndex.Count - 1];
            // The path is quoted so that spaces in it reach Paint as one argument.
            Process.Start("mspaint.exe", "\"" + _frames[frameIndex].ImageInfo.ImageFile + "\"");
        }

        private void tsbtnWriteSubtitle_Click(object sender, EventArgs e)
        {
            if (lstImages.SelectedItems.Count == 0)
                return;

            // The dialog is prefilled with the subtitle of the first selected frame. A null answer
            // leaves every frame unchanged.
            string text = TextInputForm.Ask(this, AppSettings.AppTitle, "Текст субтитра для выделенных кадров (пустой текст удаляет субтитр):",
                _frames[lstImages.SelectedIndices[0]].Subtitle);
            if (text != null)
                WriteSubtitle(text);
        }

        private void WriteSubtitle(string text)
        {
            foreach (int frameIndex in lstImages.SelectedIndices)
            {
                // An empty text is stored as null, which removes the subtitle from every selected
                // frame.
                _frames[frameIndex].Subtitle = string.IsNullOrEmpty(text) ? null : text;
            }
            // The frames are marked dirty before the subtitle list is refreshed and the current
            // frame is redrawn with its new subtitle.
            SetDirty();
            RefreshSubtitles();
            DisplaySelectedFrame();
        }
        #endregion

        private void tsmiAbout_Click(object sender, EventArgs e)
        {
            using (AboutForm about = new AboutForm())
            {
                about.ShowDialog(this);
            }
        }
    }
}
