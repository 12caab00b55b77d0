using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Calrefen.FullPage
{
    public class Tools
    {
        /// <summary>
        /// Convert C-Style char-string from byte[] to C# string
        /// </summary>
        /// <param name="data">Data from dll</param>
        /// <returns>String data</returns>
        public static string CstrToString(byte[] data)
        {
            // ASCII decoding turns bytes above 127 into '?', so only plain ASCII text survives.
            Encoding enc = Encoding.ASCII;

            // The index of the first zero byte is the string length; it is -1 when no terminator
            // is present.
            Int32 strLength = Array.FindIndex(data, 0, delegate(byte x) { return x == 0; });

            if (strLength >= 0)
            {
                return enc.GetString(data, 0, strLength);
            }

            // No terminator was found, so the whole array is decoded.
            return enc.GetString(data);
        }

        /// <summary>
        /// Convert raw bitmap data to bitmap object
        /// </summary>
        /// <param name="rawData">Data from dll</param>
        /// <param name="width">Width of the picture</param>
        /// <param name="height">Height of the picture</param>
        /// <returns>Bitmap object</returns>
        public static Bitmap RawToBitmap(byte[] rawData, Int32 width, Int32 height)
        {
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            unsafe
            {
                Byte* bmpPtr = (Byte*)bmpData.Scan0.ToPointer();
                for (int row = 0; row < height; row++)
                {
                    // Each row starts at Scan0 plus Stride, because GDI+ pads rows to four bytes;
                    // width 5 gives 15 data bytes and stride 16.
                    bmpPtr = ((Byte*)bmpData.Scan0.ToPointer()) + (bmpData.Stride * row);
                    // Raw data is packed RGB without row padding, so rawData needs width*height*3
                    // bytes. Format24bppRgb stores blue, green, red in memory, so the channels are
                    // swapped.
                    for (int col = 0; col < width; col++)
                    {
                        *(bmpPtr + (col * 3 + 2)) = rawData[(row * width + col) * 3 + 0]; // red
                        *(bmpPtr + (col * 3 + 1)) = rawData[(row * width + col) * 3 + 1]; // green
                        *(bmpPtr + (col * 3)) = rawData[(row * width + col) * 3 + 2]; // blue
                    }
                }
            }
            // Bits must be unlocked before the bitmap is saved or drawn.
            bmp.UnlockBits(bmpData);

            return bmp;
        }

        /// <summary>
        /// Convert bitmap object to raw bitmap data, the inverse of RawToBitmap
        /// </summary>
        /// <param name="bmp">Bitmap object</param>
        /// <returns>Packed RGB data, red first, width*height*3 bytes without row padding</returns>
        public static byte[] BitmapToRaw(Bitmap bmp)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            byte[] rawData = new byte[width * height * 3];
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            unsafe
            {
                for (int row = 0; row < height; row++)
                {
                    Byte* bmpPtr = ((Byte*)bmpData.Scan0.ToPointer()) + (bmpData.Stride * row);
                    for (int col = 0; col < width; col++)
                    {
                        rawData[(row * width + col) * 3 + 0] = *(bmpPtr + (col * 3 + 2)); // red
                        rawData[(row * width + col) * 3 + 1] = *(bmpPtr + (col * 3 + 1)); // green
                        rawData[(row * width + col) * 3 + 2] = *(bmpPtr + (col * 3)); // blue
                    }
                }
            }
            bmp.UnlockBits(bmpData);

            return rawData;
        }

        /// <summary>
        /// Convert 8bit data to bitmap object
        /// </summary>
        /// <param name="rawData">Data from dll</param>
        /// <param name="width">Width of the picture</param>
        /// <param name="height">Height of the picture</param>
        /// <returns>Bitmap object</returns>
        public static Bitmap Raw8BitToBitmap(byte[] rawData, Int32 width, Int32 height)
        {
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            unsafe
            {
                Byte* bmpPtr = (Byte*)bmpData.Scan0.ToPointer();
                for (int row = 0; row < height; row++)
                {
                    // Rows are addressed by Stride, because GDI+ pads rows to four bytes.
                    bmpPtr = ((Byte*)bmpData.Scan0.ToPointer()) + (bmpData.Stride * row);
                    for (int col = 0; col < width; col++)
                    {
                        // There is one byte per pixel, so rawData needs width*height bytes.
                        // Writing it to all three channels gives a grey pixel.
                        byte value = rawData[(row * width + col)];
                        *(bmpPtr + (col * 3 + 2)) = value; // red
                        *(bmpPtr + (col * 3 + 1)) = value; // green
                        *(bmpPtr + (col * 3)) = value; // blue
                    }
                }
            }
            bmp.UnlockBits(bmpData);

            return bmp;
        }

        /// <summary>
        /// Convert (uncompressed) bitmap object to PNG-Image.
        /// </summary>
        /// <param name="bmp">Bitmap object</param>
        /// <returns>Byte data of PNG-Picture</returns>
        public static Byte[] BitmapToPng(Bitmap bmp)
        {
            if (bmp != null)
            {
                try
                {
                    using (MemoryStream strm = new MemoryStream())
                    {
                        // GDI+ encoding failures surface as ExternalException, which is caught
                        // here.
                        bmp.Save(strm, ImageFormat.Png);
                        return strm.ToArray();
                    }
                }
                catch (ExternalException eex)
                {
                    eex.GetBaseException();
                }
            }

            // Null is returned for a null bitmap or a failed encode.
            return null;
        }
    }
}
