/*
 * Runs the library's flow once, in a fixed order: connect, read the identity, check for a
 * document, set the lights, scan, then fetch the images and OCR. The images and OCR come from the
 * last Scan. Exit code 0 means every step succeeded. An empty scanner gives 1, and so does any
 * PsaException, which is printed with its Result code.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Calrefen.FullPage.Example
{
    /// <summary>
    /// Example of the library: connects to the scanner, prints its info, scans the document on it
    /// with all four lights and writes the images and the OCR text to the folder given (or here).
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : ".";
            try
            {
                Api.ConnectToDevice();
                DeviceInfo info = Api.GetDeviceInfo();
                Console.WriteLine("Device version {0}, number {1}, VID {2:X4}, PID {3:X4}", info.Version, info.Number, info.Vid, info.Pid);
                Console.WriteLine("Features: {0}", info.Features);
                // GetProperty returns the given default when the device lacks the property, so a
                // missing serial or firmware string prints (none) instead of throwing.
                Console.WriteLine("Serial number: {0}", Api.GetProperty(PropertyKey.DeviceSerialNumber, "(none)"));
                Console.WriteLine("Firmware: {0}", Api.GetProperty(PropertyKey.DeviceFirmwareVersionString, "(none)"));
                if (!Api.IsDocumentPresent())
                {
                    Console.WriteLine("No document on the scanner.");
                    return 1;
                }
                Api.SetScanSettings(new ScanSettings
                {
                    Infrared = ScanLightFlags.Use,
                    Visible = ScanLightFlags.Use,
                    Ultraviolet = ScanLightFlags.Use,
                    UltravioletVisible = ScanLightFlags.Use
                });
                Api.Scan();
                // Writes one file per LightSource value, named after it, such as Visible.png.
                // GetImage throws PsaException for a light with no image, which ends the run
                // through the catch, keeping the files written so far.
                foreach (LightSource light in Enum.GetValues(typeof(LightSource)))
                {
                    string file = Path.Combine(folder, light + ".png");
                    using (Bitmap image = Api.GetImage(light))
                        image.Save(file, ImageFormat.Png);
                    Console.WriteLine("Wrote " + file);
                }
                // GetOcrPc gives null when the scan found no OCR text, and an empty ocr.txt is
                // written then.
                File.WriteAllText(Path.Combine(folder, "ocr.txt"), Api.GetOcrPc() ?? "");
                Console.WriteLine("Wrote " + Path.Combine(folder, "ocr.txt"));
                Api.DisconnectFromDevice();
                return 0;
            }
            catch (PsaException ex)
            {
                Console.WriteLine("{0}: {1}", ex.Result, ex.Message);
                return 1;
            }
        }
    }
}
