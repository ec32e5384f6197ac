// Stand-in for Silverlight's imaging (System.Windows.Media.Imaging) and the phone's JPEG extensions;
// JPEG/PNG decoding and encoding hand on to SixLabors.ImageSharp.
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
    }

    public static class Colors
    {
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
    }

    public abstract class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        /// <summary>Decodes a JPEG or PNG stream.</summary>
        public void SetSource(Stream streamSource)
        {
            using (var img = SixLabors.ImageSharp.Image.Load<Bgra32>(streamSource))
            {
                PixelWidth = img.Width;
                PixelHeight = img.Height;
                var px = new Bgra32[img.Width * img.Height];
                img.CopyPixelDataTo(px);
                var argb = new int[px.Length];
                for (int i = 0; i < px.Length; i++) argb[i] = (int)px[i].PackedValue;
                OnDecoded(argb);
            }
        }

        protected virtual void OnDecoded(int[] argb) { }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        /// <summary>
        /// `PixelWidth` and `PixelHeight` stay 0 for an image given by `UriSource`, since nothing
        /// is loaded here. Silverlight fills them in once the image has been fetched and decoded.
        /// </summary>
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        /// <summary>A package image; it is only named here, never drawn.</summary>
        public Uri UriSource { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        /// <summary>One premultiplied ARGB int per pixel.</summary>
        public int[] Pixels { get; private set; }

        protected override void OnDecoded(int[] argb) { Pixels = argb; }
    }

    /// <summary>The phone's JPEG extensions.</summary>
    public static class Extensions
    {
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            var px = new Bgra32[bitmap.Pixels.Length];
            for (int i = 0; i < px.Length; i++) px[i] = new Bgra32 { PackedValue = (uint)bitmap.Pixels[i] };
            using (var img = SixLabors.ImageSharp.Image.LoadPixelData(px, bitmap.PixelWidth, bitmap.PixelHeight))
            {
                if (targetWidth != bitmap.PixelWidth || targetHeight != bitmap.PixelHeight) img.Mutate(c => c.Resize(targetWidth, targetHeight));
                img.Save(targetStream, new JpegEncoder { Quality = quality });
            }
        }
    }
}
