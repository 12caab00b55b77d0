using System;
using System.IO;
using System.Text;
using Calrefen.FullPage;

namespace caldeRa.Tests
{
    /// <summary>
    /// The scanner stand-in's folder (PAGESCAN_DIR), emptied and filled anew by each test that
    /// takes it; one folder for the whole run, so that no test plugs a device in or out by chance.
    /// </summary>
    public class ScannerFolder : IDisposable
    {
        public const string Identity = "Version=3\nNumber=7\nDeviceVid=0x1234\nDevicePid=66\nFeatures=3\nDeviceSerialNumber=SN-0001\nDeviceFirmwareVersionMajor=2\nBatteryChargeLevel=81\nDisplayWidth=320\nDisplayHeight=240\nUvDull=1\nB900Ink=0\nDocumentMotion=0.25\nAmbientLightArtifacts=0.5\n";
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "caldeRa.tests.scanner");

        public ScannerFolder(bool connect = true)
        {
            if (Api.IsDeviceConnected())
                Api.DisconnectFromDevice();
            Environment.SetEnvironmentVariable("PAGESCAN_DIR", Folder);
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Folder))
                File.Delete(file);
            Write("device.txt", Identity);
            if (connect)
                Api.ConnectToDevice();
        }

        public string this[string name]
        {
            get { return Path.Combine(Folder, name); }
        }

        public void Write(string name, string text)
        {
            File.WriteAllText(this[name], text);
        }

        /// <summary>
        /// Writes a binary PPM of made-up pixels and returns them, packed RGB.
        /// </summary>
        public byte[] WritePpm(string name, int width, int height, int seed)
        {
            byte[] pixels = new byte[width * height * 3];
            new Random(seed).NextBytes(pixels);
            byte[] header = Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n255\n", width, height));
            using (FileStream file = File.Create(this[name]))
            {
                file.Write(header, 0, header.Length);
                file.Write(pixels, 0, pixels.Length);
            }
            return pixels;
        }

        public void Dispose()
        {
            if (Api.IsDeviceConnected())
                Api.DisconnectFromDevice();
        }
    }
}
