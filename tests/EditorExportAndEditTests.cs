/*
 * Checks the export, AVI, frame-editing, subtitle and About features by opening a small generated
 * GIF in a real Editor window and calling its private methods and click handlers through
 * reflection. Each test gets its own temp folder. Open writes a three-frame GIF there, shows the
 * editor and pumps messages until loading ends. Answer responds to modal prompts from a WinForms
 * timer, whose ticks run inside the blocked dialog's own message loop on the same thread. Dispose
 * closes the editor, runs pending messages and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using animatedgifeditor;
using Xunit;

// Export menu, AVI, edit a frame, write a subtitle, About: through the real Editor and AboutForm.
public class EditorExportAndEditTests : IDisposable
{
    /// <summary>
    /// Instance members of any visibility, so Call and Get reach private handlers and fields;
    /// static members are not matched.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Frame i of the test GIF is filled with Colours[i].
    /// </summary>
    static readonly Color[] Colours = { Color.Red, Color.Lime, Color.Blue };
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes into its own fresh folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "editorexportandedittests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set by Open and disposed in Dispose; it stays null in tests that never open an editor, such
    /// as the About test.
    /// </summary>
    Editor _editor;

    public EditorExportAndEditTests()
    {
        Directory.CreateDirectory(_dir);
        // A WinForms context is installed only when one is not already set, so work posted through
        // it runs on this thread whenever DoEvents pumps.
        if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose()
    {
        if (_editor != null)
            _editor.Dispose();
        // Runs messages left queued by the closed editor before the folder it used is removed.
        Application.DoEvents();
        Directory.Delete(_dir, true);
    }

    static object Call(object o, string name, params object[] args)
    {
        try
        {
            // Matches on name and argument count only, not on parameter types; when several
            // methods share both, the first one returned wins.
            return o.GetType().GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
        }
        catch (TargetInvocationException e)
        {
            // Throws the method's own exception instead of the reflection wrapper, so a failing
            // test reports the real error.
            throw e.InnerException;
        }
    }

    static T Get<T>(object o, string name)
    {
        // Reads an instance field only; an unknown name makes GetField return null and the cast
        // line throw.
        return (T)o.GetType().GetField(name, All).GetValue(o);
    }

    static void Pump(Func<bool> done)
    {
        // Checks the condition, then pumps messages and sleeps 10 ms between checks; after 30
        // seconds without success the assertion fails the test.
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 30000, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Runs the action while answering modal dialogs as a user would: a text prompt gets the next input
    // and OK, a message box is closed; the program's wait dialogs are left alone. Returns what they showed.
    static List<string> Answer(Action action, params string[] inputs)
    {
        List<string> shown = new List<string>();
        Queue<string> answers = new Queue<string>(inputs);
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 100;
        timer.Tick += delegate
        {
            // ToList takes a snapshot because setting DialogResult closes forms during the loop;
            // the assembly test matches message boxes from WinForms itself.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && (f is TextInputForm || f.GetType().Assembly == typeof(Form).Assembly)).ToList())
            {
                // Mono's message box draws its text itself (msgbox_text), not in a control.
                FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // Records the caption, the message box text when that field exists, and the text
                // of every child control, joined by spaces.
                shown.Add(form.Text + ": " + (message == null ? "" : message.GetValue(form)) + string.Join(" ", form.Controls.Cast<Control>().Select(c => c.Text)));
                if (form is TextInputForm)
                    form.Controls.OfType<TextBox>().First().Text = answers.Dequeue();
                // Setting DialogResult ends the modal ShowDialog loop with OK.
                form.DialogResult = DialogResult.OK;
            }
        };
        timer.Start();
        // The action runs synchronously; the timer ticks only while some modal loop inside it
        // pumps messages.
        action();
        // Disposing stops the timer, so it cannot answer dialogs from later code.
        timer.Dispose();
        return shown;
    }

    // A GIF of 3 full 64x48 frames (red, green, blue) with delays 10, 20, 30, opened in the editor.
    Editor Open()
    {
        string file = Path.Combine(_dir, "test.gif");
        using (FileStream stream = File.Create(file))
        {
            gifengine.AnimatedGifEncoder encoder = new gifengine.AnimatedGifEncoder();
            encoder.RepeatCount = 0;
            encoder.OutputStream = stream;
            for (int i = 0; i < 3; i++)
            {
                Bitmap bitmap = new Bitmap(64, 48);
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Colours[i]);
                gifengine.GifFrame frame = new gifengine.GifFrame(bitmap);
                // Gives delays 10, 20 and 30 for i = 0, 1 and 2.
                frame.Delay = 10 * (i + 1);
                encoder.AddFrame(frame);
            }
            encoder.Finish();
        }
        _editor = new Editor(file);
        _editor.Show();
        // Loading is over once all three frames are in the list and the progress bar is hidden
        // again.
        Pump(() => Frames.Count == 3 && !Get<ToolStripProgressBar>(_editor, "tspbProgress").Visible);
        return _editor;
    }

    List<Frame> Frames
    {
        // The editor's live frame list, read fresh on each access.
        get { return Get<List<Frame>>(_editor, "_frames"); }
    }

    void Select(params int[] indices)
    {
        ListView list = Get<ListView>(_editor, "lstImages");
        // Clearing first leaves only the given indices selected; DoEvents lets selection handlers
        // update the picture and the controls.
        list.SelectedItems.Clear();
        foreach (int i in indices)
            list.Items[i].Selected = true;
        Application.DoEvents();
    }

    static Color Pixel(string file, int x, int y)
    {
        // The bitmap is disposed right after one pixel is read, which releases the file it was
        // loaded from.
        using (Bitmap bitmap = new Bitmap(file))
            return bitmap.GetPixel(x, y);
    }

    [Fact]
    public void ExportImage_SavesTheFrameAndTheFrameWithTheStartSign()
    {
        Open();
        string plain = Path.Combine(_dir, "frame.png"), start = Path.Combine(_dir, "start.png");

        // A null third argument exports frame 1 (green) plainly; true asks for the version with
        // the start sign.
        Call(_editor, "ExportFrameImage", 1, plain, null);
        Call(_editor, "ExportFrameImage", 1, start, true);

        using (Bitmap bitmap = new Bitmap(plain))
            Assert.Equal(new Size(64, 48), bitmap.Size);
        Assert.Equal(Color.Lime.ToArgb(), Pixel(plain, 32, 24).ToArgb());
        Assert.Equal(Color.Lime.ToArgb(), Pixel(start, 2, 2).ToArgb());
        // The corner at (2, 2) stays green while the centre is mid grey, so the sign is drawn over
        // the middle of the frame.
        Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), Pixel(start, 32, 24).ToArgb());
    }

    [Fact]
    public void SelectedToFolder_WritesOneFilePerSelectedFrame()
    {
        Open();
        Select(0, 2);

        // The test folder holds no PNG beforehand, so every PNG found afterwards came from this
        // call.
        Call(_editor, "ExportSelectedFramesToFolder", _dir);

        string[] files = Directory.GetFiles(_dir, "*.png").OrderBy(f => f).ToArray();
        // Frames 0 and 2 give two files; sorted by name, the first is red and the second blue.
        Assert.Equal(2, files.Length);
        Assert.Equal(Color.Red.ToArgb(), Pixel(files[0], 1, 1).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), Pixel(files[1], 1, 1).ToArgb());
    }

    [Fact]
    public void SelectedToNewGif_HasTheSelectedFramesAndDelays()
    {
        Open();
        Select(1, 2);
        string file = Path.Combine(_dir, "new.gif");

        Call(_editor, "ExportSelectedFramesToGif", file);

        using (gifengine.GifDecoder decoder = new gifengine.GifDecoder(file))
        {
            // Only frames 1 and 2 are written, and their delays stay 20 and 30.
            Assert.Equal(new[] { 20, 30 }, decoder.Frames.Select(f => f.Delay).ToArray());
            Assert.Equal(Color.Lime.ToArgb(), ((Bitmap)decoder.Frames[0].Image).GetPixel(3, 3).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)decoder.Frames[1].Image).GetPixel(3, 3).ToArgb());
        }
    }

    [Fact]
    public void ConvertToAvi_WritesFrameCountSizeAndRateInTheHeaders()
    {
        Open();
        string file = Path.Combine(_dir, "test.avi");

        Call(_editor, "ExportToAvi", file);

        byte[] avi = File.ReadAllBytes(file);
        Func<int, int> dword = offset => BitConverter.ToInt32(avi, offset);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(avi, 0, 4));
        // The RIFF size excludes the 8 bytes of the RIFF id and the size field.
        Assert.Equal(avi.Length - 8, dword(4));
        Assert.Equal("AVI LIST", System.Text.Encoding.ASCII.GetString(avi, 8, 8));
        // avih: delays 10, 20, 30 at 10 fps give 1 + 2 + 3 frames of 64x48
        Assert.Equal(100000, dword(32));
        // Offset 32 above holds microseconds per frame, and 100000 µs is a tenth of a second;
        // offsets 48, 64 and 68 hold frame count, width and height.
        Assert.Equal(6, dword(48));
        Assert.Equal(64, dword(64));
        Assert.Equal(48, dword(68));
        // strh dwScale/dwRate, then the bottom-up BGR pixels of the last frame (blue)
        Assert.Equal(10, dword(128));
        // Rate divided by scale, 100 / 10, is again 10 frames per second.
        Assert.Equal(100, dword(132));
        // The last frame's data sits before the 8-byte index header and 16 index bytes for each of
        // 6 frames, and takes 64 * 48 * 3 = 9216 bytes of 24-bit pixels.
        int last = avi.Length - 8 - 16 * 6 - 64 * 48 * 3;
        // The first stored pixel is bottom-left, and blue in BGR byte order is 255, 0, 0.
        Assert.Equal(new byte[] { 255, 0, 0 }, avi.Skip(last).Take(3).ToArray());
        // Each LIST's size takes in exactly its chunks (hdrl: avih, strl: strh strf; movi), up to the end of the file.
        Action<int, int> chunks = null;
        chunks = (start, end) =>
        {
            int offset = start;
            // Each step skips an 8-byte header plus the declared size; a LIST is entered after its
            // 4-byte list type.
            for (; offset < end; offset += 8 + dword(offset + 4))
                if (System.Text.Encoding.ASCII.GetString(avi, offset, 4) == "LIST")
                    chunks(offset + 12, offset + 8 + dword(offset + 4));
            // Landing exactly on end shows the sizes add up with no gap and no overrun.
            Assert.Equal(end, offset);
        };
        // Starts after the 12-byte RIFF header and form type.
        chunks(12, avi.Length);
    }

    [Fact]
    public void EditImage_ReloadsTheFrameTheImageEditorChanged()
    {
        Open();
        Select(0);
        string path = Environment.GetEnvironmentVariable("PATH");
        // Puts the stubs/bin folder two levels above the test binaries first on PATH, using the
        // Unix ':' separator, so the editor launches the program found there.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "bin")) + ":" + path);
        try
        {
            // The stand-in image editor negates the frame file: red turns cyan.
            Call(_editor, "tsbtnEditImage_Click", null, EventArgs.Empty);
            // Polls the shown picture until the changed pixel appears, within Pump's 30-second
            // limit.
            Pump(() => ((Bitmap)Get<PictureBox>(_editor, "pictureBox1").Image).GetPixel(5, 5).ToArgb() == Color.Cyan.ToArgb());
        }
        finally
        {
            // PATH is restored even after a timeout, so later tests launch programs from the usual
            // PATH.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // Reloading the edited frame marks the document as changed.
        Assert.True(Get<bool>(_editor, "_dirty"));
    }

    [Fact]
    public void WriteSubtitle_SetsAndClearsTheSubtitleOfTheSelectedFrames()
    {
        Open();
        Select(1, 2);
        ListView list = Get<ListView>(_editor, "lstImages");

        // The prompt is answered with a Cyrillic subtitle, and only the selected frames 1 and 2
        // take it.
        Answer(() => Call(_editor, "tsbtnWriteSubtitle_Click", null, EventArgs.Empty), "Привет");

        Assert.Equal(new[] { null, "Привет", "Привет" }, Frames.Select(f => f.Subtitle).ToArray());
        // Column 4 of a list row shows the frame's subtitle.
        Assert.Equal("Привет", list.Items[2].SubItems[4].Text);
        // Row 40 of the 48-pixel frame lies in the subtitle strip, so some pixel on it differs
        // from plain green.
        using (Bitmap visual = (Bitmap)Call(_editor, "GetVisualImage", 1))
            Assert.Contains(Enumerable.Range(0, 64), x => visual.GetPixel(x, 40).ToArgb() != Color.Lime.ToArgb());

        // Frames 1 and 2 are still selected, and an empty answer clears their subtitle.
        Answer(() => Call(_editor, "tsbtnWriteSubtitle_Click", null, EventArgs.Empty), "");

        Assert.All(Frames, f => Assert.True(string.IsNullOrEmpty(f.Subtitle)));
        Assert.Equal("", list.Items[1].SubItems[4].Text);
    }

    [Fact]
    public void About_EnterLicenseKey_IsRefusedWithTheServersMessage()
    {
        using (AboutForm about = new AboutForm())
        {
            about.Show();
            // The prompt gets the key, and Answer captures the message box that refuses it.
            List<string> shown = Answer(() => Call(about, "btnRegisterProduct_Click", null, EventArgs.Empty), "AAAA-BBBB-CCCC-DDDD");

            // The captured text must hold the error word and repeat the typed key.
            Assert.Contains(shown, text => text.Contains("Ошибка") && text.Contains("AAAA-BBBB-CCCC-DDDD"));
        }
    }
}
