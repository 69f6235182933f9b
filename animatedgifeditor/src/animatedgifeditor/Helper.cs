namespace animatedgifeditor
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Windows.Forms;
    using System.Windows.Forms.Design;

    /// <summary>
    /// Вид экспортируемой HTML-страницы
    /// </summary>
    internal enum MenuExportToHtml
    {
        ExportToHtml,
        ExportToHtml5,
        ExportToCustomHtml
    }

    /// <summary>
    /// Сообщение о шаге длительной операции
    /// </summary>
    public delegate void ProgressDelegate(object sender);

    internal static class Helper
    {
        internal const int PropertyTagFrameDelay = 0x5100;

        /// <summary>
        /// Загружает изображение, не блокируя файл. У многокадрового GIF каждый кадр получает в свойстве 0x5100
        /// массив задержек всех кадров (4 байта на кадр), как в GDI+ Windows.
        /// </summary>
        /// <returns>null, если файл не читается как изображение</returns>
        public static Bitmap LoadBitmap(string path)
        {
            Bitmap bitmap;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The stream stays with the bitmap: GDI+ may read frames from it later.
                bitmap = new Bitmap(new MemoryStream(data));
                if (bitmap.RawFormat.Equals(ImageFormat.Gif) && bitmap.FrameDimensionsList[0] == FrameDimension.Page.Guid && bitmap.GetFrameCount(FrameDimension.Page) > 1)
                {
                    // libgdiplus takes a GIF without the looping block for a multi-page image, which does not animate;
                    // the copy it reads gets a looping block (the loop count itself is read with the GIF decoder).
                    bitmap.Dispose();
                    bitmap = new Bitmap(new MemoryStream(WithLoopingBlock(data)));
                }
            }
            catch
            {
                return null;
            }

            if (bitmap.RawFormat.Equals(ImageFormat.Gif) && Array.IndexOf(bitmap.PropertyIdList, PropertyTagFrameDelay) >= 0)
            {
                FrameDimension frameDimension = new FrameDimension(bitmap.FrameDimensionsList[0]);
                int frameCount = bitmap.GetFrameCount(frameDimension);
                // libgdiplus gives only the active frame's delay; the array of every frame's delay is joined here.
                if (frameCount > 1 && bitmap.GetPropertyItem(PropertyTagFrameDelay).Value.Length < 4 * frameCount)
                {
                    byte[] delays = new byte[4 * frameCount];
                    for (int i = 0; i < frameCount; i++)
                    {
                        bitmap.SelectActiveFrame(frameDimension, i);
                        byte[] delay = bitmap.GetPropertyItem(PropertyTagFrameDelay).Value;
                        Array.Copy(delay, 0, delays, 4 * i, Math.Min(4, delay.Length));
                    }
                    for (int i = 0; i < frameCount; i++)
                    {
                        bitmap.SelectActiveFrame(frameDimension, i);
                        PropertyItem item = bitmap.GetPropertyItem(PropertyTagFrameDelay);
                        item.Value = delays;
                        item.Len = delays.Length;
                        bitmap.SetPropertyItem(item);
                    }
                    bitmap.SelectActiveFrame(frameDimension, 0);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Копия GIF с блоком NETSCAPE2.0 (бесконечный повтор) после глобальной таблицы цветов
        /// </summary>
        private static byte[] WithLoopingBlock(byte[] gif)
        {
            int position = 13;
            if ((gif[10] & 0x80) != 0)
                position += 3 * (2 << (gif[10] & 7));
            byte[] block = { 0x21, 0xFF, 0x0B, (byte)'N', (byte)'E', (byte)'T', (byte)'S', (byte)'C', (byte)'A', (byte)'P', (byte)'E', (byte)'2', (byte)'.', (byte)'0', 0x03, 0x01, 0x00, 0x00, 0x00 };
            byte[] result = new byte[gif.Length + block.Length];
            Array.Copy(gif, result, position);
            Array.Copy(block, 0, result, position, block.Length);
            Array.Copy(gif, position, result, position + block.Length, gif.Length - position);
            return result;
        }

        /// <summary>
        /// Новое имя файла во временной папке программы
        /// </summary>
        public static string TempFileName()
        {
            return Path.Combine(AppSettings.AppTempFolder, Guid.NewGuid().ToString("N") + ".tmp");
        }
    }

    /// <summary>
    /// Поле ввода числа (NumericUpDownEx) на панели инструментов
    /// </summary>
    [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ToolStrip)]
    internal class ToolStripNumericUpDown : ToolStripControlHost
    {
        public ToolStripNumericUpDown()
            : base(new NumericUpDownEx())
        {
        }

        public event EventHandler ValueChanged;

        public NumericUpDownEx NumericUpDown
        {
            get { return (NumericUpDownEx)Control; }
        }

        public decimal Value
        {
            get { return NumericUpDown.Value; }
            set { NumericUpDown.Value = value; }
        }

        protected override void OnSubscribeControlEvents(Control control)
        {
            base.OnSubscribeControlEvents(control);
            ((NumericUpDown)control).ValueChanged += new EventHandler(NumericUpDown_ValueChanged);
        }

        protected override void OnUnsubscribeControlEvents(Control control)
        {
            base.OnUnsubscribeControlEvents(control);
            ((NumericUpDown)control).ValueChanged -= new EventHandler(NumericUpDown_ValueChanged);
        }

        private void NumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (ValueChanged != null)
                ValueChanged(this, e);
        }
    }
}
