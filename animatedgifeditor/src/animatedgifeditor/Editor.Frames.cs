/*
 * Manages the editor's frame list: it imports frames from image files or from a WPF frame, keeps
 * two parallel lists in step and rebuilds the frame list view from them. Each entry in _frames
 * holds the image written to the GIF, which after the first frame is often only the difference
 * from the previous picture. The matching entry in _images holds the full visual picture. Insert,
 * move and refresh operations must keep both lists at the same indexes, and they rewrite frame
 * files whenever a neighbour changes. Saving, backup, progress reporting, display mode and the
 * repetitions combo also live here and share _filename, _dirty and the selection state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Media;
using System.Threading;
using System.Security.Principal;
using FileDialogs;
using gifengine;
using animatedgifrecorder;

namespace animatedgifeditor
{
    public partial class Editor : Form
    {
        #region Вспомогательная функция конвертации BitmapFrame
        /// <summary>
        /// Вспомогательная функция конвертации BitmapFrame в System.Drawing.Bitmap
        /// </summary>
        /// <param name="bitmapsource"></param>
        /// <returns></returns>
        private Bitmap BitmapFromSource(System.Windows.Media.Imaging.BitmapFrame bitmapsource)
        {
            // Encodes the WPF frame as a one-frame TIFF in a temporary file, then loads that file
            // back as a System.Drawing bitmap.
            Bitmap bitmap = null;
            System.Windows.Media.Imaging.BitmapEncoder enc = new System.Windows.Media.Imaging.TiffBitmapEncoder();
            enc.Frames.Add(bitmapsource);

            // The using block closes the stream before Helper.LoadBitmap reads the file, so the
            // loader sees a complete TIFF.
            var tempFile = Helper.TempFileName();
            using (var stream = File.Create(tempFile))
            {
                enc.Save(stream);
            }

            bitmap = Helper.LoadBitmap(tempFile);

            // A failed delete is ignored; the bitmap has already been loaded, so only a stray
            // temporary file can remain.
            try { File.Delete(tempFile); }
            catch { }

            return bitmap;
        }
        #endregion

        /// <summary>
        /// Appends the frames of one image file to images, each copied as a non-indexed image with
        /// its delay, then disposes the source image.
        /// </summary>
        private void AddImagesFromFile(string path, ref List<SimplifiedGifFrame> images)
        {
            var img = Helper.LoadBitmap(path);
            // If Helper.LoadBitmap yields null, the user sees the path in an error box and nothing
            // is added.
            if (img == null)
            {
                MessageBox.Show("Неверное изображение '" + path + "'!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Only the first frame dimension is used; for a GIF this is the time dimension that
            // holds the animation frames.
            FrameDimension fd = new FrameDimension(img.FrameDimensionsList[0]);

            var frameCount = img.GetFrameCount(fd);

            if (frameCount > 1)
            {
                // The frame-delay property stores one 4-byte integer per frame, so frame i reads
                // its delay from byte offset 4*i. For example, frame 2 reads bytes 8 to 11.
                var times = img.GetPropertyItem(Helper.PropertyTagFrameDelay).Value;
                for (int i = 0; i < frameCount; i++)
                {
                    img.SelectActiveFrame(fd, i);

                    var frameDelay = BitConverter.ToInt32(times, 4 * i);
                    // Frames with a zero or negative delay are dropped and never reach the list.
                    if (frameDelay > 0)
                    {
                        images.Add(new SimplifiedGifFrame(img.CreateNonIndexedImage(), frameDelay));
                    }
                }
            }
            else
            {
                // A still image becomes a single frame with a delay of 10 hundredths, which is 0.1
                // second.
                images.Add(new SimplifiedGifFrame(img.CreateNonIndexedImage(), 10));
            }
            img.Dispose();
        }

        /// <summary>
        /// Inserts a batch of frames after the last selected row (or at the start when nothing is
        /// selected). The first image is stored whole and each later one as its difference from the
        /// image before it in the batch.
        /// </summary>
        private void AddFrames(List<SimplifiedGifFrame> images)
        {
            if (images.Count == 0) return;
            Cursor.Current = Cursors.WaitCursor;

            int indexOfLastSelectedFrame = -1;

            if (lstImages.SelectedItems.Count > 0)
            {
                // The last entry in SelectedItems is taken as the insertion anchor; -1 means
                // insert at the front.
                indexOfLastSelectedFrame = lstImages.SelectedItems[lstImages.SelectedItems.Count - 1].Index;
            }

            // The frame that will follow the inserted block stored its picture relative to its old
            // predecessor. Writing it out in full first keeps it correct next to its new
            // neighbour.
            if (indexOfLastSelectedFrame < _frames.Count - 1)
            {
                UseFullImageForFrame(indexOfLastSelectedFrame + 1);
            }

            var index = 0;

            var tColor = animatedgifrecorder.AppSettings.TransparentColor;

            foreach (var img in images)
            {
                // index still advances for skipped zero-delay images, so images[index - 1] always
                // refers to the image just before the current one in the input list.
                if (img.Delay > 0)
                {
                    if (index == 0)
                    {
                        // The first image has no predecessor inside the batch, so its full bitmap
                        // is used both as the frame image and as the visual image.
                        LoadImageAsFrame(new Bitmap(img.Image), indexOfLastSelectedFrame + index, DisposalMethod.DoNotDispose, tColor, img.Delay);
                    }
                    else
                    {
                        var previousImage = new Bitmap(images[index - 1].Image);
                        var currentImage = new Bitmap(img.Image);
                        // Subtract builds the frame image from the previous and current bitmaps,
                        // using tColor as the transparent colour. The full current bitmap is
                        // passed separately as the visual image.
                        var imageForFrame = previousImage.Subtract(currentImage, tColor);

                        LoadImageAsFrame(imageForFrame, new Bitmap(img.Image), indexOfLastSelectedFrame + index, DisposalMethod.DoNotDispose, tColor, img.Delay);
                        // The six-argument overload takes its own copies through
                        // CreateFrameImageInfo and CreateImageInfo before these temporaries are
                        // disposed here.
                        previousImage.Dispose();
                        currentImage.Dispose();
                        imageForFrame.Dispose();
                    }
                }

                index++;
            }

            RefreshListOfFrames();
            // After the rebuild, the row just after the anchor is selected and scrolled into view.
            // With anchor -1 this is row 0.
            lstImages.Items[indexOfLastSelectedFrame + 1].Selected = true;
            lstImages.SelectedItems[0].EnsureVisible();
            lstImages.SelectedItems[0].Focused = true;
            // SetDirty marks the document as changed; the cursor is restored only after the list
            // is rebuilt.
            SetDirty();

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Заменяет изображение файла кадра на полное визуальное изображение во избежание проблемы прозрачности
        /// </summary>
        /// <param name="frameIndex"></param>
        private void UseFullImageForFrame(int frameIndex)
        {
            // Clearing IndexedImageFile drops the frame's cached indexed form, so it has to be
            // produced again from the rewritten ImageFile.
            var frame = _frames[frameIndex];

            frame.IndexedImageFile = null;

            // Any failure while composing or saving is swallowed. In that case the frame keeps its
            // old image file, but its indexed file reference is already cleared.
            try
            {
                using (var imageVisual = GetVisualImageWithoutSubtitle(frameIndex))
                    imageVisual.Save(frame.ImageInfo.ImageFile);
            }
            catch { }
        }

        /// <summary>
        /// Loads an image file and inserts all of its frames after the last selected row, using the
        /// Replace disposal method and a fixed delay of 10 hundredths.
        /// </summary>
        private void LoadImageAsFrame(string path)
        {
            Cursor.Current = Cursors.WaitCursor;

            int indexOfLastSelectedFrame = -1;

            Image img = Helper.LoadBitmap(path);
            if (img == null)
            {
                MessageBox.Show("Неверное изображение!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            List<Image> images = new List<Image>();

            System.Drawing.Imaging.FrameDimension fd = new System.Drawing.Imaging.FrameDimension(img.FrameDimensionsList[0]);

            int frameCount = img.GetFrameCount(fd);

            if (frameCount > 1)
            {
                // Frames are collected in reverse order because each one is later inserted at the
                // same position. For frames A, B and C, inserting C, then B, then A after the
                // anchor leaves A, B, C in their original order.
                for (int i = frameCount - 1; i >= 0; i--)
                {
                    img.SelectActiveFrame(fd, i);
                    images.Add(img.CreateNonIndexedImage());
                }
            }
            else
            {
                images.Add(img.CreateNonIndexedImage());
            }
            // The source image can be disposed here because every frame was copied into a
            // non-indexed image first.
            img.Dispose();

            if (lstImages.SelectedItems.Count > 0)
            {
                indexOfLastSelectedFrame = lstImages.SelectedItems[lstImages.SelectedItems.Count - 1].Index;
            }

            // indexOfLastSelectedFrame stays fixed during the loop, so all frames go in directly
            // after the same anchor.
            foreach (Image image in images)
            {
                // The transparent colour is taken from the last selected frame; with nothing
                // selected (index -1) the frame gets none.
                LoadImageAsFrame(image, indexOfLastSelectedFrame, DisposalMethod.Replace, (indexOfLastSelectedFrame == -1) ? Color.Empty : _frames[indexOfLastSelectedFrame].TransparentColour, 10);
            }

            RefreshListOfFrames();
            lstImages.Items[indexOfLastSelectedFrame + 1].Selected = true;
            lstImages.SelectedItems[0].EnsureVisible();
            lstImages.SelectedItems[0].Focused = true;
            SetDirty();

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Загружает изображения в GIF
        /// </summary>
        /// <param name="imageForFrame">Изображение для файла кадра</param>
        /// <param name="imageVisual">Визуальное изображение кадра</param>
        /// <param name="indexOfLastSelectedFrame"></param>
        /// <param name="disposalMethod"></param>
        /// <param name="transparentColor"></param>
        /// <param name="delay">in hundredths of a second</param>
        private void LoadImageAsFrame(Image imageForFrame, Image imageVisual, int indexOfLastSelectedFrame, DisposalMethod disposalMethod, Color transparentColor, int delay)
        {
            // Frames larger than the first frame's visual size are scaled down to that size.
            // Smaller frames are left as they are, and this check runs only while a row is
            // selected.
            if (_frames.Count > 0)
            {
                if (lstImages.SelectedItems.Count > 0)
                {
                    // An empty ImageSize makes the code call GetVisualImage(0) only for what it
                    // does on the way. Its bitmap is disposed at once, and ImageSize is read only
                    // after that call.
                    if (_images[0].ImageSize == Size.Empty)
                    {
                        GetVisualImage(0).Dispose();
                    }

                    if ((imageForFrame.Width > _images[0].ImageSize.Width) || (imageForFrame.Height > _images[0].ImageSize.Height))
                    {
                        // Both the frame image and the visual image are scaled to the same size,
                        // and the originals are disposed. A new Bitmap copy is taken so that the
                        // scaled image can be released.
                        var newImg = animatedgifrecorder.BitmapOperations.ResizeImage(imageForFrame, new Size(_images[0].ImageSize.Width, _images[0].ImageSize.Height), true);
                        imageForFrame.Dispose();
                        imageForFrame = new Bitmap(newImg);
                        newImg.Dispose();

                        newImg = animatedgifrecorder.BitmapOperations.ResizeImage(imageVisual, new Size(_images[0].ImageSize.Width, _images[0].ImageSize.Height), true);
                        imageVisual.Dispose();
                        imageVisual = new Bitmap(newImg);
                        newImg.Dispose();
                    }
                }
            }
            else
            {
                // For the first frame, the form's client area is sized to fit it. Width is the
                // splitter distance plus the splitter width plus the image width. Height is the
                // toolbar and status strip heights plus the image height.
                int width = splitContainer1.SplitterDistance + splitContainer1.SplitterWidth + imageForFrame.Width;
                int height = this.toolStrip1.Height + statusStrip.Height + imageForFrame.Height;
                this.ClientSize = new Size(width, height);
            }

            Frame frame = new Frame(CreateFrameImageInfo(imageForFrame));

            // A Replace frame inserted at the very front has no earlier frame to replace, so its
            // disposal is stored as NotSpecified.
            if ((indexOfLastSelectedFrame == -1) && (disposalMethod == DisposalMethod.Replace))
            {
                frame.DisposalMethod = DisposalMethod.NotSpecified;
            }
            else
            {
                frame.DisposalMethod = disposalMethod;
            }

            frame.TransparentColour = transparentColor;
            frame.Delay = delay;
            // Both lists are inserted at the same index, so _frames[i] and _images[i] always
            // describe the same frame.
            _frames.Insert(indexOfLastSelectedFrame + 1, frame);

            ImageInfo imageInfo = CreateImageInfo(imageVisual);
            _images.Insert(indexOfLastSelectedFrame + 1, imageInfo);
        }

        /// <summary>
        /// Same as the six-argument overload, but the visual image is a copy of imageForFrame taken
        /// before any resizing or subtraction. With DoNotDispose, the frame image may then be
        /// reduced to its difference from the frame before the insertion point.
        /// </summary>
        private void LoadImageAsFrame(Image imageForFrame, int indexOfLastSelectedFrame, DisposalMethod disposalMethod, Color transparentColor, int delay)
        {
            // The copy keeps the full picture for _images even after imageForFrame is replaced by
            // a scaled or subtracted bitmap below.
            Bitmap imageVisual = new Bitmap(imageForFrame);

            if (_frames.Count > 0)
            {
                if (lstImages.SelectedItems.Count > 0)
                {
                    // The size limit here is the first frame's composed visual image, read without
                    // its subtitle.
                    using (Bitmap img = GetVisualImageWithoutSubtitle(0))
                    {
                        if ((imageForFrame.Width > img.Width) || (imageForFrame.Height > img.Height))
                        {
                            var newImg = imageForFrame.ResizeImage(new Size(img.Width, img.Height), true);
                            imageForFrame.Dispose();
                            imageForFrame = new Bitmap(newImg);
                            newImg.Dispose();
                        }
                    }
                }
            }
            else
            {
                int width = splitContainer1.SplitterDistance + splitContainer1.SplitterWidth + imageForFrame.Width;
                int height = this.toolStrip1.Height + statusStrip.Height + imageForFrame.Height;
                this.ClientSize = new Size(width, height);
            }

            // A difference is taken only when both the new frame and the frame it follows use
            // DoNotDispose. Only then is the previous picture left on screen to show through the
            // transparent pixels.
            if ((indexOfLastSelectedFrame != -1) && (disposalMethod == DisposalMethod.DoNotDispose))
            {
                if (_frames[indexOfLastSelectedFrame].DisposalMethod == DisposalMethod.DoNotDispose)
                {
                    var imgPreviousVisual = GetVisualImageWithoutSubtitle(indexOfLastSelectedFrame);
                    // The previous frame's full visual image minus the new image, with
                    // transparentColor, becomes the stored frame image; the undiminished copy
                    // stays in imageVisual.
                    var img = imgPreviousVisual.Subtract((Bitmap)imageForFrame, transparentColor);
                    imageForFrame.Dispose();
                    imgPreviousVisual.Dispose();
                    imageForFrame = img;
                }
            }

            Frame frame = new Frame(CreateFrameImageInfo(imageForFrame));

            if ((indexOfLastSelectedFrame == -1) && (disposalMethod == DisposalMethod.Replace))
            {
                frame.DisposalMethod = DisposalMethod.NotSpecified;
            }
            else
            {
                frame.DisposalMethod = disposalMethod;
            }

            frame.TransparentColour = transparentColor;
            frame.Delay = delay;
            _frames.Insert(indexOfLastSelectedFrame + 1, frame);

            ImageInfo imageInfo = CreateImageInfo(imageVisual);
            // imageVisual is disposed as soon as CreateImageInfo has used it.
            imageVisual.Dispose();
            _images.Insert(indexOfLastSelectedFrame + 1, imageInfo);
        }

        /// <summary>
        /// Вычисляет накопленное время кадров проходом по всему списку
        /// </summary>
        private void CalculateCumulativeTime()
        {
            // Writes each row's start time into column 1. A row's start time is the sum of the
            // delays of all rows before it, converted from hundredths to seconds. The grand total
            // is stored in _duration.
            decimal cumulativeTime = 0m;

            foreach (ListViewItem item in lstImages.Items)
            {
                // Values with at most one decimal place are shown with exactly one, so 0 becomes
                // 0.0 and 0.5 stays 0.5. Values with more places keep them all, so 1.25 stays
                // 1.25.
                if (cumulativeTime == decimal.Round(cumulativeTime, 1))
                {
                    item.SubItems[1].Text = cumulativeTime.ToString("n1");
                }
                else
                {
                    item.SubItems[1].Text = cumulativeTime.ToString();
                }

                // The time is added after the row is written, so each row shows when its frame
                // starts, not when it ends. For example, delays of 10, 20 and 5 give rows 0.0, 0.1
                // and 0.3, with _duration 0.35.
                cumulativeTime += _frames[item.Index].Delay / 100m;
            }

            _duration = cumulativeTime;
        }

        /// <summary>
        /// Вычисляет накопленное время кадров, предшествующих указанному кадру
        /// </summary>
        private decimal CalculateCumulativeTime(int frameIndex)
        {
            // Sums the delays of the rows whose index is below frameIndex and returns the total in
            // seconds. With delays 10, 20, 5 and frameIndex 2, the result is 0.1 + 0.2 = 0.3.
            decimal cumulativeTime = 0m;

            foreach (ListViewItem item in lstImages.Items)
            {
                if (item.Index >= frameIndex)
                {
                    break;
                }

                cumulativeTime += _frames[item.Index].Delay / 100m;
            }

            return cumulativeTime;
        }

        /// <summary>
        /// Обновляет список кадров на основе списка _frames
        /// </summary>
        private void RefreshListOfFrames()
        {
            // Clear removes both the items and the columns, so the columns are recreated on every
            // refresh.
            lstImages.Clear();

            lstImages.View = View.Details;
            lstImages.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lstImages.FullRowSelect = true;
            lstImages.HideSelection = false;
            // The first column has width 0 and stays empty, because a ListViewItem puts its first
            // string there. This keeps the visible data starting at the time column.
            lstImages.Columns.Add("", 0, HorizontalAlignment.Left);
            lstImages.Columns.Add("Время", 8, HorizontalAlignment.Right);
            lstImages.Columns.Add("Задержка", 8, HorizontalAlignment.Right);
            lstImages.Columns.Add("Диспозиция", 8, HorizontalAlignment.Left);
            lstImages.Columns.Add("Субтитры", -2, HorizontalAlignment.Left);

            decimal cumulativeTime = 0m;

            foreach (Frame frame in _frames)
            {
                // Frames with a zero delay get no row and do not add to the running time or to
                // _duration.
                if (frame.Delay != 0)
                {
                    string[] li = new string[5];

                    if (cumulativeTime == decimal.Round(cumulativeTime, 1))
                    {
                        li[1] = cumulativeTime.ToString("n1");
                    }
                    else
                    {
                        li[1] = cumulativeTime.ToString();
                    }

                    // The delay column uses the same formatting as the time column: 20 hundredths
                    // shows as 0.2, 15 as 0.15.
                    if (frame.Delay / 100m == decimal.Round(frame.Delay / 100m, 1))
                    {
                        li[2] = (frame.Delay / 100m).ToString("n1");
                    }
                    else
                    {
                        li[2] = (frame.Delay / 100m).ToString();
                    }

                    li[3] = AcronymForDisposalMethod(frame.DisposalMethod);
                    li[4] = frame.Subtitle;

                    ListViewItem lvi = new ListViewItem(li);
                    lstImages.Items.Add(lvi);

                    cumulativeTime += frame.Delay / 100m;
                }
            }

            _duration = cumulativeTime;

            // Resizing by header text would widen the hidden first column, so its width is set
            // back to 0 afterwards. The disposal column is also hidden unless
            // _isDisposalMethodManaged is set.
            lstImages.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);

            lstImages.Columns[0].Width = 0;
            if (!_isDisposalMethodManaged)
            {
                lstImages.Columns[3].Width = 0;
            }
        }

        /// <summary>
        /// Возвращает аббревиатуру для способа обработки кадра
        /// </summary>
        private string AcronymForDisposalMethod(DisposalMethod disposalMethod)
        {
            // DoNotDispose maps to D, Replace to R and RestoreBackground to B. Any other value,
            // such as NotSpecified, gives an empty string.
            string reply = string.Empty;

            switch (disposalMethod)
            {
                case DisposalMethod.DoNotDispose:
                    reply = "D";
                    break;
                case DisposalMethod.Replace:
                    reply = "R";
                    break;
                case DisposalMethod.RestoreBackground:
                    reply = "B";
                    break;
            }

            return reply;
        }

        /// <summary>
        /// Освобождает поля объекта, освобождает память
        /// </summary>
        private void DisposeFrames()
        {
            // Each frame is disposed before the list is emptied. Afterwards _frames is an empty
            // list, not null.
            foreach (GifFrame frame in _frames)
            {
                frame.Dispose();
            }

            _frames.Clear();
        }

        /// <summary>
        /// Вывод диалога запроса сохранения изменений
        /// </summary>
        private DialogResult SaveChangesDialog()
        {
            string fileName = Path.GetFileName(_filename);

            // Yes runs the save and returns its result, OK or Cancel. No and Cancel are returned
            // unchanged, so callers treat only Cancel as abort.
            DialogResult result = MessageBox.Show("Хотите сохранить изменения в '" + fileName + "'?", AppSettings.AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                result = SaveFile();
            }

            return result;
        }

        /// <summary>
        /// Сохраняет файл
        /// </summary>
        private DialogResult SaveFile()
        {
            DialogResult result = DialogResult.OK;

            // An empty frame list is reported and returned as Cancel, so a pending new, open or
            // close waiting on this result stops too.
            if (_frames.Count == 0)
            {
                MessageBox.Show("Нечего сохранять!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return DialogResult.Cancel;
            }

            // A document that still has the placeholder name asks for a target path. An already
            // named document is backed up and then written over in place.
            if (_filename == _newAnimatedGifName)
            {
                using (FileDialogs.SaveFileDialog saveFileDialog1 = new FileDialogs.SaveFileDialog())
                {
                    saveFileDialog1.FileName = _filename;

                    saveFileDialog1.Filter = "GIF Files (*.gif)|*.gif";

                    saveFileDialog1.RestoreDirectory = true;

                    saveFileDialog1.InitialDirectory = AnimatedGifsFolder();

                    result = saveFileDialog1.ShowDialog();

                    if (result == DialogResult.OK)
                    {
                        string filename = saveFileDialog1.FileName;

                        string lastSaveFolder = Path.GetDirectoryName(saveFileDialog1.FileName);

                        // The chosen folder is stored as the last used GIF folder whenever it
                        // differs from the saved value.
                        if (lastSaveFolder != AppSettings.AnimatedGifLastUsedFolder)
                        {
                            AppSettings.AnimatedGifLastUsedFolder = lastSaveFolder;
                        }

                        if (File.Exists(filename))
                        {
                            // If TestReadOnly returns false for an existing target, the save is
                            // cancelled before anything is written.
                            if (TestReadOnly(filename) == false)
                            {
                                return DialogResult.Cancel;
                            }
                        }

                        // Any failure in the string overload turns the dialog's OK into Cancel.
                        if (SaveFile(filename) == false)
                        {
                            result = DialogResult.Cancel;
                        }
                    }
                }
            }
            else
            {
                // The backup is taken before the read-only check, so a copy may be made even when
                // the save is then cancelled.
                _lastCopyOfFile = BackupFile(_filename);

                if (TestReadOnly(_filename) == false)
                {
                    return DialogResult.Cancel;
                }

                if (SaveFile(_filename) == false)
                {
                    result = DialogResult.Cancel;
                }
            }

            return result;
        }

        /// <summary>
        /// Сохраняет файл с учетом указанного файла назначения
        /// </summary>
        /// <param name="filename"></param>
        private bool SaveFile(string filename)
        {
            // An empty path or a missing target directory returns false without any message.
            if (string.IsNullOrEmpty(filename)) return false;

            if (!Directory.Exists(Path.GetDirectoryName(filename))) return false;

            try
            {
                EncodeGif(filename, _frames);
            }
            catch (Exception ex)
            {
                // An exception from EncodeGif is shown to the user and reported as false, leaving
                // _filename unchanged.
                MessageBox.Show("Ошибка при кодировании gif:\r\n" + ex.Message, AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // _filename and the title are updated only after EncodeGif returns without an
            // exception.
            _filename = filename;

            UpdateTitle();
            return true;
        }

        /// <summary>
        /// Сдвигает индикатор хода на одно деление. Если доходим до упора - увеличиваем правый конец шкалы.
        /// </summary>
        public void IncrementProgress(object sender)
        {
            // Если мы не в потоке интерфейса - обращение через Invoke.
            if (InvokeRequired)
            {
                // When called from another thread, the delegate is marshalled to the UI thread and
                // re-enters this method there, where InvokeRequired is false.
                MethodInvoker del = new MethodInvoker(() =>
                {
                    ProgressDelegate progressDelegate = new ProgressDelegate(IncrementProgress);
                    Invoke(progressDelegate, new object[] { sender });
                });

                Invoke(del);
                return;
            }

            // Перемещаем ползунок. Если упираемся в край, сдвигаем на ту же величину смещения
            // и правый конец.
            if (tspbProgress.Value >= tspbProgress.Maximum)
            {
                // When the bar is full, its Maximum grows by one Step before stepping. The bar
                // keeps moving however many steps arrive; with Step 1 and Maximum 10, the eleventh
                // call raises Maximum to 11.
                tspbProgress.Maximum += tspbProgress.Step;
            }
            tspbProgress.PerformStep();
        }

        private void IncrementEncodeProgress(object sender)
        {
            tspbProgress.PerformStep();

            // DoEvents lets the form process pending messages and repaint the bar between encoding
            // steps.
            System.Windows.Forms.Application.DoEvents();
        }

        private void GifSaved(object sender, EventArgs e)
        {
            // After a save, the document is clean. A pending open or close that was waiting for
            // this save then continues.
            _dirty = false;

            if (_isFileOpenOperation)
            {
                OpenFile();
            }
            else if (_isCloseOperation)
            {
                Close();
            }
            else if (!string.IsNullOrEmpty(_filename) && (_filename != _newAnimatedGifName))
            {
                // For a real file name, the file watchers are recreated and the saved GIF is
                // loaded as the current animation. For the placeholder name, no animation is kept.
                CreateFileWatchers();
                _animatedImage = Helper.LoadBitmap(_filename);
            }
            else
            {
                _animatedImage = null;
            }


            // progressTimer is restarted on every completion path here, as it is in
            // GifStreamCompleted and GifEncoder_Failed.
            progressTimer.Start();
        }

        private void GifStreamCompleted(object sender, EventArgs e)
        {
            // The encoded GIF in _outputStream is loaded as the animation. The picture box gets a
            // clone, so the two bitmaps can be disposed independently.
            _animatedImage = new Bitmap(_outputStream);

            if (_animatedImage != null)
            {
                Image img = pictureBox1.Image;
                pictureBox1.Image = (Image)_animatedImage.Clone();
                // The previous picture is disposed only after the box already shows the new one.
                if (img != null) img.Dispose();
                // Clearing the selection and frame values leaves the editor showing the whole
                // animation rather than one frame.
                lstImages.SelectedItems.Clear();
                ResetFrameValues();
            }

            progressTimer.Start();
        }

        private void GifEncoder_Failed(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // The failure message includes the exception's message and source.
            MessageBox.Show("Ошибка при кодировании gif:\r\n" + e.Exception.Message + "\r\nв " + e.Exception.Source, AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            progressTimer.Start();
        }

        /// <summary>
        /// Создает резервную копию файла
        /// </summary>
        /// <param name="fileName">путь к файлу, который надо сохранить в папку Backup</param>
        /// <returns>Возвращает имя создаваемой копии файла в папке Backup</returns>
        private string BackupFile(string fileName)
        {
            // Any error is swallowed. reply is set before the copy, so the returned name can point
            // to a copy that was never made.
            string reply = string.Empty;
            try
            {
                string backupDirectory = Path.Combine(AnimatedGifsFolder(), "Backup");
                if (!Directory.Exists(backupDirectory))
                {
                    Directory.CreateDirectory(backupDirectory);
                }

                // The backup name is the original file name plus a suffix of two-digit year,
                // month, day, hour and minute. Because of this, only the first backup within the
                // same minute is kept.
                reply = Path.Combine(backupDirectory, Path.GetFileName(fileName) + "." + DateTime.Now.ToString("yyMMddHHmm"));

                if (!File.Exists(reply))
                {
                    File.Copy(fileName, reply);
                }
            }
            catch { }

            return reply;
        }

        /// <summary>
        /// Меняет способ отображения кадров
        /// </summary>
        private void ChangeFrameShowMode()
        {
            // Toggles between showing the stored frame image (the difference) and the composed
            // full picture. The two menu items and the toolbar icon are kept in step, and then the
            // view is redrawn.
            _displayDifference = !_displayDifference;

            tsmiDifference.Checked = _displayDifference;
            tsmiDisplayImage.Checked = !_displayDifference;
            tsddbDisplayImage.Image = _displayDifference ? Properties.Resources.film32dif : Properties.Resources.film32;

            DisplaySelectedFrame();
        }

        /// <summary>
        /// Отображает выделенный кадр
        /// </summary>
        private void DisplaySelectedFrame()
        {
            Cursor.Current = Cursors.WaitCursor;

            // With no selection this returns before the cursor is reset, and the picture box keeps
            // what it showed.
            if (lstImages.SelectedItems.Count == 0)
            {
                return;
            }

            Image img = pictureBox1.Image;

            if (_displayDifference)
            {
                // The frame shown is the last index in _itemsSelectedIndex. In difference mode its
                // stored image file is loaded as it is; otherwise the full visual image is
                // composed.
                pictureBox1.Image = Helper.LoadBitmap(_frames[_itemsSelectedIndex[_itemsSelectedIndex.Count - 1]].ImageInfo.ImageFile);
            }
            else
            {
                pictureBox1.Image = GetVisualImage(_itemsSelectedIndex[_itemsSelectedIndex.Count - 1]);
            }

            if (img != null) img.Dispose();

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Переносит кадр с одной позиции на другую
        /// </summary>
        /// <param name="oldIndex"></param>
        /// <param name="newIndex"></param>
        private void MoveFrame(int oldIndex, int newIndex)
        {
            // The list view row, the entry in _images and the entry in _frames are all moved from
            // oldIndex to newIndex, keeping the parallel lists aligned.
            var item = lstImages.Items[oldIndex];
            lstImages.Items.RemoveAt(oldIndex);
            lstImages.Items.Insert(newIndex, item);

            //Сдвигаем "визуальные" изображения для кадров
            var imageInfo = _images[oldIndex];
            // The visual image is composed while the frame is still in its old place and written
            // into its own file. This way it no longer depends on its old neighbours.
            var imageVisual = GetVisualImageWithoutSubtitle(oldIndex);
            _images.RemoveAt(oldIndex);
            imageVisual.Save(imageInfo.ImageFile);
            imageVisual.Dispose();
            _images.Insert(newIndex, imageInfo);

            //Сдвигаем сами кадры
            if (oldIndex + 1 < _frames.Count)
            {
                // The cached indexed form is cleared for the frame that followed the old position,
                // for the moved frame, and for the frame that now follows the new position. Each
                // of these has a new predecessor.
                _frames[oldIndex + 1].IndexedImageFile = null;
            }

            var frame = _frames[oldIndex];
            frame.IndexedImageFile = null;
            _frames.RemoveAt(oldIndex);
            _frames.Insert(newIndex, frame);

            if (newIndex + 1 < _frames.Count)
            {
                _frames[newIndex + 1].IndexedImageFile = null;
            }

            //Если новое положение в начале, сохраняем его на диск целиком
            //иначе берем разность, вычитая текущий кадр из предыдущего
            Bitmap img = null;

            // At position 0 there is no predecessor, so the full picture is stored.
            if (newIndex == 0)
            {
                img = GetVisualImageWithoutSubtitle(newIndex);
            }
            else
            {
                // Elsewhere, a difference against the new predecessor is stored only if that
                // predecessor uses DoNotDispose and the moved frame has a transparent colour.
                // Otherwise the full picture is stored.
                if ((_frames[newIndex - 1].DisposalMethod == DisposalMethod.DoNotDispose) && (frame.TransparentColour != Color.Empty))
                {
                    var imgPreviousVisual = GetVisualImageWithoutSubtitle(newIndex - 1);
                    var imgThisVisual = GetVisualImageWithoutSubtitle(newIndex);
                    img = animatedgifrecorder.BitmapOperations.Subtract(imgPreviousVisual, imgThisVisual, frame.TransparentColour);
                    imgPreviousVisual.Dispose();
                    imgThisVisual.Dispose();
                }
                else
                {
                    img = GetVisualImageWithoutSubtitle(newIndex);
                }
            }

            if (img != null)
            {
                ReplaceFrameImage(frame, img);
                img.Dispose();
            }

            //Чтобы перемещенное изображение в раннем кадре не было закрашено
            UseFullImageForFrame(oldIndex);
            if (Math.Max(oldIndex, newIndex) + 1 < _frames.Count) UseFullImageForFrame(Math.Max(oldIndex, newIndex) + 1);
        }

        /// <summary>
        /// Считывает информацию о кадре в элементы управления
        /// </summary>
        private void RefreshFrameInfo()
        {
            // _frameChanging is raised while the delay and disposal controls are filled, and it is
            // lowered before SetControlsEnable runs.
            _frameChanging = true;

            if (lstImages.SelectedItems.Count == 1)
            {
                GifFrame frame = _frames[lstImages.SelectedIndices[0]];

                // The delay is shown in seconds with just enough decimals. A delay of 20 gives 0.2
                // with one place; 15 gives 0.15 with two places.
                decimal duration = decimal.Round(frame.Delay / 100m, 2);
                if (duration == decimal.Round(duration, 1))
                {
                    tsnudDelay.NumericUpDown.DecimalPlaces = 1;
                }
                else
                {
                    tsnudDelay.NumericUpDown.DecimalPlaces = 2;
                }
                tsnudDelay.Value = duration;

                tscboDisposalMethod.ComboBox.SelectedValue = frame.DisposalMethod;
            }
            else
            {
                // With several rows selected, or none, SummarizeValues fills the controls instead
                // of a single frame's values.
                SummarizeValues();
            }

            DisplaySelectedFrame();

            _frameChanging = false;

            SetControlsEnable();
        }

        private void OpenFile()
        {
            // The flag is cleared first, so a later GifSaved does not open the dialog again.
            _isFileOpenOperation = false;

            using (FileDialogs.OpenFileDialog openFileDialog1 = new FileDialogs.OpenFileDialog())
            {
                openFileDialog1.Filter = "GIF Files (*.gif)|*.gif";

                openFileDialog1.RestoreDirectory = true;

                openFileDialog1.InitialDirectory = AnimatedGifsFolder();

                DialogResult result = openFileDialog1.ShowDialog();

                if (result == DialogResult.OK)
                {
                    if (File.Exists(openFileDialog1.FileName))
                    {
                        // A path that does not exist after the dialog closes is reported rather
                        // than loaded.
                        LoadGif(openFileDialog1.FileName);
                    }
                    else
                    {
                        MessageBox.Show("Файл " + openFileDialog1.FileName + " не существует!");
                    }
                }
            }
        }

        /// <summary>
        /// Устанавливает (де)доступность элементов управления
        /// </summary>
        private void SetControlsEnable()
        {
            // Save As, display mode, export and AVI conversion need at least one row. Save also
            // needs unsaved changes, and Show Animation needs two rows.
            tsmiConvertToAvi.Enabled = tsbtnSaveAs.Enabled = tsddbDisplayImage.Enabled = tsddbExport.Enabled = lstImages.Items.Count > 0;

            tsbtnSave.Enabled = (_dirty && lstImages.Items.Count > 0);

            tsbtnShowAnimation.Enabled = lstImages.Items.Count > 1;

            // Per-frame commands such as delete, edit and export of the selection need at least
            // one selected row.
            tsbtnDeleteImage.Enabled = tsmiImage.Enabled = tsbtnEditImage.Enabled = tsmiImageWithStart.Enabled =
                tsmiImageWithStop.Enabled = tsmiSelectedToFolder.Enabled = tsmiSelectedToNewGif.Enabled = lstImages.SelectedItems.Count > 0;

            tsbtnAddImage.Enabled = !string.IsNullOrEmpty(_filename);

            // Subtitle styling needs the document to exist on disk, not just have a name.
            tsmiStyleSubtitles.Enabled = ((!string.IsNullOrEmpty(_filename)) && File.Exists(_filename));
        }

        /// <summary>
        /// Создать пустой GIF-файл
        /// </summary>
        private void NewEmpty()
        {
            // The reset stops only when there are unsaved frames and the user cancels or the save
            // fails.
            if (_dirty && (_frames.Count > 0) && (SaveChangesDialog() == DialogResult.Cancel)) return;

            // The old frames are disposed before _frames is replaced, so their resources are
            // released and not just left to collection.
            DisposeFrames();

            if (_animatedImageClone != null)
            {
                _animatedImageClone.Dispose();
                _animatedImageClone = null;
            }

            _gifImageFileClone = string.Empty;
            _images = new List<ImageInfo>();
            _frames = new List<Frame>();

            Image img = pictureBox1.Image;
            pictureBox1.Image = null;
            if (img != null) img.Dispose();
            ClearTempFolder();

            _itemsSelectedIndex = new List<int>();

            if (_imageFileWatcher != null)
            {
                _imageFileWatcher.Dispose();
                _imageFileWatcher = null;
            }

            // A collection is forced, and the code waits for finalizers, before the empty list and
            // values are rebuilt.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            RefreshListOfFrames();
            ResetValues();
            // The placeholder name marks the document as new, so the next save asks for a path.
            _filename = _newAnimatedGifName;
            SetControlsEnable();
            UpdateTitle();
            _dirty = false;
            _lastCopyOfFile = string.Empty;
        }

        /// <summary>
        /// Заполняет комбобокс числа проигрышей анимации GIF
        /// </summary>
        private void PrepareGifRepetitionsCombo()
        {
            // The list order matters to GifRepetitions: index 0 is loop forever, index 1 is play
            // once with no repeat, and indexes 2 to 11 are the counts 1 to 10.
            tscboGifRepetitions.ComboBox.Items.Clear();
            tscboGifRepetitions.ComboBox.Items.AddRange(new string[] { "Зацикленно", "Без повтора", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" });
        }

        /// <summary>
        /// Число проигрышей анимации GIF
        /// </summary>
        private int GifRepetitions
        {
            get
            {
                int i = 0;
                // Index 0 gives 0 (endless loop), index 1 gives -1 (no repeat), and any other
                // index parses the shown text. For example, index 4 shows 3 and returns 3.
                switch (tscboGifRepetitions.ComboBox.SelectedIndex)
                {
                    case 0:
                        i = 0;
                        break;
                    case 1:
                        i = -1;
                        break;
                    default:
                        i = Int32.Parse(tscboGifRepetitions.ComboBox.Text);
                        break;
                }

                return i;
            }
            set
            {
                // -1 and 0 select the two named entries. Any other value is written as text, so 5
                // shows 5.
                switch (value)
                {
                    case -1:
                        tscboGifRepetitions.ComboBox.SelectedIndex = 1;
                        break;
                    case 0:
                        tscboGifRepetitions.ComboBox.SelectedIndex = 0;
                        break;
                    default:
                        tscboGifRepetitions.ComboBox.Text = value.ToString();
                        break;
                }
            }
        }
    }
}
