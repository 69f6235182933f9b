namespace animatedgifeditor
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Кадр редактируемого GIF. Изображение кадра хранится в файле ImageInfo.ImageFile во временной папке.
    /// </summary>
    internal class Frame : gifengine.GifFrame
    {
        public Frame(gifengine.FrameImageInfo imageInfo)
            : base(imageInfo)
        {
        }

        /// <summary>
        /// Файл индексированного изображения кадра, взятого из GIF без изменений; null, если изображение кадра менялось
        /// </summary>
        public string IndexedImageFile { get; set; }

        /// <summary>
        /// Субтитр кадра; null или пустая строка, если его нет
        /// </summary>
        public string Subtitle { get; set; }
    }

    /// <summary>
    /// Изображение с задержкой (в сотых долях секунды), добавляемое в GIF как кадр
    /// </summary>
    internal class SimplifiedGifFrame
    {
        public SimplifiedGifFrame(Image image, int delay)
        {
            Image = image;
            Delay = delay;
        }

        public Image Image { get; private set; }

        public int Delay { get; private set; }
    }

    /// <summary>
    /// "Визуальное" изображение кадра: кадр целиком, как он виден при проигрывании
    /// </summary>
    internal class ImageInfo
    {
        public ImageInfo(string imageFile, Size imageSize, int frameIndex)
        {
            ImageFile = imageFile;
            ImageSize = imageSize;
            FrameIndex = frameIndex;
        }

        public string ImageFile { get; private set; }

        /// <summary>
        /// Size.Empty, пока изображение не построено
        /// </summary>
        public Size ImageSize { get; set; }

        /// <summary>
        /// Номер кадра в файле GIF, из которого изображение строится по требованию; -1, если кадр добавлен из картинки
        /// </summary>
        public int FrameIndex { get; private set; }
    }

    /// <summary>
    /// Субтитр из текстового файла: текст и время начала в секундах
    /// </summary>
    internal class Subtitle
    {
        public Subtitle(string text, decimal startTime)
        {
            Text = text;
            StartTime = startTime;
        }

        public string Text { get; private set; }

        public decimal StartTime { get; private set; }
    }

    /// <summary>
    /// Комментарий кадра GIF вида "назначение:значение", например "Субтитры:Привет"
    /// </summary>
    internal class GifFrameComment
    {
        private const char Separator = ':';

        public GifFrameComment(string comment)
        {
            Usage = string.Empty;
            Value = comment ?? string.Empty;
            int index = Value.IndexOf(Separator);
            if (index > 0)
            {
                Usage = Value.Substring(0, index);
                Value = Value.Substring(index + 1);
            }
        }

        public GifFrameComment(string usage, string value)
        {
            Usage = usage;
            Value = value;
        }

        public string Usage { get; private set; }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Usage + Separator + Value;
        }
    }

    /// <summary>
    /// Элемент списка способов обработки кадра (DisplayMember "Name", ValueMember "Method")
    /// </summary>
    internal class DisposalMethodItem
    {
        public DisposalMethodItem(gifengine.DisposalMethod method)
        {
            Method = method;
            switch (method)
            {
                case gifengine.DisposalMethod.DoNotDispose:
                    Name = "Не удалять";
                    break;
                case gifengine.DisposalMethod.RestoreToPrevious:
                    Name = "Восстановить предыдущий";
                    break;
                case gifengine.DisposalMethod.RestoreToBackgroundColor:
                    Name = "Восстановить фон";
                    break;
                default:
                    Name = "Не указан";
                    break;
            }
        }

        public string Name { get; private set; }

        public gifengine.DisposalMethod Method { get; private set; }
    }
}
