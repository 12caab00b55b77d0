/*
 * Checks Tools' pixel and string conversions and PsaException.Assert. The assembly attribute turns
 * off parallel runs for every test class, since the tests share environment variables and folders.
 */
using System.Drawing;
using System.Text;
using Calrefen.FullPage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace caldeRa.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void BitmapToRawIsTheInverseOfRawToBitmap()
        {
            // Width 5 makes GDI+ pad each row, which the raw data must not carry.
            byte[] raw = new byte[5 * 2 * 3];
            // Values i * 7 for i up to 29 stay below 256.
            for (int i = 0; i < raw.Length; i++)
                raw[i] = (byte)(i * 7);
            Bitmap bmp = Tools.RawToBitmap(raw, 5, 2);
            // The first three raw bytes, 0, 7 and 14, are read as red, green and blue.
            Assert.Equal(Color.FromArgb(0, 7, 14), bmp.GetPixel(0, 0));
            Assert.Equal(raw, Tools.BitmapToRaw(bmp));
        }

        [Fact]
        public void CstrToStringStopsAtTheTerminatorOrTakesAll()
        {
            // Reading stops at the first zero byte; with no zero, every byte is taken.
            Assert.Equal("AB", Tools.CstrToString(new byte[] { 65, 66, 0, 67 }));
            Assert.Equal("ABC", Tools.CstrToString(Encoding.ASCII.GetBytes("ABC")));
        }

        [Fact]
        public void AssertPassesZeroAndThrowsTheCodeWithTheMessage()
        {
            PsaException.Assert(0);
            PsaException ex = Assert.Throws<PsaException>(() => PsaException.Assert(52, "no device"));
            // Code 52 maps to Device_NotConnected; 0 passes.
            Assert.Equal(Result.Device_NotConnected, ex.Result);
            Assert.Equal("no device", ex.Message);
        }
    }
}
