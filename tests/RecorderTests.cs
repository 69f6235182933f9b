/*
 * Drives the recorder's real RecordArea windows end to end. Every form call runs on one background
 * UI thread through On, buttons are clicked by their captions, private fields and methods are
 * reached by reflection, and the save dialog is answered by filling in its controls. A test opens
 * a canvas with a frame over it, records while the canvas changes, and checks the saved GIF with
 * ImageMagick's identify and convert. The constructor and Dispose back up and restore the settings
 * file, point the save folder at a per-test folder, and close every form except the pump.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using animatedgifrecorder;
using Xunit;
using Panel = animatedgifrecorder.Panel;

// The recorder at work through its real forms on the Xvfb screen. The forms live on one UI thread;
// a canvas form beneath the frame is what gets recorded.
[Collection("Xvfb screen")]
public class RecorderTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Whether this folder existed decides, in Dispose, whether it may be deleted when there was no
    /// settings file to restore.
    /// </summary>
    readonly string _appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppSettings.AppProduct);
    readonly bool _appDataExisted;
    /// <summary>
    /// The original settings file's bytes, or null if there was none; Dispose writes them back.
    /// </summary>
    readonly byte[] _config;
    // One UI thread for all the tests (Mono runs one message loop per process well, not one per test).
    static readonly Form _pump = StartUiThread();
    Canvas _canvas;

    /// <summary>
    /// Starts a background STA thread that creates the pump form and runs a message loop with no
    /// main form for the rest of the process. The event makes the caller wait until pump is
    /// assigned. IsBackground stops the loop from keeping the process alive after the tests.
    /// </summary>
    static Form StartUiThread()
    {
        Form pump = null;
        using (ManualResetEvent ready = new ManualResetEvent(false))
        {
            Thread ui = new Thread(delegate()
            {
                pump = new Form();
                // Reading Handle creates the window on this thread, and Invoke from other threads
                // needs a created handle.
                IntPtr handle = pump.Handle;
                ready.Set();
                Application.Run();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
        }
        return pump;
    }

    // White with a 20x20 black square at 10 + 25 * Step, or a picture; painted in one piece.
    class Canvas : Form
    {
        /// <summary>
        /// The square's left edge is 10 + 25 * Step, so steps 0 to 3 give 10, 35, 60 and 85, the
        /// values the tests expect.
        /// </summary>
        public int Step;
        /// <summary>
        /// When set, the picture is drawn at the top left instead of the square.
        /// </summary>
        public Image Picture;

        public Canvas(Rectangle bounds)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Bounds = bounds;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics);
        }

        // One blit of the whole picture, so no screenshot sees half of a change.
        public void Draw(Graphics graphics)
        {
            using (Bitmap picture = new Bitmap(Width, Height))
            {
                using (Graphics g = Graphics.FromImage(picture))
                {
                    g.Clear(Color.White);
                    if (Picture != null)
                        g.DrawImage(Picture, 0, 0);
                    else
                        g.FillRectangle(Brushes.Black, 10 + 25 * Step, 20, 20, 20);
                }
                graphics.DrawImageUnscaled(picture, 0, 0);
            }
        }
    }

    /// <summary>
    /// Starts every test from default settings: the settings file is saved and then deleted, the
    /// last-used GIF folder is set to this test's folder, and the mouse pointer is moved to a fixed
    /// point.
    /// </summary>
    public RecorderTests()
    {
        Directory.CreateDirectory(_dir);
        _appDataExisted = Directory.Exists(_appData);
        _config = File.Exists(AppSettings.ConfigFile) ? File.ReadAllBytes(AppSettings.ConfigFile) : null;
        File.Delete(AppSettings.ConfigFile);
        AppSettings.AnimatedGifLastUsedFolder = _dir;
        On(() => Cursor.Position = new Point(1270, 1015));
    }

    public void Dispose()
    {
        // Disposing every other open form on the UI thread keeps one test's windows out of the
        // next, while the pump form stays alive for later tests.
        On(() =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != _pump).ToArray())
                form.Dispose();
        });
        File.Delete(AppSettings.ConfigFile);
        // Restores the original settings file if there was one; otherwise it deletes the settings
        // folder too, if this test found it missing.
        if (_config != null)
            File.WriteAllBytes(AppSettings.ConfigFile, _config);
        else if (!_appDataExisted)
            Directory.Delete(_appData, true);
        Directory.Delete(_dir, true);
        if (Directory.Exists(Program.TempFolder))
            Directory.Delete(Program.TempFolder, true);
    }

    /// <summary>
    /// Invoke blocks until the call has finished on the UI thread and passes its exceptions back to
    /// the caller; every form access in these tests goes through On.
    /// </summary>
    T On<T>(Func<T> f) { return (T)_pump.Invoke(f); }
    void On(Action a) { _pump.Invoke(a); }

    /// <summary>
    /// Polls the condition on the UI thread every 50 ms and fails after 30 s. The failure message
    /// names what was awaited and lists the open forms by type, with + for visible and - for
    /// hidden.
    /// </summary>
    void WaitFor(Func<bool> condition, string what)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!On(condition))
        {
            Assert.True(watch.ElapsedMilliseconds < 30000, "timed out waiting for " + what + "; open: " + On(() => string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Visible ? "+" : "-")))));
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Reads a private instance field by name; with a wrong name, GetField returns null and the
    /// call throws NullReferenceException.
    /// </summary>
    static object Field(object owner, string name)
    {
        return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    /// <summary>
    /// Searches only the direct children of parent and throws if none matches.
    /// </summary>
    static Control Find(Control parent, Func<Control, bool> match)
    {
        return parent.Controls.Cast<Control>().First(match);
    }

    /// <summary>
    /// Hidden forms do not count, so a form that was hidden but not yet disposed is not found.
    /// </summary>
    Form OpenForm(string typeName)
    {
        return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible);
    }

    // A white canvas on the area with the frame around it (shown after the canvas, so the canvas is
    // seen through the frame's hole).
    RecordArea Open(bool fromAnotherProgram, Rectangle area)
    {
        return On(() =>
        {
            _canvas = new Canvas(area);
            _canvas.Show();
            // Bounds is assigned again after Show so the canvas ends up exactly on the area.
            _canvas.Bounds = area;
            RecordArea recordArea = new RecordArea(fromAnotherProgram);
            recordArea.Show();
            // The frame's bounds are the area plus a two-pixel border on every side, while its
            // recording frame is the area itself. For example, bounds (198, 198, 644, 484)
            // surround (200, 200, 640, 480).
            recordArea.SetArea(Rectangle.Inflate(area, 2, 2));
            return recordArea;
        });
    }

    Panel PanelOf(RecordArea recordArea) { return (Panel)Field(recordArea, "_panel"); }

    /// <summary>
    /// Finds the button by its caption on the panel and clicks it with PerformClick on the UI
    /// thread.
    /// </summary>
    void Click(RecordArea recordArea, string button)
    {
        On(() => ((Button)Find(PanelOf(recordArea), c => c.Text == button)).PerformClick());
    }

    /// <summary>
    /// The 400 ms pause before each move gives the recorder time to capture the previous position.
    /// Drawing through CreateGraphics puts the change on screen at once, without waiting for a
    /// paint message.
    /// </summary>
    void MoveSquare(int step)
    {
        Thread.Sleep(400);
        On(() => { _canvas.Step = step; using (Graphics g = _canvas.CreateGraphics()) _canvas.Draw(g); });
    }

    // Answers the save dialog the way a user does: types the path and presses Save (null: Cancel).
    void AnswerSaveDialog(string path)
    {
        WaitFor(() => OpenForm("DialogForm") != null, "the save dialog");
        // The path goes into the only combo box with the DropDown style, which is the editable
        // one.
        On(() =>
        {
            Form dialog = OpenForm("DialogForm");
            if (path != null)
                Find(dialog, c => c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            ((Button)Find(dialog, c => c.Text == (path != null ? "Save" : "Cancel"))).PerformClick();
        });
    }

    string[] Magick(string program, string arguments)
    {
        // Standard output is read to the end before WaitForExit, so a long listing cannot fill the
        // pipe and stall both processes.
        ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Returns one entry per non-empty output line, so a trailing newline adds no empty
            // entry.
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// identify's %T prints each frame's delay in hundredths of a second, one line per frame.
    /// </summary>
    int[] Delays(string gif) { return Magick("identify", "-format \"%T\\n\" \"" + gif + "\"").Select(int.Parse).ToArray(); }

    /// <summary>
    /// convert -coalesce writes every frame composited onto the full canvas as name-00.png,
    /// name-01.png and so on. The two-digit numbers sort correctly as strings up to 100 frames, and
    /// the files are loaded in that order.
    /// </summary>
    Bitmap[] Coalesce(string gif)
    {
        string pattern = Path.Combine(_dir, Path.GetFileNameWithoutExtension(gif) + "-%02d.png");
        Magick("convert", "\"" + gif + "\" -coalesce \"" + pattern + "\"");
        return Directory.GetFiles(_dir, Path.GetFileNameWithoutExtension(gif) + "-*.png").OrderBy(f => f).Select(f => new Bitmap(f)).ToArray();
    }

    // Records the canvas while the square moves, stopped by the Stop button, saved to the path.
    string Record(RecordArea recordArea, string name, int moves)
    {
        string gif = Path.Combine(_dir, name);
        Thread.Sleep(300);
        Click(recordArea, "Запись");
        for (int step = 1; step <= moves; step++)
            MoveSquare(step);
        // A final pause leaves the last square position on screen for some screenshots before
        // Stop.
        Thread.Sleep(400);
        Click(recordArea, "Стоп");
        AnswerSaveDialog(gif);
        WaitFor(() => File.Exists(gif), "the GIF");
        return gif;
    }

    /// <summary>
    /// With no last-used area (the settings file was deleted), the frame covers the middle two
    /// thirds of the screen; for example, a 1200x900 screen gives (200, 150, 800, 600). The panel
    /// sits directly above the frame's top left corner.
    /// </summary>
    [Fact]
    public void StartShowsFrameAndPanelOnTwoThirdsOfScreenThenOnLastArea()
    {
        Rectangle screen = On(() => Screen.PrimaryScreen.Bounds);
        RecordArea first = On(() => { RecordArea r = new RecordArea(); r.Show(); return r; });
        Assert.Equal(new Rectangle(screen.Width / 6, screen.Height / 6, 2 * screen.Width / 3, 2 * screen.Height / 3), On(() => first.Bounds));
        Panel panel = PanelOf(first);
        Assert.True(On(() => panel.Visible));
        Assert.Equal(On(() => new Point(first.Left, first.Top - panel.Height)), On(() => panel.Location));
        On(() => first.Close());

        // Once a last area is set, the frame comes back around it with the two-pixel border, and
        // the size label shows the inner 300 x 200.
        AppSettings.LastUsedArea = new Rectangle(100, 120, 300, 200);
        RecordArea second = On(() => { RecordArea r = new RecordArea(); r.Show(); return r; });
        Assert.Equal(new Rectangle(98, 118, 304, 204), On(() => second.Bounds));
        Assert.Equal("300 x 200", On(() => Find(PanelOf(second), c => c.Name == "lblSize").Text));
    }

    [Fact]
    public void SetAreaPresetsAndMoveAreaKeepTheTwoPixelBorder()
    {
        RecordArea recordArea = Open(false, new Rectangle(200, 200, 100, 80));
        Panel panel = PanelOf(recordArea);
        On(() =>
        {
            ComboBox presets = (ComboBox)Find(panel, c => c is ComboBox && ((ComboBox)c).Items.Contains("640 x 480"));
            presets.SelectedIndex = presets.Items.IndexOf("640 x 480");
            // Setting SelectedIndex from code does not raise SelectionChangeCommitted, so the
            // protected method that raises it is invoked, just as when a user makes a choice.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(presets, new object[] { EventArgs.Empty });
        });
        // The preset keeps the area's top left at (200, 200) and resizes it to 640x480.
        Assert.Equal(new Rectangle(198, 198, 644, 484), On(() => recordArea.Bounds));
        Assert.Equal(new Rectangle(200, 200, 640, 480), On(() => recordArea.RecordingFrame()));

        // MoveArea subtracts both arguments from the position: (200 - 50, 200 - (-30)) gives (150,
        // 230).
        On(() => recordArea.MoveArea(50, -30));
        Assert.Equal(new Rectangle(150, 230, 640, 480), On(() => recordArea.RecordingFrame()));
        // The panel follows the frame, staying above the frame's outer corner, which is two pixels
        // up and left of the area.
        Assert.Equal(new Point(148, 228 - On(() => panel.Height)), On(() => panel.Location));
        Assert.Equal("640 x 480", On(() => Find(panel, c => c.Name == "lblSize").Text));
    }

    /// <summary>
    /// Captures what the recorder prints by swapping Console.Out, and restores it in finally even
    /// if a step fails.
    /// </summary>
    [Fact]
    public void RecordingStartedByAnotherProgramWritesWatermarkedGifAndPrintsPath()
    {
        TextWriter stdout = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        string gif;
        try
        {
            RecordArea recordArea = Open(true, new Rectangle(300, 300, 120, 60));
            // Sets the panel's only NumericUpDown to 5; the delay checks below read it as five
            // frames per second.
            On(() => ((NumericUpDown)Find(PanelOf(recordArea), c => c is NumericUpDown)).Value = 5);
            gif = Record(recordArea, "moving.gif", 3);
            // Started by another program, the frame closes itself after saving and shows no
            // what-to-do dialog.
            WaitFor(() => recordArea.IsDisposed, "the frame to close");
        }
        finally
        {
            Console.SetOut(stdout);
        }
        // The path is printed exactly, with no trailing newline.
        Assert.Equal(gif, printed.ToString());
        Assert.Null(On(() => OpenForm("WhatToDoDialog")));
        Assert.Equal(new Rectangle(300, 300, 120, 60), AppSettings.LastUsedArea);

        int[] delays = Delays(gif);
        Bitmap[] frames = Coalesce(gif);
        Assert.Equal(delays.Length, frames.Length);
        Assert.True(frames.Length >= 4, "frames: " + frames.Length);
        // 5 FPS: each screenshot lasts 20/100 s; unchanged screenshots lengthen the frame before them.
        Assert.All(delays.Take(delays.Length - 1), d => Assert.True(d > 0 && d % 20 == 0, "delay " + d));
        // With 400 ms between moves, some screenshots repeat the one before, so at least one delay
        // is 40 or more.
        Assert.Contains(delays.Take(delays.Length - 1), d => d >= 40);
        // The final frame lasts 1000 hundredths, which is ten seconds.
        Assert.Equal(1000, delays.Last());
        // Every frame shows the whole canvas: white with one 20x20 black square (no holes).
        int[] squares = frames.Take(frames.Length - 1).Select(SquareLeft).ToArray();
        // Distinct keeps the order of first appearance, so this also checks that the square showed
        // up at each position in turn.
        Assert.Equal(new[] { 10, 35, 60, 85 }, squares.Distinct().ToArray());
        // The last frame is the last picture with the product name in its lower right corner.
        Bitmap last = frames.Last(), before = frames[frames.Length - 2];
        // The bounding box of the pixels that differ between the last two frames must reach the
        // right and bottom edges and start below the upper third.
        Rectangle changed = Rectangle.Empty;
        for (int y = 0; y < last.Height; y++)
            for (int x = 0; x < last.Width; x++)
                if (last.GetPixel(x, y) != before.GetPixel(x, y))
                    changed = changed.IsEmpty ? new Rectangle(x, y, 1, 1) : Rectangle.Union(changed, new Rectangle(x, y, 1, 1));
        Assert.False(changed.IsEmpty);
        Assert.Equal(last.Width, changed.Right);
        Assert.Equal(last.Height, changed.Bottom);
        Assert.True(changed.Top > last.Height / 3, "watermark at " + changed);
    }

    /// <summary>
    /// Accepts only opaque pure black and pure white pixels and requires exactly 400 black ones,
    /// one whole 20x20 square. It returns the square's leftmost column.
    /// </summary>
    static int SquareLeft(Bitmap frame)
    {
        int black = 0, left = frame.Width;
        for (int y = 0; y < frame.Height; y++)
            for (int x = 0; x < frame.Width; x++)
            {
                Color c = frame.GetPixel(x, y);
                if (c.R == 0 && c.G == 0 && c.B == 0 && c.A == 255) { black++; left = Math.Min(left, x); }
                else Assert.True(c.R == 255 && c.G == 255 && c.B == 255 && c.A == 255, "pixel " + c + " at " + x + "," + y);
            }
        Assert.Equal(400, black);
        return left;
    }

    // Encoding behind preparation, as on a busy machine: the locks the recorder's threads take hold
    // preparation back until recording ends, then encoding until preparation ends with frames waiting.
    [Fact]
    public void EncodingBehindPreparationKeepsEveryFrame()
    {
        // Reads private static fields of GifRecorder: two lock objects and two completion flags.
        Func<string, object> field = name => typeof(GifRecorder).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        RecordArea recordArea = Open(true, new Rectangle(300, 300, 120, 60));
        On(() => ((NumericUpDown)Find(PanelOf(recordArea), c => c is NumericUpDown)).Value = 5);
        string gif = Path.Combine(_dir, "behind.gif");
        Thread.Sleep(300);
        Click(recordArea, "Запись");
        object quantized = field("_quantizedBitmaps"), iterations = field("_bitmapIterations");
        // A Monitor lock is owned by the thread that entered it, so every Enter and Exit here runs
        // on the test thread and never through On.
        Monitor.Enter(quantized);
        for (int step = 1; step <= 3; step++)
            MoveSquare(step);
        Thread.Sleep(400);
        Click(recordArea, "Стоп");
        WaitFor(() => (bool)field("_isBitmapsSaved"), "the screenshots saved");
        // The encoding lock is taken before the preparation lock is released, so preparation runs
        // to its end while encoding waits with frames queued.
        Monitor.Enter(iterations);
        Monitor.Exit(quantized);
        WaitFor(() => (bool)field("_isBitmapsPrepared"), "the frames prepared");
        Monitor.Exit(iterations);
        AnswerSaveDialog(gif);
        WaitFor(() => File.Exists(gif), "the GIF");
        Bitmap[] frames = Coalesce(gif);
        // Unlike the Distinct check in the other test, this requires the exact sequence, so frames
        // must come back in order, with none lost and none repeated.
        Assert.Equal(new[] { 10, 35, 60, 85 }, frames.Take(frames.Length - 1).Select(SquareLeft).ToArray());
    }

    /// <summary>
    /// With nothing changing, recording yields only the picture frame and the final frame. The
    /// first frame lasts the whole recording, in whole tenths of a second, between 30 hundredths
    /// and the elapsed milliseconds / 10.
    /// </summary>
    [Fact]
    public void StaticAreaGivesOneFrameLastingTheRecording()
    {
        RecordArea recordArea = Open(true, new Rectangle(300, 300, 60, 40));
        Stopwatch watch = Stopwatch.StartNew();
        string gif = Record(recordArea, "static.gif", 0);
        int[] delays = Delays(gif);
        Assert.Equal(2, delays.Length);
        Assert.Equal(0, delays[0] % 10);
        Assert.InRange(delays[0], 30, watch.ElapsedMilliseconds / 10);
    }

    [Fact]
    public void SavedGifLeadsToWhatToDoDialogThatOpensTheFolder()
    {
        string log = Path.Combine(_dir, "open.log");
        string path = Environment.GetEnvironmentVariable("PATH");
        // Putting the stubs bin folder first on PATH makes the explorer.exe found there run. The
        // test then expects the log named by STUB_OPEN_LOG to read "explorer.exe /select,"
        // followed by the GIF path. ':' joins PATH entries on Unix.
        Environment.SetEnvironmentVariable("STUB_OPEN_LOG", log);
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "bin")) + ":" + path);
        try
        {
            // Opened as standalone (false), so the what-to-do dialog follows the save.
            RecordArea recordArea = Open(false, new Rectangle(300, 300, 60, 40));
            string gif = Record(recordArea, "standalone.gif", 1);
            WaitFor(() => OpenForm("WhatToDoDialog") != null, "the what-to-do dialog");
            On(() =>
            {
                Form dialog = OpenForm("WhatToDoDialog");
                ((RadioButton)Find(dialog, c => c.Text == "Открыть папку")).Checked = true;
                dialog.AcceptButton.PerformClick();
            });
            WaitFor(() => recordArea.IsDisposed, "the frame to close");
            WaitFor(() => File.Exists(log), "explorer.exe");
            Assert.Equal("explorer.exe /select," + gif, File.ReadAllText(log).Trim());
        }
        finally
        {
            // PATH and the log variable are restored even when the test fails, because the process
            // environment is shared by later tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("STUB_OPEN_LOG", null);
        }
    }

    [Fact]
    public void CancelLeavesNoGif()
    {
        RecordArea recordArea = Open(false, new Rectangle(300, 300, 60, 40));
        Click(recordArea, "Запись");
        MoveSquare(1);
        // Cancel during recording closes the frame without a save dialog; the half-second wait
        // gives a late dialog or file time to appear before the checks.
        Click(recordArea, "Отмена");
        WaitFor(() => recordArea.IsDisposed, "the frame to close");
        Thread.Sleep(500);
        Assert.Null(On(() => OpenForm("DialogForm")));
        Assert.Empty(Directory.GetFiles(_dir, "*.gif"));
    }

    [Fact]
    public void HotkeysDriveTheFrame()
    {
        // The private key handler is invoked directly, with a null sender and a newly made key
        // event.
        MethodInfo hookKeyUp = typeof(RecordArea).GetMethod("HookKeyUp", BindingFlags.NonPublic | BindingFlags.Instance);
        Action<RecordArea, Keys> press = (r, key) => On(() => hookKeyUp.Invoke(r, new object[] { null, new KeyEventArgs(key) }));
        RecordArea idle = Open(false, new Rectangle(300, 300, 60, 40));
        // Escape on a frame that is not recording disposes it at once.
        press(idle, Keys.Escape);
        Assert.True(On(() => idle.IsDisposed));

        RecordArea recordArea = Open(false, new Rectangle(300, 300, 60, 40));
        // F1 opens a modal help box, which would block Invoke until it closed. BeginInvoke posts
        // the key press and returns, and the help form is then found and closed.
        On(() => _pump.BeginInvoke((Action)(() => press(recordArea, Keys.F1))));
        WaitFor(() => OpenForm("MessageBoxForm") != null, "help");
        On(() => OpenForm("MessageBoxForm").Close());
        // PrintScreen starts recording, and while paused it resumes; Pause sets IsPause and
        // changes the pause button's caption.
        press(recordArea, Keys.PrintScreen);
        Assert.True(On(() => recordArea.IsRecording));
        press(recordArea, Keys.Pause);
        Assert.True(On(() => recordArea.IsPause));
        Assert.Equal("Продолжить", On(() => Find(PanelOf(recordArea), c => c.Name == "btnPause").Text));
        press(recordArea, Keys.PrintScreen);
        Assert.False(On(() => recordArea.IsPause));
        // Escape while recording hides the frame and brings up the save dialog; cancelling that
        // dialog disposes the frame and writes no file.
        press(recordArea, Keys.Escape);
        Assert.False(On(() => recordArea.Visible));
        AnswerSaveDialog(null);
        WaitFor(() => recordArea.IsDisposed, "the frame to close");
        Assert.Empty(Directory.GetFiles(_dir, "*.gif"));
    }

    /// <summary>
    /// Each quality item must select the named quantizer and give the first frame more than half
    /// of, and at most, the given number of colours.
    /// </summary>
    [Theory]
    [InlineData("16 цветов", "Octree", 16)]
    [InlineData("Фото", "Wu", 256)]
    public void QualitySelectsQuantizerAndColourCount(string quality, string quantizer, int colours)
    {
        RecordArea recordArea = Open(true, new Rectangle(300, 300, 96, 64));
        On(() =>
        {
            // Red runs from 0 to 255 across the 96 columns and green from 0 to 255 down the 64
            // rows; for example, (95, 63) is (255, 255, 128). That makes 6144 distinct colours, so
            // the quantizer decides the count.
            Bitmap gradient = new Bitmap(96, 64);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 96; x++)
                    gradient.SetPixel(x, y, Color.FromArgb(255, x * 255 / 95, y * 255 / 63, 128));
            _canvas.Picture = gradient;
            _canvas.Invalidate();
            ComboBox qualities = (ComboBox)Find(PanelOf(recordArea), c => c is ComboBox && ((ComboBox)c).Items.Contains(quality));
            qualities.SelectedItem = quality;
        });
        string gif = Record(recordArea, "quality.gif", 0);
        // _quantizerType is a private static field of GifRecorder, read after recording and
        // compared through ToString.
        Assert.Equal(quantizer, typeof(GifRecorder).GetField("_quantizerType", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString());
        // identify's %k is the number of unique colours; only the first frame's line is used.
        int first = int.Parse(Magick("identify", "-format \"%k\\n\" \"" + gif + "\"")[0]);
        Assert.InRange(first, colours / 2 + 1, colours);
    }

    /// <summary>
    /// Subtract keeps the pixels that changed from previous to current and turns unchanged ones
    /// into the key. Here red and blue stay the same and become the key, while green turned white
    /// and stays white.
    /// </summary>
    [Fact]
    public void SubtractMakesUnchangedPixelsTheTransparentColour()
    {
        Color key = AppSettings.TransparentColor;
        Bitmap previous = new Bitmap(3, 1), current = new Bitmap(3, 1);
        Color[] before = { Color.Red, Color.Green, Color.Blue }, after = { Color.Red, Color.White, Color.Blue };
        for (int x = 0; x < 3; x++) { previous.SetPixel(x, 0, before[x]); current.SetPixel(x, 0, after[x]); }
        Bitmap difference = previous.Subtract(current, key);
        Assert.Equal(new[] { key.ToArgb(), Color.White.ToArgb(), key.ToArgb() }, Enumerable.Range(0, 3).Select(x => difference.GetPixel(x, 0).ToArgb()).ToArray());
    }

    [Fact]
    public void CompareBitmapsFindsOneChangedPixel()
    {
        Bitmap a = new Bitmap(40, 30, PixelFormat.Format32bppArgb), b = new Bitmap(40, 30, PixelFormat.Format32bppArgb);
        // Two new bitmaps of the same size compare equal. Changing one channel by 1 in the last
        // pixel, (39, 29), is enough to make them differ, and so is a different height.
        Assert.True(BitmapOperations.CompareBitmaps(a, b));
        b.SetPixel(39, 29, Color.FromArgb(255, 0, 0, 1));
        Assert.False(BitmapOperations.CompareBitmaps(a, b));
        Assert.False(BitmapOperations.CompareBitmaps(a, new Bitmap(40, 31, PixelFormat.Format32bppArgb)));
    }
}
