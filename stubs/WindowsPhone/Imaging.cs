// Stand-in for System.Windows.Media.Imaging: bitmaps keep their bytes or address; nothing is drawn.
using System;
using System.IO;

namespace System.Windows.Media
{
    public class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        internal byte[] Data;
        /// <summary>
        /// Keeps the stream's raw bytes without decoding them, unlike the platform, which decodes
        /// the image.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            var m = new MemoryStream();
            streamSource.CopyTo(m);
            Data = m.ToArray();
        }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source) { Data = source.Data; }
    }
}
