/*
 * Drives the real Editor window through reflection to check opening, adding, deleting, reordering,
 * timing, saving, subtitles, HTML export and display modes against generated GIFs. EditorFixture
 * copies the editor's settings files and notes the temp folder once per test class, then puts them
 * back. Each EditorTests instance uses its own folder, which it makes the last used folder. Start
 * opens an editor, pumps messages until loading ends and asserts no dialog appeared; Save does the
 * same around SaveFileAs. Answer responds from a WinForms timer to message boxes and the save
 * dialog while an action waits in their modal loops.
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

// The editor keeps its settings and recent files in the user's application data folder and its frame files in
// the temp folder; the tests put back what was there.
public class EditorFixture : IDisposable
{
    /// <summary>
    /// Folder of the editor's settings files under the user's roaming application data.
    /// </summary>
    static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Animated Gif Editor");
    static readonly string Temp = Path.Combine(Path.GetTempPath(), "animatedgifeditor");
    /// <summary>
    /// Taken when the fixture is built, before any editor runs, so Dispose knows whether to remove
    /// each folder entirely.
    /// </summary>
    readonly bool _appDataExisted = Directory.Exists(AppData);
    readonly bool _tempExisted = Directory.Exists(Temp);
    /// <summary>
    /// Original bytes of each tracked settings file; null means the file did not exist.
    /// </summary>
    readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

    public EditorFixture()
    {
        foreach (string name in new[] { "Animated Gif Editor.config", "recent.txt" })
            _files[name] = File.Exists(Path.Combine(AppData, name)) ? File.ReadAllBytes(Path.Combine(AppData, name)) : null;
    }

    public void Dispose()
    {
        // If the folder did not exist before, it is removed with everything the tests wrote;
        // otherwise only the two tracked files are rewritten or deleted.
        if (!_appDataExisted)
            Directory.Delete(AppData, true);
        else
            foreach (KeyValuePair<string, byte[]> file in _files)
            {
                if (file.Value != null)
                    File.WriteAllBytes(Path.Combine(AppData, file.Key), file.Value);
                else
                    File.Delete(Path.Combine(AppData, file.Key));
            }
        // The temp frame folder is removed only when the tests created it.
        if (!_tempExisted)
            Directory.Delete(Temp, true);
    }
}

public class EditorTests : IClassFixture<EditorFixture>, IDisposable
{
    /// <summary>
    /// Includes static members, so Get and Call also work on a Type, for example to reach Editor's
    /// static GetVisualImageWithoutSubtitle.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    readonly string _dir = Path.Combine(Path.GetTempPath(), "editortests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every editor a test opens, closed in Dispose.
    /// </summary>
    readonly List<Editor> _editors = new List<Editor>();

    public EditorTests()
    {
        Directory.CreateDirectory(_dir);
        // Backups of saved GIFs go into the last used folder.
        AppSettings.AnimatedGifLastUsedFolder = _dir;
    }

    public void Dispose()
    {
        // The editors are closed as a user closes them (without unsaved changes), which stops their file watchers.
        foreach (Editor editor in _editors)
        {
            // Clearing the dirty flag first keeps Close from asking about unsaved changes.
            Set(editor, "_dirty", false);
            editor.Close();
            editor.Dispose();
        }
        // About 200 ms of pumping lets close messages and pending callbacks finish before the
        // folder is deleted.
        for (int i = 0; i < 20; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // A file left read-only by a test would stop the recursive delete, so every file is reset
        // to normal first.
        foreach (string file in Directory.GetFiles(_dir, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(_dir, true);
    }

    static T Get<T>(object o, string name)
    {
        // A Type argument means a static lookup with a null target; otherwise the object's own
        // type is searched.
        Type type = o as Type ?? o.GetType();
        FieldInfo field = type.GetField(name, All);
        if (field != null)
            return (T)field.GetValue(o is Type ? null : o);
        // Falls back to a property of that name when no field matches.
        return (T)type.GetProperty(name, All).GetValue(o is Type ? null : o, null);
    }

    static void Set(object o, string name, object value)
    {
        o.GetType().GetField(name, All).SetValue(o, value);
    }

    static object Call(object o, string name, params object[] args)
    {
        Type type = o as Type ?? o.GetType();
        // Each non-null argument must be an instance of its parameter type, and null matches any
        // parameter; the first method meeting this wins.
        MethodInfo method = type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length
            && m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
        try
        {
            // A caller's object[] is handed on as the same array, so a test can read args[1] back
            // after the call.
            return method.Invoke(o is Type ? null : o, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException;
        }
    }

    static void Pump(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 30000, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Answers the next modal dialog (a message box) as a user would, and returns its text.
    // A save dialog gets the name saveAs and its Save button.
    static string Answer(DialogResult answer, Action action, string saveAs = null)
    {
        // Stays null when no message box appeared, which Start and Save check.
        string text = null;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 100;
        timer.Tick += delegate
        {
            // A snapshot of the open forms, because answering closes some of them during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // The save dialog is recognised by a combo box showing the default name.
                ComboBox name = form.Controls.OfType<ComboBox>().FirstOrDefault(c => c.Text == "Новый.gif");
                // Only when a saveAs name is given; otherwise the dialog falls to the branch below
                // and is closed with answer.
                if (form.Modal && saveAs != null && name != null)
                {
                    name.Text = saveAs;
                    // Clicked after this tick: the click's own prompts are answered by the next ticks.
                    form.BeginInvoke((Action)form.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick);
                }
                else if (form.Modal)
                {
                    // The message box draws its text itself: it is read from the form's string fields.
                    text = string.Join(" ", form.GetType().GetFields(All).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form)));
                    // Closes the modal form and makes ShowDialog return answer.
                    form.DialogResult = answer;
                }
            }
        };
        timer.Start();
        action();
        // Stopped and disposed before returning, so no tick answers a later dialog.
        timer.Stop();
        timer.Dispose();
        return text;
    }

    static Bitmap Solid(Color colour, int width = 40, int height = 30)
    {
        // 32-bit ARGB keeps the colour exact; the default size is 40x30.
        Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bitmap))
            g.Clear(colour);
        return bitmap;
    }

    static readonly Color[] Colours = { Color.Red, Color.Lime, Color.Blue, Color.Yellow };

    // A GIF of 4 full frames (red, green, blue, yellow) with delays 10..40 (step delay), looping 3 times;
    // frame 1 has the subtitle comment "Привет".
    string MakeGif(string name = "test.gif", int delay = 10)
    {
        string file = Path.Combine(_dir, name);
        using (FileStream stream = File.Create(file))
        {
            gifengine.AnimatedGifEncoder encoder = new gifengine.AnimatedGifEncoder();
            // A repeat count of 3, which the editor reads back as GifRepetitions.
            encoder.RepeatCount = 3;
            encoder.OutputStream = stream;
            for (int i = 0; i < 4; i++)
            {
                gifengine.GifFrame frame = new gifengine.GifFrame(Solid(Colours[i]));
                // With delay 10 the four frames get 10, 20, 30 and 40; with delay 0 every frame
                // gets 0.
                frame.Delay = delay * (i + 1);
                // The comment carries a label before the colon, and the editor reads only the text
                // after it as the subtitle.
                if (i == 1)
                    frame.Comment = "Субтитры:Привет";
                encoder.AddFrame(frame);
            }
            encoder.Finish();
        }
        return file;
    }

    Editor Start(string gif)
    {
        // The editor's background workers report back through the WinForms context of the test's thread.
        if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Editor editor = new Editor(gif);
        _editors.Add(editor);
        // Any message box raised while showing or loading is captured and closed; loading is over
        // when frames exist and the progress bar is hidden.
        string message = Answer(DialogResult.OK, () =>
        {
            editor.Show();
            // A null file starts an empty editor, so there is nothing to wait for.
            if (gif != null)
                Pump(() => Frames(editor).Count > 0 && !Get<ToolStripProgressBar>(editor, "tspbProgress").Visible);
        });
        // Any dialog during start-up fails the test.
        Assert.Null(message);
        return editor;
    }

    static List<Frame> Frames(Editor editor)
    {
        return Get<List<Frame>>(editor, "_frames");
    }

    static ListView List(Editor editor)
    {
        return Get<ListView>(editor, "lstImages");
    }

    static void Select(Editor editor, params int[] indices)
    {
        ListView list = List(editor);
        list.SelectedItems.Clear();
        foreach (int i in indices)
            list.Items[i].Selected = true;
        Application.DoEvents();
    }

    static Color Pixel(Image image, int x, int y)
    {
        // Copying into a new Bitmap lets any Image, including an animated one, be read at its
        // current frame.
        using (Bitmap bitmap = new Bitmap(image))
            return bitmap.GetPixel(x, y);
    }

    static int[] Delays(Editor editor)
    {
        return Frames(editor).Select(f => f.Delay).ToArray();
    }

    void Save(Editor editor, string file)
    {
        string message = Answer(DialogResult.OK, () =>
        {
            // SaveFileAs must report success; the wait then covers encoding until the dirty flag
            // clears and the progress bar hides.
            Assert.True((bool)Call(editor, "SaveFileAs", file));
            Pump(() => !Get<bool>(editor, "_dirty") && !Get<ToolStripProgressBar>(editor, "tspbProgress").Visible);
        });
        Assert.Null(message);
    }

    [Fact]
    public void Start_OpensTheGifNamedOnTheCommandLine()
    {
        Editor editor = Start(MakeGif());

        Assert.Equal(new[] { 10, 20, 30, 40 }, Delays(editor));
        Assert.Equal(4, List(editor).Items.Count);
        Assert.Equal("Привет", Frames(editor)[1].Subtitle);
        Assert.Equal("Привет", List(editor).Items[1].SubItems[4].Text);
        // The encoder's repeat count of 3 comes back unchanged.
        Assert.Equal(3, Get<int>(editor, "GifRepetitions"));
        // The picture shows the animation until a frame is selected.
        Assert.Equal(4, Get<PictureBox>(editor, "pictureBox1").Image.GetFrameCount(FrameDimension.Time));
        // Selecting frame 2 replaces the animation with that frame's still image.
        Select(editor, 2);
        Assert.Equal(Color.Blue.ToArgb(), Pixel(Get<PictureBox>(editor, "pictureBox1").Image, 5, 5).ToArgb());
        // The opened file becomes the first entry of the recent list under the Open split button.
        Assert.Contains("test.gif", (string)Get<ToolStripSplitButton>(editor, "tssbOpen").DropDownItems[0].Tag);

        // Frames of delay 0 are not shown: a GIF of only such frames opens, without a message, with no frames.
        Editor zero = new Editor(MakeGif("zero.gif", 0));
        _editors.Add(zero);
        // Frames with zero delay are skipped; the wait ends as soon as the picture box gets any
        // image.
        Assert.Null(Answer(DialogResult.OK, () =>
        {
            zero.Show();
            Pump(() => Get<PictureBox>(zero, "pictureBox1").Image != null);
        }));
        Assert.Empty(Frames(zero));
    }

    [Fact]
    public void New_EmptiesTheEditor()
    {
        Editor editor = Start(MakeGif());

        // Afterwards frames and list are empty, the title starts with the default name and Save is
        // disabled.
        Call(editor, "tsbtnNew_Click", null, EventArgs.Empty);

        Assert.Empty(Frames(editor));
        Assert.Equal(0, List(editor).Items.Count);
        Assert.StartsWith("Новый.gif", editor.Text);
        Assert.False(Get<ToolStripButton>(editor, "tsbtnSave").Enabled);
    }

    [Fact]
    public void AddImages_InsertsFramesAfterTheSelection()
    {
        Editor editor = Start(MakeGif());
        string picture = Path.Combine(_dir, "white.png");
        using (Bitmap white = Solid(Color.White))
            white.Save(picture, ImageFormat.Png);
        Select(editor, 0);

        List<SimplifiedGifFrame> images = new List<SimplifiedGifFrame>();
        // Both calls get the same array, so the list filled by AddImagesFromFile is the one
        // AddFrames receives.
        object[] args = { picture, images };
        Call(editor, "AddImagesFromFile", args);
        Call(editor, "AddFrames", args[1]);

        // With frame 0 selected, the white picture goes in at index 1 with delay 10, shifting the
        // rest; it becomes selected and shown.
        Assert.Equal(new[] { 10, 10, 20, 30, 40 }, Delays(editor));
        Assert.Equal(1, List(editor).SelectedIndices[0]);
        Assert.Equal(Color.White.ToArgb(), Pixel(Get<PictureBox>(editor, "pictureBox1").Image, 5, 5).ToArgb());
        Assert.True(Get<bool>(editor, "_dirty"));

        // Only an unreadable picture, the last frame selected: its message, and the frames stay.
        string bad = Path.Combine(_dir, "bad.png");
        File.WriteAllText(bad, "не картинка");
        Select(editor, 4);
        object[] badArgs = { bad, new List<SimplifiedGifFrame>() };
        // An unreadable file shows a message box and adds nothing, so the delays stay as they
        // were.
        Assert.Contains("Неверное изображение", Answer(DialogResult.OK, () => Call(editor, "AddImagesFromFile", badArgs)));
        Call(editor, "AddFrames", badArgs[1]);
        Assert.Equal(new[] { 10, 10, 20, 30, 40 }, Delays(editor));

        // A picture loaded as a frame with nothing selected goes first.
        Select(editor);
        // With nothing selected, the loaded picture goes in at index 0.
        Call(editor, "LoadImageAsFrame", picture);
        Assert.Equal(new[] { 10, 10, 10, 20, 30, 40 }, Delays(editor));
    }

    [Fact]
    public void Delete_RemovesTheSelectedFrames()
    {
        Editor editor = Start(MakeGif());
        Select(editor, 1, 2);

        // Deleting frames 1 and 2 leaves delays 10 and 40.
        Call(editor, "DeleteImage", null, EventArgs.Empty);

        Assert.Equal(new[] { 10, 40 }, Delays(editor));
        // The selection moves to the frame after the deleted ones.
        Assert.Equal(1, List(editor).SelectedIndices[0]);
        // The newly selected frame is the former frame 3, which is yellow.
        Assert.Equal(Color.Yellow.ToArgb(), Pixel(Get<PictureBox>(editor, "pictureBox1").Image, 5, 5).ToArgb());
    }

    [Fact]
    public void MoveUpAndDown_ReorderFrames()
    {
        Editor editor = Start(MakeGif());
        Select(editor, 2);

        // Frame 2 (delay 30) swaps with frame 1.
        Call(editor, "MoveUp", null, EventArgs.Empty);
        Assert.Equal(new[] { 10, 30, 20, 40 }, Delays(editor));
        // Row 2 now starts at 10 + 30 hundredths, so the time column reads 0.4 s; commas are
        // replaced for cultures that use them as decimal separators.
        Assert.Equal("0.4", List(editor).Items[2].SubItems[1].Text.Replace(',', '.'));

        Select(editor, 0);
        // Frame 0 (delay 10) moves below frame 1, giving 30, 10, 20, 40, and index 0 now shows
        // blue.
        Call(editor, "MoveDown", null, EventArgs.Empty);
        Assert.Equal(new[] { 30, 10, 20, 40 }, Delays(editor));
        using (Image image = (Image)Call(editor, "GetVisualImage", 0))
            Assert.Equal(Color.Blue.ToArgb(), Pixel(image, 5, 5).ToArgb());

        // Added pictures are stored as differences; each adds a square to the one before it.
        editor = Start(null);
        // The second editor opened above starts empty; the first stays in _editors for Dispose.
        Bitmap[] pictures = new Bitmap[4];
        List<SimplifiedGifFrame> images = new List<SimplifiedGifFrame>();
        for (int i = 0; i < 4; i++)
        {
            // Each picture copies the one before it and adds one 8x8 square, so neighbouring
            // pictures differ by a single square.
            pictures[i] = i == 0 ? Solid(Color.White) : new Bitmap(pictures[i - 1]);
            using (Graphics g = Graphics.FromImage(pictures[i]))
                g.FillRectangle(new SolidBrush(Colours[i]), 2 + 10 * i, 10, 8, 8);
            pictures[i].Save(Path.Combine(_dir, "p" + i + ".png"), ImageFormat.Png);
            Call(editor, "AddImagesFromFile", Path.Combine(_dir, "p" + i + ".png"), images);
        }
        Call(editor, "AddFrames", images);
        Select(editor, 2);
        Call(editor, "MoveUp", null, EventArgs.Empty);
        // Moving index 2 up gives the picture order 0, 2, 1, 3.
        AssertFramesArePictures(editor, pictures, 0, 2, 1, 3);
        Select(editor, 0, 1);
        // Indices 0 and 1 now hold pictures 0 and 2; moving them down together puts picture 1
        // first, giving 1, 0, 2, 3.
        Call(editor, "MoveDown", null, EventArgs.Empty);
        AssertFramesArePictures(editor, pictures, 1, 0, 2, 3);
    }

    // Each frame, as the editor shows it and as the saved GIF reopens, equals its picture.
    void AssertFramesArePictures(Editor editor, Bitmap[] pictures, params int[] order)
    {
        // The order goes into the file name, for example moved0213.gif, so each check saves to its
        // own file.
        string saved = Path.Combine(_dir, "moved" + string.Concat(order) + ".gif");
        Save(editor, saved);
        // Checks both the editor that moved the frames and a fresh editor reopening the saved
        // file, so the stored frames must survive both redrawing and encoding.
        foreach (Editor shown in new[] { editor, Start(saved) })
            for (int i = 0; i < order.Length; i++)
                using (Bitmap image = (Bitmap)Call(shown, "GetVisualImage", i))
                    Assert.Equal(0, Enumerable.Range(0, image.Width * image.Height).Count(p =>
                        image.GetPixel(p % image.Width, p / image.Width).ToArgb() != pictures[order[i]].GetPixel(p % image.Width, p / image.Width).ToArgb()));
    }

    [Fact]
    public void DelayAndDisposal_ApplyToTheSelectedFrames()
    {
        Editor editor = Start(MakeGif());
        Select(editor, 1, 3);

        // With frames 1 and 3 selected, only they change: 0.5 s becomes a delay of 50.
        Get<ToolStripNumericUpDown>(editor, "tsnudDelay").Value = 0.5m;
        Get<ToolStripComboBox>(editor, "tscboDisposalMethod").ComboBox.SelectedValue = gifengine.DisposalMethod.RestoreToBackgroundColor;

        Assert.Equal(new[] { 10, 50, 30, 50 }, Delays(editor));
        Assert.Equal(gifengine.DisposalMethod.RestoreToBackgroundColor, Frames(editor)[3].DisposalMethod);
        Assert.Equal(gifengine.DisposalMethod.NotSpecified, Frames(editor)[2].DisposalMethod);
        // Column 3 of row 1 shows the text "B" for the new disposal method.
        Assert.Equal("B", List(editor).Items[1].SubItems[3].Text);
        // Filling the controls from another selection changes no frame (the _frameChanging guard).
        Select(editor, 0);
        Assert.Equal(new[] { 10, 50, 30, 50 }, Delays(editor));
        // Selecting frame 0 loads its 0.1 s into the delay box without writing it to frames 1 or
        // 3.
        Assert.Equal(0.1m, Get<ToolStripNumericUpDown>(editor, "tsnudDelay").Value);
    }

    [Fact]
    public void Repetitions_BadTextIsRefusedAndRolledBack()
    {
        Editor editor = Start(MakeGif());
        ToolStripComboBox combo = Get<ToolStripComboBox>(editor, "tscboGifRepetitions");

        // The user opens the options, types into the combo and closes the options again.
        Call(editor, "tsddbOptions_DropDownOpening", null, EventArgs.Empty);
        // The handlers are called in the order the menu raises them; the typed value is checked on
        // close.
        Call(editor, "tsddbOptions_DropDownOpened", null, EventArgs.Empty);
        // Clearing the index makes the typed text, not a list entry, the combo's value.
        combo.ComboBox.SelectedIndex = -1;
        combo.Text = "много";
        // The refusal's message box is captured; afterwards the combo shows 3 again and the
        // document stays clean.
        string message = Answer(DialogResult.OK, () => Call(editor, "tsddbOptions_DropDownClosed", null, EventArgs.Empty));

        Assert.Contains("введите целое число", message);
        Assert.Equal("3", combo.Text);
        Assert.False(Get<bool>(editor, "_dirty"));

        Call(editor, "tsddbOptions_DropDownOpening", null, EventArgs.Empty);
        Call(editor, "tsddbOptions_DropDownOpened", null, EventArgs.Empty);
        combo.ComboBox.SelectedIndex = -1;
        combo.Text = "25";
        Call(editor, "tsddbOptions_DropDownClosed", null, EventArgs.Empty);
        // A whole number typed in is accepted as the repetition count and marks the document as
        // changed.
        Assert.Equal(25, Get<int>(editor, "GifRepetitions"));
        Assert.True(Get<bool>(editor, "_dirty"));
    }

    [Fact]
    public void SaveAs_WritesTheEditsThatReopenGives()
    {
        Editor editor = Start(MakeGif());
        Select(editor, 0);
        // Frame 0 gets 0.7 s, which is a delay of 70; frame 3's subtitle is set directly on its
        // Frame.
        Get<ToolStripNumericUpDown>(editor, "tsnudDelay").Value = 0.7m;
        Frames(editor)[3].Subtitle = "Мир";
        // List entry 1 means -1 repetitions, as GifRepetitions_MapsTheListEntries also shows.
        Get<ToolStripComboBox>(editor, "tscboGifRepetitions").ComboBox.SelectedIndex = 1;
        string saved = Path.Combine(_dir, "saved.gif");

        Save(editor, saved);

        Editor reopened = Start(saved);
        Assert.Equal(new[] { 70, 20, 30, 40 }, Delays(reopened));
        // The subtitles of frames 1 and 3 survive the round trip; the others read back as null.
        Assert.Equal(new[] { null, "Привет", null, "Мир" }, Frames(reopened).Select(f => f.Subtitle).ToArray());
        Assert.Equal(-1, Get<int>(reopened, "GifRepetitions"));
        Select(reopened, 2);
        Assert.Equal(Color.Blue.ToArgb(), Pixel(Get<PictureBox>(reopened, "pictureBox1").Image, 5, 5).ToArgb());
    }

    [Fact]
    public void Save_BacksUpAndRefusesReadOnlyFiles()
    {
        string gif = MakeGif();
        Editor editor = Start(gif);
        Select(editor, 0);
        Get<ToolStripNumericUpDown>(editor, "tsnudDelay").Value = 0.2m;
        long length = new FileInfo(gif).Length;
        // After the refused save, _lastCopyOfFile points to a copy as long as the original file.
        File.SetAttributes(gif, FileAttributes.ReadOnly);

        string message = Answer(DialogResult.OK, () => Call(editor, "tsbtnSave_Click", null, EventArgs.Empty));

        Assert.Contains("только для чтения", message);
        Assert.True(Get<bool>(editor, "_dirty"));
        string backup = Get<string>(editor, "_lastCopyOfFile");
        Assert.Equal(length, new FileInfo(backup).Length);
        File.SetAttributes(gif, FileAttributes.Normal);
        // Once the file is writable again, the same Save succeeds, and a reopen shows frame 0's
        // new delay of 20.
        Call(editor, "tsbtnSave_Click", null, EventArgs.Empty);
        Pump(() => !Get<bool>(editor, "_dirty"));
        Assert.Equal(new[] { 20, 20, 30, 40 }, Delays(Start(gif)));

        // A new GIF saved over a file another program holds open: the reason is shown, and Cancel stops a pending close.
        Editor fresh = Start(null);
        Call(fresh, "AddFrames", new List<SimplifiedGifFrame> { new SimplifiedGifFrame(Solid(Color.Red), 10) });
        string locked = Path.Combine(_dir, "locked.gif");
        DialogResult result = DialogResult.None;
        // FileShare.None keeps the file locked against any other writer during the save. SaveFile
        // opens the save dialog, which Answer fills with the locked path and confirms; the
        // encoding error box is then closed with OK.
        using (new FileStream(locked, FileMode.Create, FileAccess.Write, FileShare.None))
            message = Answer(DialogResult.OK, () => result = (DialogResult)Call(fresh, "SaveFile"), locked);
        Assert.Contains("Ошибка при кодировании gif", message);
        // After the failed save SaveFile returns Cancel.
        Assert.Equal(DialogResult.Cancel, result);
    }

    [Fact]
    public void Save_FollowsTheGlobalColourTableOption()
    {
        Editor editor = Start(MakeGif());
        // The option is global, so it is put back in finally for the other tests.
        bool option = AppSettings.GlobalColorTable;
        try
        {
            string global = Path.Combine(_dir, "global.gif"), local = Path.Combine(_dir, "local.gif");
            AppSettings.GlobalColorTable = true;
            Save(editor, global);
            AppSettings.GlobalColorTable = false;
            Save(editor, local);

            // Byte 10 of the header flags the global colour table.
            Assert.NotEqual(0, File.ReadAllBytes(global)[10] & 0x80);
            // Mask 0x80 is the table-present bit of that byte: it is set in the first file and
            // clear in the second.
            Assert.Equal(0, File.ReadAllBytes(local)[10] & 0x80);
        }
        finally
        {
            AppSettings.GlobalColorTable = option;
        }
    }

    [Fact]
    public void DisplayDifference_ShowsTheStoredFrameImage()
    {
        Editor editor = Start(MakeGif());
        string picture = Path.Combine(_dir, "half.png");
        using (Bitmap half = Solid(Color.Red))
        {
            using (Graphics g = Graphics.FromImage(half))
                g.FillRectangle(Brushes.White, 0, 0, 10, 30);
            half.Save(picture, ImageFormat.Png);
        }
        // Frame 0's disposal is set first; the insert that follows puts the half-white frame at
        // index 1, right after it.
        Frames(editor)[0].DisposalMethod = gifengine.DisposalMethod.DoNotDispose;
        Select(editor, 0);
        List<SimplifiedGifFrame> images = new List<SimplifiedGifFrame>();
        object[] args = { picture, images };
        Call(editor, "AddImagesFromFile", args);
        Call(editor, "AddFrames", args[1]);

        // In the difference view, pixel (20, 5) is red in both frames, so it shows the transparent
        // colour from the recorder settings.
        Call(editor, "tsmiDifference_Click", null, EventArgs.Empty);
        // Frame 1 is stored as its difference from frame 0: unchanged pixels get the transparent colour.
        Assert.Equal(animatedgifrecorder.AppSettings.TransparentColor.ToArgb(), Pixel(Get<PictureBox>(editor, "pictureBox1").Image, 20, 5).ToArgb());
        Assert.True(Get<ToolStripMenuItem>(editor, "tsmiDifference").Checked);

        // Back in the composed image, the same pixel is red again.
        Call(editor, "tsmiDisplayImage_Click", null, EventArgs.Empty);
        Assert.Equal(Color.Red.ToArgb(), Pixel(Get<PictureBox>(editor, "pictureBox1").Image, 20, 5).ToArgb());
    }

    [Fact]
    public void ShowAnimation_ShowsTheEncodedFrames()
    {
        Editor editor = Start(MakeGif());
        Select(editor, 1);
        PictureBox pictureBox = Get<PictureBox>(editor, "pictureBox1");

        Call(editor, "tsbtnShowAnimation_Click", null, EventArgs.Empty);
        // Playing clears the list selection, and the wait ends there.
        Pump(() => List(editor).SelectedItems.Count == 0);

        // The picture box then holds an image with all 4 frames in its time dimension.
        Assert.Equal(4, pictureBox.Image.GetFrameCount(FrameDimension.Time));
    }

    [Fact]
    public void Subtitles_ImportAndExportTxt()
    {
        Editor editor = Start(MakeGif());
        string txt = Path.Combine(_dir, "subtitles.txt");
        // Frames start at 0, 0.1, 0.3 and 0.6 s, so frame 0 takes the first text and frame 2 the
        // second; frame 3, at the range end, gets an empty subtitle, and frame 1 loses its own.
        File.WriteAllText(txt, "Заметка\n0 Начало\n0.3-0.6 Середина\n");

        Call(editor, "ImportSubtitles", SubtitleMaker.ReadTxt(txt));
        Assert.Equal(new[] { "Начало", null, "Середина", "" }, Frames(editor).Select(f => f.Subtitle).ToArray());
        Assert.Equal("Середина", List(editor).Items[2].SubItems[4].Text);

        string exported = Path.Combine(_dir, "exported.txt");
        Call(editor, "ExportSubtitles", exported);
        // Export writes one line per non-empty subtitle with its start time only.
        Assert.Equal(new[] { "0 Начало", "0.3 Середина" }, File.ReadAllLines(exported));
        // The exported file reads back as two entries.
        Assert.Equal(2, SubtitleMaker.ReadTxt(exported).Count);
    }

    [Fact]
    public void Subtitles_AreDrawnOnTheFrame()
    {
        Editor editor = Start(MakeGif());

        // The static variant is called on the type and keeps plain green at the bottom edge.
        using (Image withSubtitle = (Image)Call(editor, "GetVisualImage", 1))
        using (Image without = (Image)Call(typeof(Editor), "GetVisualImageWithoutSubtitle", 1))
        {
            // The subtitle strip is drawn at the bottom of the frame; the top stays the frame's colour.
            Assert.Equal(Color.White.ToArgb(), Pixel(withSubtitle, 1, 28).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), Pixel(without, 1, 28).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), Pixel(withSubtitle, 1, 2).ToArgb());
        }
    }

    [Fact]
    public void StyleSubtitles_OpensTheStyleFileInNotepad()
    {
        string gif = MakeGif();
        Editor editor = Start(gif);
        string log = Path.Combine(_dir, "open.log");
        string path = Environment.GetEnvironmentVariable("PATH");
        // The program launched from PATH logs what it was asked to open to this file, and the test
        // waits until the log exists.
        Environment.SetEnvironmentVariable("STUB_OPEN_LOG", log);
        // Puts the stubs/bin folder two levels above the app path first on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppSettings.AppPath, "..", "..", "stubs", "bin")) + ":" + path);
        try
        {
            Call(editor, "tsmiStyleSubtitles_Click", null, EventArgs.Empty);
            Pump(() => File.Exists(log));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("STUB_OPEN_LOG", null);
        }

        // The style sheet is written next to the GIF with a .css extension and sized to the
        // 40-pixel frame.
        string css = Path.ChangeExtension(gif, ".css");
        Assert.Contains(css, File.ReadAllText(log));
        Assert.Contains("width:40px", File.ReadAllText(css));
    }

    [Fact]
    public void HtmlExport_WritesThePageFromTheTemplates()
    {
        Editor editor = Start(MakeGif());
        string page = Path.Combine(_dir, "page.htm");

        // Template 1 from the app's templates folder, with the output page and a sound path in the
        // same folder.
        Call(editor, "WriteHtmlPage", File.ReadAllText(Path.Combine(AppSettings.AppTemplatesFolder, AppSettings.Templates[1])), page, Path.Combine(_dir, "sound.mp3"));

        string html = File.ReadAllText(page);
        // The start image is written next to the page as page_start.png at the frame size, and the
        // page refers to the GIF and the sound by relative name.
        Assert.Contains("src=\"page_start.png\" width=\"40\" height=\"30\"", html);
        Assert.Contains("'test.gif'", html);
        Assert.Contains("src=\"sound.mp3\"", html);
        // No placeholder starting with [= is left in the page.
        Assert.DoesNotContain("[=", html);
        using (Bitmap start = new Bitmap(Path.Combine(_dir, "page_start.png")))
            Assert.Equal(new Size(40, 30), start.Size);
    }

    [Fact]
    public void HtmlMenu_ListsCustomTemplatesBetweenTheBuiltInAndTheFixedItems()
    {
        Editor editor = Start(MakeGif());
        // A custom template in the user's templates folder; its file name is turned into the title
        // My Audio Page.
        string template = Path.Combine(AppSettings.AppDataTemplatesFolder, "my_audio_page.htm");
        File.WriteAllText(template, "<img src=\"[=gifname]\">");
        ToolStripDropDownButton menu = Get<ToolStripDropDownButton>(editor, "tsddbHtml");
        try
        {
            Call(editor, "tsddbHtml_DropDownOpening", menu, EventArgs.Empty);
            // Opening adds one item for the custom template, making 5; closing removes it again,
            // leaving 4.
            Assert.Equal(5, menu.DropDownItems.Count);
            Assert.Equal("My Audio Page", menu.DropDownItems[2].Text);
            Assert.Equal("tsmiOpenTemplatesFolder", menu.DropDownItems[4].Name);
            Call(editor, "tsddbHtml_DropDownClosed", menu, EventArgs.Empty);
            Assert.Equal(4, menu.DropDownItems.Count);
        }
        finally
        {
            // Removed even when an assertion fails, so later tests see the usual menu.
            File.Delete(template);
        }
    }

    [Fact]
    public void DeleteImage_SelectsTheLastFrameWhenTheTailIsDeleted()
    {
        Editor editor = Start(MakeGif());
        Select(editor, 2, 3);

        // Deleting the last two frames leaves indices 0 and 1, and the selection moves to 1, the
        // new last frame.
        Call(editor, "DeleteImage", null, EventArgs.Empty);

        Assert.Equal(1, List(editor).SelectedIndices[0]);
    }

    [Fact]
    public void CumulativeTime_SumsTheDelaysBeforeTheFrame()
    {
        Editor editor = Start(MakeGif());

        // Frame 3 starts after 10 + 20 + 30 hundredths, which is 0.6 s; row 2 shows 0.3.
        Assert.Equal(0.6m, (decimal)Call(editor, "CalculateCumulativeTime", 3));
        Assert.Equal("0.3", List(editor).Items[2].SubItems[1].Text.Replace(',', '.'));
    }

    [Fact]
    public void SummarizeValues_ShowsOnlySharedValues()
    {
        Editor editor = Start(MakeGif());
        ToolStripComboBox disposal = Get<ToolStripComboBox>(editor, "tscboDisposalMethod");

        Select(editor, 1, 2);
        // Frames 1 and 2 have delays 20 and 30, so the delay box shows 0; both have NotSpecified
        // disposal, and that shared value is shown.
        Assert.Equal(0m, Get<ToolStripNumericUpDown>(editor, "tsnudDelay").Value);
        Assert.Equal(gifengine.DisposalMethod.NotSpecified, disposal.ComboBox.SelectedValue);

        // After frame 2's delay is set to 20, selecting again shows the now shared 0.2 s.
        Frames(editor)[2].Delay = 20;
        Select(editor, 1, 2);
        Assert.Equal(0.2m, Get<ToolStripNumericUpDown>(editor, "tsnudDelay").Value);
    }

    [Fact]
    public void GifRepetitions_MapsTheListEntries()
    {
        Editor editor = Start(null);
        ComboBox combo = Get<ToolStripComboBox>(editor, "tscboGifRepetitions").ComboBox;

        // Entry 0 gives 0, entry 1 gives -1 and entry 4 gives 3.
        combo.SelectedIndex = 0;
        Assert.Equal(0, Get<int>(editor, "GifRepetitions"));
        combo.SelectedIndex = 1;
        Assert.Equal(-1, Get<int>(editor, "GifRepetitions"));
        combo.SelectedIndex = 4;
        Assert.Equal(3, Get<int>(editor, "GifRepetitions"));
    }
}
