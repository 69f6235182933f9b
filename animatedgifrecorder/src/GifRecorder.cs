/*
 * Records a screen rectangle into an animated GIF using five BackgroundWorkers that StartRecording
 * launches together. They run concurrently as a pipeline: capture screenshots on a timer, save
 * changed ones as TIFF temp files with repeat counts, quantize each file to a palette, build GIF
 * frames that can carry only the pixels changed since an earlier frame, and encode into a
 * MemoryStream. The stages share static lists guarded by locks on the lists themselves. Each
 * consumer polls by index and stops when its producer's completion flag is set and it has drained
 * the list. The save dialog opens when capture ends, and the encoder waits for it before the bytes
 * are written to the chosen file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using gifengine;
using System.Threading;
using nQuant;

namespace animatedgifrecorder
{
    /// <summary>
    /// Holds all pipeline state in static fields, which each constructor resets, so the state of
    /// only one recording is held at a time.
    /// </summary>
    class GifRecorder
    {
        #region Description

        //Runtime logic:
        //
        //1. The order of threads' execution is: create screenshots -> save screenshots -> quantize screenshots -> prepare frames -> create GIF

        #endregion

        RecordArea _parentForm;

        #region Static variables
        
        /// <summary>
        /// The capture loop runs while this is true; StartRecording sets it before launching the
        /// workers, and StopRecording clears it.
        /// </summary>
        static bool _isRecording = false;
        /// <summary>
        /// Captured bitmaps with the milliseconds since the previous capture; the capture worker
        /// appends and the save worker reads, both under lock on this list.
        /// </summary>
        static List<ScreenshotInfo> _screenshots = new List<ScreenshotInfo>();
        /// <summary>
        /// Number of captures, recorded when the save stage completes just before the list is
        /// cleared.
        /// </summary>
        static int _screenshotsCount = 0;
        /// <summary>
        /// While set, the capture loop sleeps with its stopwatch stopped, so paused time is not
        /// added to the next capture's interval.
        /// </summary>
        static bool _isPause = false;
        
        /// <summary>
        /// Set in the capture worker's completion handler; it tells the save worker that no more
        /// screenshots will arrive.
        /// </summary>
        static bool _isBitmapsCreated = false;
        /// <summary>
        /// Set when the save stage completes; it ends the quantize loop once every file is taken
        /// and raises that worker's priority.
        /// </summary>
        static bool _isBitmapsSaved = false;
        /// <summary>
        /// Number of saved frame files, published when saving completes; it is the denominator for
        /// progress percent and remaining-time estimates, and stays 0 until then.
        /// </summary>
        static int _bitmapsCount = 0;
        
        /// <summary>
        /// Path chosen in the save dialog, or null if the dialog was cancelled or the existing file
        /// could not be deleted.
        /// </summary>
        static string _gifFile = null;
        static ProgressForm _progress = null;
        static int _progressCounter = 0;
        /// <summary>
        /// Times the encode worker, from its start to Finish; IncrementProgress uses it for the
        /// remaining-time estimate.
        /// </summary>
        static Stopwatch _watchEncoding = new Stopwatch();

        #endregion

        #region Static functions

        /// <summary>
        /// Resets the shared static state to empty lists, cleared flags and null references. Both
        /// constructors call it first, so a new recorder does not see lists or flags left over from
        /// an earlier recording.
        /// </summary>
        void InitializeStatic()
        {
            _isRecording = false;
            _screenshots = new List<ScreenshotInfo>();
            _screenshotsCount = 0;

            _animatedGifEncoder = new AnimatedGifEncoder();
            _isPause = false;
            _isBitmapsCreated = false;
            _isBitmapsSaved = false;
            _bitmapsCount = 0;

            _gifFile = null;
            _progress = null;
            _progressCounter = 0;
            _watchEncoding = new Stopwatch();
            _encodeBackgroundWorker = null;

            _fileStack = new List<string>();
            _outputStream = null;
            _bitmapIterations = new List<int>();

            _quantizerType = default(QuantizerType);
            _quantizedBitmaps = new List<Bitmap>();

            _frames = new List<GifFrame>();

            _isBitmapsQuantized = false;
            _isBitmapsPrepared = false;

            _isCancelled = false;
            _isFileDialogOpened = false;
        }

        /// <summary>
        /// Created inside the encode worker and set to null after Finish.
        /// </summary>
        static AnimatedGifEncoder _animatedGifEncoder;
        /// <summary>
        /// Kept in a field so Cancel can request cancellation; it stays null until StartRecording
        /// reaches CreateAnimatedGif, so Cancel needs StartRecording to have run first.
        /// </summary>
        BackgroundWorker _encodeBackgroundWorker;
        /// <summary>
        /// Palette size used when PrepareBitmaps quantizes diff images. The quantize worker
        /// overwrites it before adding any bitmap, and only on the Octree path; Photo quality
        /// leaves it at 256.
        /// </summary>
        int _colors = 256;

        /// <summary>
        /// A captured bitmap paired with the milliseconds since the previous capture; the first
        /// capture carries the nominal frame time instead.
        /// </summary>
        struct ScreenshotInfo
        {
            public Bitmap Bitmap;
            public long Interval;
            public ScreenshotInfo(Bitmap bitmap, long interval)
            {
                this.Bitmap = bitmap;
                this.Interval = interval;
            }
        }

        delegate void ParentFormDelegate(object sender);

        #endregion

        internal GifRecorder(RecordArea parentForm)
        {
            InitializeStatic();
            _parentForm = parentForm;
        }

        internal GifRecorder(RecordArea parentForm, Rectangle frame)
        {
            InitializeStatic();
            _parentForm = parentForm;
            this.Frame = frame;
        }

        /// <summary>
        /// DefaultValue is only metadata and does not initialise the property. FPS must be set to a
        /// non-zero value before StartRecording, because every stage divides by it and
        /// CreateBitmaps does so on the calling thread.
        /// </summary>
        [DefaultValue(10)]
        internal decimal FPS { get; set; }

        /// <summary>
        /// Photo selects the Wu quantizer. Every other value uses Octree, with Normal at 256
        /// colours (which Quantize clamps to 255) and each cN value at N colours.
        /// </summary>
        internal enum Quality
        {
            Photo,
            Normal,
            c128,
            c64,
            c32,
            c16,
            c8
        }

        [DefaultValue(Quality.Normal)]
        internal Quality RecorderQuality { get; set; }

        /// <summary>
        /// Screen rectangle that the capture worker grabs on every shot.
        /// </summary>
        internal Rectangle Frame { get; set; }

        /// <summary>
        /// Run start recording tasks
        /// </summary>
        internal void StartRecording()
        {
            // The flag is set before the workers start, so the capture loop does not exit on its
            // first check; the five workers then run side by side and coordinate only through the
            // shared lists and flags, with no call waiting on another.
            _isRecording = true;
            CreateBitmaps();
            SaveBitmaps();
            QuantizeBitmaps();
            PrepareBitmaps();
            CreateAnimatedGif();
        }

        /// <summary>
        /// Stop recording
        /// </summary>
        internal void StopRecording()
        {
            // Pause is cleared too, so a capture loop waiting in its pause loop gets out and then
            // sees _isRecording false.
            _isPause = false;
            _isRecording = false;
        }

        /// <summary>
        /// Cancel recording without saving image
        /// </summary>
        internal void CancelRecording()
        {
            // Every worker loop checks _isCancelled; Cancel also requests cancellation of the
            // encode worker, whose completion handler then closes the parent form.
            _isCancelled = true;
            StopRecording();
            Cancel();
        }

        /// <summary>
        /// Pause recording
        /// </summary>
        internal void PauseRecording()
        {
            _isPause = true;
        }

        internal void ContinueRecording()
        {
            _isPause = false;
        }

        /// <summary>
        /// Release screenshot, quantized and frame bitmaps
        /// </summary>
        internal void Release()
        {
            //Release screenshot bitmaps
            try
            {
                // Any exception thrown while disposing is swallowed, so the screenshot list is
                // still cleared and the progress form below is still hidden and disposed.
                foreach (var screenshot in _screenshots)
                {
                    if (screenshot.Bitmap != null)
                    {
                        screenshot.Bitmap.Dispose();
                    }
                }
                foreach (var bitmap in _quantizedBitmaps)
                {
                    if (bitmap != null)
                    {
                        bitmap.Dispose();
                    }
                }
                // A frame's image is released with DisposeImage before the frame itself is
                // disposed.
                foreach (var frame in _frames)
                {
                    if (frame != null)
                    {
                        frame.DisposeImage();
                        frame.Dispose();
                    }
                }
            }
            catch
            {
            }
            _screenshots.Clear();

            if (_progress != null)
            {
                _progress.Visible = false;
                _progress.Dispose();
            }
        }

        public void Cancel()
        {
            _encodeBackgroundWorker.CancelAsync();
        }

        #region Thread functions

        /// <summary>
        /// Perform task CreateBitmaps
        /// Runs in background and using timer to take screenshots by timer
        /// </summary>
        private void CreateBitmaps()
        {
            _isBitmapsCreated = false;

            // Milliseconds between captures, e.g. 10 FPS gives 100 ms and 15 FPS gives about 66.67
            // ms.
            decimal timePerBitmap = 1000m / FPS;
            Rectangle frame = Frame;
            
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += delegate(object o, DoWorkEventArgs args)
            {
                // Full screen means the rectangle matches the primary screen's size at origin
                // (0,0); only then does the one-minute prompt below apply.
                bool isFullScreenRecording = frame.Size == Screen.PrimaryScreen.Bounds.Size && frame.X == 0 && frame.Y == 0;

                Stopwatch watch = new Stopwatch();
                watch.Start();
                long watchLastElapsed = 0;
                
                NativeMethods.GetDesktopWindow();
                string tempFolder = Program.TempFolder;

                while (_isRecording)
                {
                    if (_isCancelled)
                    {
                        args.Cancel = true;
                        break;
                    }

                    //If full screen recording - request to break after 1 minute recording
                    if (isFullScreenRecording && watch.ElapsedMilliseconds > 60 * 1000)
                    {
                        // The parent pauses before the Yes/No prompt. On No, the stopwatch stops
                        // and DoWork returns without cancelling, so completion proceeds as normal.
                        // On Yes, the stopwatch and last-capture time are reset, so the next shot
                        // is treated as the first and gets the nominal interval, and another
                        // minute may pass before the next prompt.
                        _parentForm.PauseRecord();
                        if (MessageBox.Show("Хотите продолжить запись?", AppSettings.AppProduct, MessageBoxButtons.YesNo) == DialogResult.No)
                        {
                            watch.Stop();
                            _parentForm.StopRecord();
                            return;
                        }
                        else
                        {
                            watch.Reset();
                            watchLastElapsed = 0;
                            _parentForm.ContinueRecord();
                            watch.Start();
                        }
                    }

                    // Polls every 100 ms while paused and stops the stopwatch; the check after the
                    // loop restarts it.
                    while (_isPause)
                    {
                        if (watch.IsRunning)
                        {
                            watch.Stop();
                        }
                        Thread.Sleep(100);
                    }

                    if (!watch.IsRunning)
                    {
                        watch.Start();
                    }

                    

                    // Time since the last capture. A shot is taken once this reaches the frame
                    // time or for the first shot. At 10 FPS with the 10 ms sleep below, shots come
                    // every 100 to about 110 ms, and the real gap is stored as the interval.
                    long watchInterval = watch.ElapsedMilliseconds - watchLastElapsed;
                    if (watchInterval >= timePerBitmap ||
                        //For the first bitmap
                        watchLastElapsed == 0)
                    {
                        // The first shot has no predecessor, so it gets the nominal frame time
                        // truncated to whole milliseconds, e.g. 100 at 10 FPS.
                        if (watchLastElapsed == 0)
                        {
                            watchInterval = (int)timePerBitmap;
                        }
                        // Once raised here, the priority stays AboveNormal for the rest of the
                        // loop.
                        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                        watchLastElapsed = watch.ElapsedMilliseconds;
                        
                        //Do screenshot
                        RecordArea.StopMove = true;
                        // The capture is bracketed by setting RecordArea.StopMove true and back to
                        // false, and it waits, polling every 10 ms, while RecordArea.StopShot is
                        // set.
                        while (RecordArea.StopShot)
                        {
                            Thread.Sleep(10);
                        }
                        Bitmap screenshot = BitmapOperations.GetScreenshot(Frame, true);
                        RecordArea.StopMove = false;

                        // A null screenshot ends DoWork without setting args.Cancel, so the
                        // completed handler treats it as a normal end of capture.
                        if (screenshot != null)
                        {
                            ScreenshotInfo storedScreenshot = new ScreenshotInfo(screenshot, watchInterval);
                            lock (_screenshots)
                            {
                                _screenshots.Add(storedScreenshot);
                            }
                        }
                        else
                        {
                            //Cancel process
                            return;
                        }
                    }
                    // Sleeps a tenth of the frame time after integer truncation, e.g. 100/10 = 10
                    // ms at 10 FPS and 66/10 = 6 ms at 15 FPS.
                    Thread.Sleep((int)timePerBitmap / 10);
                }
                watch.Stop();

                //Force garbage collection
                GC.Collect();
            };
            // When the worker was started from the UI thread, this handler runs there, so the save
            // dialog it may open is modal on that thread.
            backgroundWorker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs args)
            {
                if (args.Cancelled || _isCancelled)
                {
                    CloseParent();
                    return;
                }
                _isBitmapsCreated = true;
                // The dialog opens only if anything was captured; otherwise _gifFile stays null.
                if (_screenshots.Count > 0)
                {
                    RequestGifFileName();
                }
            };
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Perform task SaveBitmaps
        /// </summary>
        private void SaveBitmaps()
        {
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += delegate(object o, DoWorkEventArgs args)
            {
                // screenshotNextToSave is the index of the last screenshot taken from the shared
                // list, starting at -1, so the first take reads index 0.
                int screenshotsCount = 0;
                int screenshotNextToSave = -1;
                int frameCounter = 0;
                string tempFolder = Program.TempFolder;
                Bitmap bitmapPrevious = null;
                int msRest = 0;
                decimal msPerFrame = 1000m / FPS;
                while (true)
                {
                    if (_isCancelled)
                    {
                        args.Cancel = true;
                        break;
                    }

                    Bitmap bitmapFilteredNext = null;
                    Bitmap bitmapNext = null;
                    long bitmapInterval = 0;
                    // At most one screenshot is taken per pass, under the same lock the capture
                    // worker uses to append.
                    lock (_screenshots)
                    {
                        screenshotsCount = _screenshots.Count;
                        if (screenshotNextToSave + 1 < screenshotsCount)
                        {
                            screenshotNextToSave++;
                            bitmapNext = _screenshots[screenshotNextToSave].Bitmap;
                            bitmapInterval = _screenshots[screenshotNextToSave].Interval;
                        }
                    }

                    // The loop ends only when no new screenshot was found, every captured one has
                    // been taken, and capture has finished. With nothing captured this is -1 + 1
                    // == 0, so it exits at once.
                    if (bitmapNext == null &&
                        screenshotNextToSave + 1 == screenshotsCount &&
                        _isBitmapsCreated)
                    {
                        break;
                    }
                    // A copy is saved for the first screenshot, and afterwards only when
                    // CompareBitmaps(next, previous) returns false; otherwise the screenshot adds
                    // one repeat to the previous saved frame.
                    if (bitmapNext != null)
                    {
                        if (bitmapPrevious != null)
                        {
                            if (!BitmapOperations.CompareBitmaps(bitmapNext, bitmapPrevious))
                            {
                                bitmapFilteredNext = new Bitmap(bitmapNext);
                            }
                        }
                        else
                        {
                            bitmapFilteredNext = new Bitmap(bitmapNext);
                        }

                        if (bitmapFilteredNext != null)
                        {
                            // The file is named by the screenshot counter and has no extension.
                            // Names skip numbers where screenshots were dropped; the files are
                            // located only through _fileStack.
                            string bitmapPath = Path.Combine(tempFolder, frameCounter.ToString());
                            bitmapFilteredNext.Save(bitmapPath, System.Drawing.Imaging.ImageFormat.Tiff);

                            #region Count iteration for the bitmap
                            
                            // Converts the capture interval into whole frame periods and carries
                            // the remainder. At 10 FPS, an interval of 230 ms gives 2 iterations
                            // and adds 30 to msRest. Once the accumulated remainder exceeds one
                            // period, the frame gains an extra iteration and the remainder is
                            // reset to 0 rather than reduced by a period.
                            int iteration = (int)(bitmapInterval / msPerFrame);
                            msRest += (int)bitmapInterval % (int)msPerFrame;
                            if (msRest > msPerFrame)
                            {
                                iteration++;
                                msRest = 0;
                            }

                            #endregion

                            // Path and iteration count are appended at the same position in their
                            // lists, so index i in both lists refers to the same saved frame for
                            // the quantize and encode stages.
                            lock (_fileStack)
                            {
                                _fileStack.Add(bitmapPath);
                            }
                            lock (_bitmapIterations)
                            {
                                _bitmapIterations.Add(iteration);
                            }
                            bitmapFilteredNext.Dispose();
                        }
                        else
                        {
                            // The first screenshot is always saved, so a previous entry exists
                            // whenever a duplicate is found here.
                            lock (_bitmapIterations)
                            {
                                _bitmapIterations[_bitmapIterations.Count - 1]++;
                            }
                        }
                        // The save worker disposes each screenshot once the next one has been
                        // compared with it; the last one is disposed after the loop.
                        if (bitmapPrevious != null)
                        {
                            bitmapPrevious.Dispose();
                        }
                        bitmapPrevious = bitmapNext;
                        frameCounter++;
                    }
                    Thread.Sleep((int)msPerFrame / 10);
                }
                if (bitmapPrevious != null)
                {
                    bitmapPrevious.Dispose();
                }
            };
            // Publishes the frame count and the saved flag, then clears the screenshot list, whose
            // bitmaps this worker has already disposed.
            backgroundWorker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs args)
            {
                if (args.Cancelled || _isCancelled)
                {
                    CloseParent();
                    return;
                }
                lock (_fileStack)
                {
                    _bitmapsCount = _fileStack.Count;
                }
                _isBitmapsSaved = true;
                _screenshotsCount = _screenshots.Count;
                _screenshots.Clear();
            };
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Chosen from RecorderQuality when the quantize worker starts.
        /// </summary>
        static QuantizerType _quantizerType = default(QuantizerType);
        /// <summary>
        /// Indexed bitmaps produced from the saved files, in file order; PrepareBitmaps takes them
        /// by index under lock on this list.
        /// </summary>
        static List<Bitmap> _quantizedBitmaps = new List<Bitmap>();

        /// <summary>
        /// Perform task QuantizeBitmaps
        /// </summary>
        private void QuantizeBitmaps()
        {
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += delegate(object o, DoWorkEventArgs args)
            {
                //Monitor variables
                Bitmap bitmapSource = null;
                Bitmap bitmapQuantized = null;
                int currentSavedScreenshotIndex = -1;
                int count = 0;

                //Quantize options
                _quantizerType = (RecorderQuality == Quality.Photo) ? QuantizerType.Wu : QuantizerType.Octree;
                string savedScreenshotPath;
                int colors = 256;
                // Only the Octree path maps quality to a palette size; Normal and Photo keep 256,
                // which Quantize clamps to 255 for Octree.
                if (_quantizerType == QuantizerType.Octree)
                {
                    switch (RecorderQuality)
                    {
                        case Quality.c128:
                            colors = 128;
                            break;
                        case Quality.c64:
                            colors = 64;
                            break;
                        case Quality.c32:
                            colors = 32;
                            break;
                        case Quality.c16:
                            colors = 16;
                            break;
                        case Quality.c8:
                            colors = 8;
                            break;
                    }
                    _colors = colors;
                }

                while (true)
                {
                    // The worker is boosted only after saving has finished and no dialog is open,
                    // so it does not compete with capture or with the dialog.
                    if (_isBitmapsSaved && !_isFileDialogOpened)
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                    }
                    else
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.Normal;
                    }
                    if (_isCancelled)
                    {
                        args.Cancel = true;
                        return;
                    }
                    bitmapQuantized = null;
                    savedScreenshotPath = null;

                    // Same take-by-index scheme as the save stage, reading file paths that the
                    // save worker appends.
                    lock (_fileStack)
                    {
                        count = _fileStack.Count;
                        if (currentSavedScreenshotIndex + 1 < count)
                        {
                            currentSavedScreenshotIndex++;
                            savedScreenshotPath = _fileStack[currentSavedScreenshotIndex];
                        }
                    }
                    // Exit needs at least one file. With zero saved files the loop keeps polling
                    // until _isCancelled is set.
                    if (savedScreenshotPath == null &&
                        currentSavedScreenshotIndex + 1 == count &&
                        count > 0 &&
                        _isBitmapsSaved)
                    {
                        return;
                    }
                    if (savedScreenshotPath != null)
                    {
                        // The TIFF is loaded, quantized and released; the quantized bitmap becomes
                        // the next stage's to use and dispose.
                        bitmapSource = new Bitmap(savedScreenshotPath);

                        bitmapQuantized = Quantize(bitmapSource, _quantizerType, colors);

                        bitmapSource.Dispose();
                        
                        lock (_quantizedBitmaps)
                        {
                            _quantizedBitmaps.Add(bitmapQuantized);
                        }
                    }
                }
            };
            // _isBitmapsQuantized is set only on a normal finish, so PrepareBitmaps does not exit
            // on its own after a cancel.
            backgroundWorker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs args)
            {
                if (!args.Cancelled)
                {
                    _isBitmapsQuantized = true;
                }
            };
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Set when quantizing completes; it lets PrepareBitmaps exit once every quantized bitmap
        /// is taken.
        /// </summary>
        static bool _isBitmapsQuantized = false;
        /// <summary>
        /// Set when frame preparation completes; it lets the encoder take the newest frame and then
        /// finish.
        /// </summary>
        static bool _isBitmapsPrepared = false;

        /// <summary>
        /// Perform task PrepareBitmaps
        /// </summary>
        private void PrepareBitmaps()
        {
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += delegate(object o, DoWorkEventArgs args)
            {
                //Monitor variables
                Bitmap bitmapCurrent = null;
                Bitmap bitmapNext = null;
                Bitmap bitmapPrevious = null;
                // bitmapCurrent is a non-indexed copy of the last full frame that the next frame
                // is diffed against.
                int currentQuantizedBitmapIndex = -1;
                int count = 0;
                while (true)
                {
                    bool currHasTransparent = false;

                    if (_isCancelled)
                    {
                        args.Cancel = true;
                        return;
                    }
                    bitmapNext = null;
                    bitmapPrevious = null;

                    lock (_quantizedBitmaps)
                    {
                        count = _quantizedBitmaps.Count;
                        if (currentQuantizedBitmapIndex + 1 < count)
                        {
                            currentQuantizedBitmapIndex++;
                            bitmapNext = _quantizedBitmaps[currentQuantizedBitmapIndex];
                        }
                    }
                    if (bitmapNext == null &&
                        currentQuantizedBitmapIndex + 1 == count &&
                        count > 0 &&
                        _isBitmapsQuantized)
                    {
                        return;
                    }
                    if (bitmapNext != null)
                    {
                        int paletteColorCount = _colors;
                        // A quantized frame whose palette already contains the transparent key
                        // colour gets no transparency, and it drops bitmapCurrent, so no diff is
                        // made against it.
                        currHasTransparent = PaletteHasColor(bitmapNext.Palette, AppSettings.TransparentColor);

                        //Create non-indexed image from the current bitmap
                        if (currHasTransparent)
                        {
                            if (bitmapCurrent != null)
                            {
                                bitmapCurrent.Dispose();
                            }
                            bitmapCurrent = null;
                        }
                        // The first frame, if usable, becomes the diff base and the initial
                        // _lastBitmap.
                        if (currentQuantizedBitmapIndex == 0 && !currHasTransparent)
                        {
                            bitmapCurrent = BitmapOperations.CreateNonIndexedImage(bitmapNext);
                            _lastBitmap = new Bitmap(bitmapCurrent);
                        }

                        //Try to find different pixels with previous bitmap
                        if (currentQuantizedBitmapIndex != 0 && !currHasTransparent && bitmapCurrent != null)
                        {
                            //Create non-indexed image from the next bitmap
                            bitmapPrevious = BitmapOperations.CreateNonIndexedImage(new Bitmap(bitmapNext));

                            // _lastBitmap keeps the newest full frame as a quantized image, so an
                            // unlicensed build can append it with a watermark.
                            if (_lastBitmap != null)
                            {
                                _lastBitmap.Dispose();
                            }
                            _lastBitmap = Octree.QuantizeImage(bitmapPrevious, paletteColorCount);

                            // Subtract is given the transparent key colour, and the diff is
                            // quantized with the same palette size as the frames.
                            Bitmap bitmapDiff = BitmapOperations.Subtract(bitmapCurrent, bitmapPrevious, AppSettings.TransparentColor);
                            bitmapCurrent.Dispose();
                            bitmapCurrent = null;

                            // bitmapCurrent was already released above, so diffing continues only
                            // while each diff's palette contains the key colour. Once
                            // bitmapCurrent is null, every later frame is emitted whole.
                            Bitmap bitmapDiffQuantized = Octree.QuantizeImage(bitmapDiff, paletteColorCount);
                            bitmapDiff.Dispose();

                            //Check found diff pixels
                            bool hasTransparentColor = PaletteHasColor(bitmapDiffQuantized.Palette, AppSettings.TransparentColor);

                            // If the diff contains the key colour, it replaces the full frame, and
                            // the new full frame becomes the next diff base. Because the encoder
                            // uses DoNotDispose, key-coloured pixels show the previous frame
                            // through.
                            if (hasTransparentColor)
                            {
                                //Replace bitmapNext to quantized bitmap
                                bitmapNext.Dispose();
                                bitmapNext = bitmapDiffQuantized;

                                //Replace bitmapCurrent to non indexed bitmap
                                bitmapCurrent = new Bitmap(bitmapPrevious);
                            }
                            else
                            {
                                bitmapDiffQuantized.Dispose();
                            }
                            bitmapPrevious.Dispose();
                        }

                        // The frame now owns bitmapNext; the encoder releases it through
                        // DisposeImage after adding it.
                        GifFrame frame = new GifFrame(bitmapNext);
                        if (!currHasTransparent)
                        {
                            frame.TransparentColour = AppSettings.TransparentColor;
                        }
                        else
                        {
                            frame.TransparentColour = Color.Empty;
                        }
                        lock (_frames)
                        {
                            _frames.Add(frame);
                        }
                    }
                    Thread.Sleep(20);
                }
            };
            backgroundWorker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs args)
            {
                if (!args.Cancelled)
                {
                    _isBitmapsPrepared = true;
                }
            };
            backgroundWorker.RunWorkerAsync();
        }

        static List<GifFrame> _frames = new List<GifFrame>();
        static bool _isCancelled = false;
        static bool _isFileDialogOpened = false;

        /// <summary>
        /// Perform task CreateAnimatedGif
        /// </summary>
        private void CreateAnimatedGif()
        {
            _progress = new ProgressForm();
            _progress.Text = "Encoding gif...";
            _progress.Recorder = this;

            _encodeBackgroundWorker = new BackgroundWorker();
            _encodeBackgroundWorker.WorkerSupportsCancellation = true;
            _encodeBackgroundWorker.WorkerReportsProgress = true;
            _encodeBackgroundWorker.DoWork += delegate(object o, DoWorkEventArgs args)
            {
                int previousFrameLast = -1;
                int count = 0;
                decimal msPerFrame = 1000m / FPS;
                _animatedGifEncoder = new AnimatedGifEncoder();
                _animatedGifEncoder.RepeatCount = 0;
                _animatedGifEncoder.ColourTableStrategy = ColourTableStrategy.Global;
                _outputStream = new MemoryStream();
                _animatedGifEncoder.OutputStream = _outputStream;
                _watchEncoding.Start();
                while (true)
                {
                    if (_isBitmapsPrepared)
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                    }
                    if (_encodeBackgroundWorker.CancellationPending || _isCancelled)
                    {
                        args.Cancel = true;
                        break;
                    }
                    GifFrame frame = null;
                    lock (_frames)
                    {
                        count = _frames.Count;
                        // The encoder stays one frame behind the preparer. It takes index i only
                        // if index i+1 already exists, until preparation is flagged done. With
                        // count 3 and last index 0 it takes index 1, then waits at index 1 until a
                        // fourth frame arrives or the flag is set.
                        if (previousFrameLast + 2 < count)
                        {
                            previousFrameLast++;
                            frame = _frames[previousFrameLast];
                        }
                        else if (previousFrameLast + 1 < count && _isBitmapsPrepared)
                        {
                            previousFrameLast++;
                            frame = _frames[previousFrameLast];
                        }
                    }
                    // Once every frame is encoded, licensed runs stop here. Otherwise the last
                    // full frame gets a watermark and is appended as a final frame with Delay
                    // 1000.
                    if (frame == null &&
                        previousFrameLast + 1 == count &&
                        count > 0 &&
                        _isBitmapsPrepared)
                    {
                        if (Program.IsLicensed)
                        {
                            break;
                        }
                        BitmapOperations.CreateWatermark(ref _lastBitmap);
                        GifFrame lastFrame = new GifFrame(_lastBitmap);
                        lastFrame.Delay = 1000;
                        _animatedGifEncoder.AddFrame(lastFrame);
                        _lastBitmap.Dispose();
                        _lastBitmap = null;
                        lastFrame.Dispose();
                        lastFrame = null;
                        break;
                    }
                    if (frame != null)
                    {
                        // The first frame is the base image, so its transparency is cleared and it
                        // is drawn fully.
                        if (previousFrameLast == 0)
                            frame.TransparentColour = Color.Empty;
                        frame.DisposalMethod = DisposalMethod.DoNotDispose;
                        
                        // 100/FPS is one frame period in hundredths of a second, truncated: 10 FPS
                        // gives 10, so a frame saved with 3 iterations gets Delay 30; 15 FPS gives
                        // 6.
                        int delayPerIteration = (int)(100m / FPS);
                        lock(_bitmapIterations)
                        {
                            // Frame index i reads iteration i, which relies on one prepared frame
                            // per saved file, in the same order.
                            frame.Delay = delayPerIteration * _bitmapIterations[previousFrameLast];
                        }
                        _animatedGifEncoder.AddFrame(frame);
                        lock (_frames)
                        {
                            _frames[previousFrameLast].Dispose();
                        }
                        frame.DisposeImage();
                        frame.Dispose();
                        // _bitmapsCount is 0 until saving completes, so until then progress is
                        // reported as 0. Afterwards frame 45 of 90 reports 50.
                        if (_bitmapsCount > 0)
                        {
                            _encodeBackgroundWorker.ReportProgress(previousFrameLast * 100 / _bitmapsCount);
                        }
                        else
                        {
                            _encodeBackgroundWorker.ReportProgress(0);
                        }
                    }
                    Thread.Sleep(20);
                }
                // Finish completes the GIF data in the memory stream, which the completed handler
                // writes to the file.
                _animatedGifEncoder.Finish();
                _frames.Clear();
                _watchEncoding.Stop();

                _animatedGifEncoder = null;
                // Waits while the save dialog is open, so the completed handler reads the final
                // _gifFile value.
                while (_isFileDialogOpened)
                {
                    Thread.Sleep(100);
                }
            };
            _encodeBackgroundWorker.ProgressChanged += delegate(object o, ProgressChangedEventArgs args)
            {
                IncrementProgress(args.ProgressPercentage);
            };
            _encodeBackgroundWorker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs args)
            {
                if (_progress != null)
                {
                    _progress.Visible = false;
                }

                // A cancelled encode, including one from a cancelled save dialog via Cancel, marks
                // the recording cancelled and closes the parent form.
                if (args.Cancelled)
                {
                    _isCancelled = true;
                    CloseParent();
                    return;
                }

                if (!string.IsNullOrEmpty(_gifFile))
                {
                    // The encoder's bytes as they are (.NET saves an unchanged animated GIF so; libgdiplus re-encodes it)
                    File.WriteAllBytes(_gifFile, ((MemoryStream)_outputStream).ToArray());
                    // The stream's bytes are copied out by ToArray before it is disposed; the
                    // parent is then told the file path.
                    _outputStream.Dispose();
                    _parentForm.GifCompleted(_gifFile);
                }
                else
                {
                    CloseParent();
                }
            };
            _encodeBackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Close _parentForm
        /// </summary>
        private void CloseParent()
        {
            // GifCreatingCancelled is called only when already on the parent form's thread; from
            // any other thread a message box is shown instead.
            if (_parentForm != null)
            {
                if (_parentForm.InvokeRequired)
                {
                    MessageBox.Show("Invoke Required");
                }
                else
                {
                    _parentForm.GifCreatingCancelled();
                }
            }
        }

        #endregion

        #region FileDialog

        /// <summary>
        /// For export dialog show parent form
        /// </summary>
        /// <returns>File name or null if cancel</returns>
        private string FileSaveDialog()
        {
            string result = null;
            // An invisible, topmost, maximized owner form makes the modal save dialog appear in
            // front of other windows; the using block disposes it once a path is chosen.
            using (Form parentForm = new Form())
            {
                parentForm.TopMost = true;
                parentForm.BringToFront();
                parentForm.Opacity = 0.0;
                parentForm.Visible = false;
                parentForm.ShowInTaskbar = false;

                parentForm.WindowState = FormWindowState.Maximized;
                parentForm.Show();

                using (FileDialogs.SaveFileDialog dialog = new FileDialogs.SaveFileDialog())
                {
                    dialog.DefaultExt = "gif";
                    dialog.AddExtension = true;
                    dialog.Filter = "GIF Files (*.gif)|*.gif";
                    dialog.RestoreDirectory = true;
                    dialog.InitialDirectory = AnimatedGifsFolder();

                    parentForm.Visible = true;
                    DialogResult dialogResult = dialog.ShowDialog(parentForm);
                    if (dialogResult == DialogResult.OK)
                    {
                        string path = Path.GetDirectoryName(dialog.FileName);
                        // The chosen folder is stored so the next dialog opens there.
                        if (path != AppSettings.AnimatedGifLastUsedFolder)
                        {
                            AppSettings.AnimatedGifLastUsedFolder = path;
                        }
                        result = dialog.FileName;
                    }
                }
                // An existing file at the chosen path is deleted right away. If deletion fails, a
                // warning is shown and null is returned, which RequestGifFileName treats as a
                // cancel.
                if (!string.IsNullOrEmpty(result) && File.Exists(result))
                {
                    try
                    {
                        File.Delete(result);
                    }
                    catch
                    {
                        MessageBox.Show("Файл '" + result + "' не удаляется!", AppSettings.AppProduct, MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        result = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Get Animated GIFs folder
        /// </summary>
        /// <returns>Path of Animated GIFs folder</returns>
        private static string AnimatedGifsFolder()
        {
            // Uses the last-used folder, creating it if missing. If that fails or none is stored,
            // it uses the My Videos special folder, or My Pictures if that folder does not exist.
            string result = AppSettings.AnimatedGifLastUsedFolder;
            if (!string.IsNullOrEmpty(result) && !Directory.Exists(result))
            {
                try
                {
                    Directory.CreateDirectory(result);
                }
                catch
                {
                    result = string.Empty;
                }
            }
            if (string.IsNullOrEmpty(result))
            {
                result = AppSettings.GetSpecialFolder(NativeMethods.SpecialFolderCSIDL.CSIDL_MYVIDEO);
                if (!Directory.Exists(result))
                {
                    result = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                }
            }
            return result;
        }

        #endregion

        #region Progress
        
        /// <summary>
        /// Increment progress bar value
        /// </summary>
        /// <param name="percentValue">Value of percent to increment progress</param>
        private static void IncrementProgress(int percentValue)
        {
            // Runs through the encode worker's ProgressChanged event; the form stays hidden until
            // a file name exists and a non-zero percent arrives.
            if (_progress == null)
            {
                return;
            }
            if (_gifFile != null && percentValue > 0 && !_progress.Visible)
            {
                _progress.Show();
            }

            _progress.ProgressValue(percentValue);

            _progressCounter++;
            int calculateValueFromIteration = 5;
            // The remaining time is refreshed every 5th report as elapsed seconds per report times
            // the reports left. After 10 reports, 20 s and 90 frames this gives 2 × 80 = 160 s. It
            // is skipped while the estimate is 0, e.g. in the first second.
            if (_progressCounter % calculateValueFromIteration == 0)
            {
                int elapsedSeconds = (int)(_watchEncoding.ElapsedMilliseconds / 1000);
                decimal elSecondsPerCounter = elapsedSeconds / (decimal)_progressCounter;
                int secondsToEnd = (int)(elSecondsPerCounter * (_bitmapsCount - _progressCounter));
                if (secondsToEnd > 0)
                {
                    _progress.RemainingTime(secondsToEnd);
                }
            }
        }

        #endregion

        #region Quantization functions

        /// <summary>
        /// Temp file paths of saved frames, in save order; read by the quantize worker.
        /// </summary>
        static List<string> _fileStack = new List<string>();
        static Stream _outputStream = null;
        /// <summary>
        /// Frame-period counts per saved frame, index-aligned with _fileStack; they set each GIF
        /// frame's delay.
        /// </summary>
        static List<int> _bitmapIterations = new List<int>();

        private Bitmap Quantize(Bitmap sourceImage, QuantizerType quantizerType, int colors)
        {
            Bitmap outputImage = null;
            // Octree gets at most 255 colours; the Wu branch ignores the colour count.
            if (colors >= 256)
            {
                colors = 255;
            }
            switch (quantizerType)
            {
                case QuantizerType.Wu:
                    var wuQuantizer = new WuQuantizer();
                    outputImage = (Bitmap)wuQuantizer.QuantizeImage(sourceImage);
                    break;
                case QuantizerType.Octree:
                default:
                    outputImage = Octree.QuantizeImage(sourceImage, colors);
                    break;
            }
            return outputImage;
        }

        /// <summary>
        /// Check whether the palette contains the color
        /// </summary>
        /// <param name="palette">Bitmap color palette</param>
        /// <param name="color">Search color</param>
        /// <returns>True if the color is present in the palette</returns>
        private static bool PaletteHasColor(ColorPalette palette, Color color)
        {
            // Returns false for a null palette or no entries, and stops at the first entry equal
            // to the colour.
            bool hasColor = false;
            if (palette != null)
            {
                foreach (Color entry in palette.Entries)
                {
                    hasColor = (entry == color);
                    if (hasColor)
                    {
                        break;
                    }
                }
            }
            return hasColor;
        }

        #endregion

        #region GifFile

        /// <summary>
        /// Request GIF file name from user using FileDialog
        /// </summary>
        private void RequestGifFileName()
        {
            // While the flag is set, the quantize worker stays at normal priority and the finished
            // encoder waits before completing.
            _isFileDialogOpened = true;

            _gifFile = FileSaveDialog();
            // A null name cancels the encode worker, whose completion handler then closes the
            // parent form.
            if (_gifFile == null)
            {
                Cancel();
            }

            _isFileDialogOpened = false;
        }

        #endregion

        #region Last bitmap operations

        /// <summary>
        /// Newest full frame as a quantized bitmap, set by PrepareBitmaps and used by the encoder
        /// for the watermarked final frame.
        /// </summary>
        static Bitmap _lastBitmap = null;
        
        #endregion
    }
}
