using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace SecurityToolkit
{
    public static class WriteableBitmapEx
    {
        public enum ImageFormat
        {
            jpg,
            bmp
        }

        /// <summary>
        /// Convert WriteableBitmap to byte[]
        /// </summary>
        /// <param name="bmp">WriteableBitmap</param>
        /// <returns>byte array</returns>
        public static byte[] To32bppByteArray(this WriteableBitmap bmp)
        {
            int[] pixels = bmp.Pixels;
            // Pixels holds one int per pixel, so the byte length is four times the pixel count;
            // e.g. 640x480 gives 307200 ints and 1228800 bytes.
            int len = pixels.Length * 4;
            byte[] result = new byte[len];
            Buffer.BlockCopy(pixels, 0, result, 0, len);
            return result;
        }

        /// <summary>
        /// Convert buffer to WriteableBitmap
        /// </summary>
        /// <param name="bmp">WriteableBitmap</param>
        /// <param name="buffer">Image buffer</param>
        /// <returns>Result WriteableBitmap</returns>
        public static WriteableBitmap From32bppByteArray(this WriteableBitmap bmp, byte[] buffer)
        {
            // A null or empty buffer returns null instead of the bitmap, so callers must check the
            // result.
            if (buffer == null || buffer.Length == 0) return null;
            // Copies buffer.Length bytes into the pixel array, so the buffer may be at most
            // Pixels.Length * 4 bytes or BlockCopy throws.
            Buffer.BlockCopy(buffer, 0, bmp.Pixels, 0, buffer.Length);

            return bmp;
        }

        /// <summary>
        /// Convert buffer to WriteableBitmap
        /// </summary>
        /// <param name="bmp">WriteableBitmap</param>
        /// <param name="buffer">Image buffer</param>
        /// <returns>Result WriteableBitmap</returns>
        public static WriteableBitmap From8bppByteArray(this WriteableBitmap bmp, byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0) return null;
            byte b = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                b = buffer[i];
                // Each buffer byte becomes one opaque gray pixel, so buffer.Length must not exceed
                // Pixels.Length.
                bmp.Pixels[i] = ARGB2Color(255, b, b, b);
            }

            return bmp;
        }

        /// <summary>
        /// Reads jpg from isolated storage and sets WritableBitmap data source.
        /// </summary>
        public static WriteableBitmap FromIsolatedStorage(this WriteableBitmap bmp, string bmpFilePath)
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // When the path is not in isolated storage it is loaded as a relative resource
                // from the application package.
                if (!storage.FileExists(bmpFilePath))
                {
                    return GetBitmapSource(bmp, bmpFilePath);
                }
                using (IsolatedStorageFileStream stream = storage.OpenFile(bmpFilePath, FileMode.Open))
                {
                    bmp.SetSource(stream);
                }
                return bmp;
            }
        }

        public static WriteableBitmap GetBitmapSource(this WriteableBitmap bmp, string path)
        {
            try
            {
                StreamResourceInfo sri = Application.GetResourceStream(new Uri(path, UriKind.Relative));
                bmp.SetSource(sri.Stream);
                return bmp;
            }
            //catch file not found exception and throw more meaningfull one to the user
            catch (Exception ex)
            {
                // Any failure, including a missing resource, becomes a plain Exception whose
                // message carries the path; the inner exception is not kept.
                throw new Exception("WriteableBitmapEx.GetBitmapSource(" + path + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the bitmap as a JPEG file in the "saved" folder of isolated storage.
        /// </summary>
        /// <param name="bmp">Bitmap</param>
        /// <param name="fileName">Name of image file</param>
        public static void ToIsolatedStorage(this WriteableBitmap bmp, string fileName = "", WriteableBitmapEx.ImageFormat format = WriteableBitmapEx.ImageFormat.jpg)
        {
            if (bmp == null) return;
            // The default name is built from the local time down to the second.
            if (fileName == "") fileName = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The extension check ignores case and surrounding spaces; the enum name supplies
            // "jpg" or "bmp".
            if (!fileName.ToLower().Trim().EndsWith("." + format.ToString())) fileName = fileName + "." + format.ToString();
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // An existing file with the same name is replaced.
                if (storage.FileExists("saved/" + fileName))
                    storage.DeleteFile("saved/" + fileName);

                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream("saved/" + fileName, FileMode.Create, FileAccess.Write, storage))
                {
                    bmp.SaveJpeg(stream, bmp.PixelWidth, bmp.PixelHeight, 0, 80);
                }
            }
        }

        /// <summary>
        /// Convert WriteableBitmap to GreyScale bitmap
        /// </summary>
        /// <param name="bmp">WriteableBitmap</param>
        /// <returns>WriteableBitmap in GreyScale</returns>
        public static WriteableBitmap ToGrayscale(this WriteableBitmap bmp)
        {
            if (bmp == null) return null;
            // The result has the same size as the source, and the source pixels are left
            // unchanged.
            WriteableBitmap result = new WriteableBitmap(bmp.PixelWidth, bmp.PixelHeight);
            for (int i = 0; i < bmp.Pixels.Length; i++)
            {
                byte gray = ARGBToGray(bmp.Pixels[i]);
                result.Pixels[i] = ARGB2Color(255, gray, gray, gray);
            }
            return result;
        }

        /// <summary>
        /// turn a 32bpp color buffer into an 8bpp gray buffer
        /// </summary>
        /// <param name="ARGB32bppBuffer">32bpp color buffer</param>
        /// <returns>8bpp gray buffer</returns>
        public static byte[] To8bppByteArray(byte[] ARGB32bppBuffer)
        {
            byte[] result = new byte[ARGB32bppBuffer.Length / 4];
            int count = 0;

            // Steps four bytes per pixel, so the buffer length must be a multiple of 4 or reading
            // i + 3 runs past the end.
            for (int i = 0; i < ARGB32bppBuffer.Length; i += 4)
            {
                // Each pixel is stored little-endian as blue, green, red, alpha.
                result[count] = ARGBTo8bpp(ARGB32bppBuffer[i + 3], ARGB32bppBuffer[i + 2], ARGB32bppBuffer[i + 1], ARGB32bppBuffer[i]);
                count++;
            }

            return result;
        }

        /// <summary>
        /// convert ARGB color to 8bpp gray-scale
        /// </summary>
        /// <param name="pixelColor">Color in form of ARGB</param>
        /// <returns>8bpp gray-scale of original color</returns>
        public static byte ARGBToGray(int pixelColor)
        {
            byte A, R, G, B, avg;
            R = (byte)((pixelColor & 0x00FF0000) >> 16);
            G = (byte)((pixelColor & 0x0000FF00) >> 8);
            B = (byte)((pixelColor & 0x000000FF));

            // Unweighted mean of the three channels, e.g. R=90, G=120, B=150 gives 120; alpha is
            // ignored.
            avg = (byte)((R + G + B) / 3);

            A = 255;
            R = avg;
            G = avg;
            B = avg;

            int Col = ((A << 24) | (R << 16) | (G << 8) | (B));
            // The cast keeps only the low eight bits, which hold the blue channel, equal to avg.
            return (byte)Col;
        }

        /// <summary>
        /// Convert colors in ARGB to 8-bit pixel format
        /// </summary>
        /// <param name="alpha">alpha channel - ignored in color conversion</param>
        /// <param name="red">red channel - one of 3 input channels</param>
        /// <param name="green">green channel - one of 3 input channels</param>
        /// <param name="blue">blue channel - one of 3 input channels</param>
        /// <returns>8bpp pixel value</returns>
        public static byte ARGBTo8bpp(byte alpha, byte red, byte green, byte blue)
        {
            byte avg;

            avg = (byte)((red + green + blue) / 3);

            int Col = ((255 << 24) | (avg << 16) | (avg << 8) | (avg));
            return (byte)Col;
        }

        public static int ARGB2Color(byte A, byte R, byte G, byte B)
        {
            // Packs channels into the ARGB int layout of Pixels; with A=255 the top bit is set, so
            // opaque pixels are negative ints.
            return ((A << 24) | (R << 16) | (G << 8) | (B));
        }
    }
}
