// Stand-in for the fingerprint reader's SDK and the readers behind it, which are not here. Each
// file in the folder named by FINGERPRINT_DIR is one connected reader, named by its file name, and
// capturing a fingerprint from it reads that image.
using System;
using System.Drawing;
using System.IO;

namespace FingerprintSdk
{
    public static class FingerprintReaders
    {
        /// <summary>
        /// The names of the readers that are connected now.
        /// </summary>
        public static string[] GetReaders()
        {
            string folder = Environment.GetEnvironmentVariable("FINGERPRINT_DIR");
            if (folder == null || !Directory.Exists(folder))
                return new string[0];
            string[] readers = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
            Array.Sort(readers);
            return readers;
        }

        /// <summary>
        /// Captures one fingerprint image on the reader.
        /// </summary>
        public static Bitmap Capture(string reader)
        {
            if (Array.IndexOf(GetReaders(), reader) < 0)
                throw new InvalidOperationException("The fingerprint reader '" + reader + "' is not connected");
            using (Image image = Image.FromFile(Path.Combine(Environment.GetEnvironmentVariable("FINGERPRINT_DIR"), reader)))
                return new Bitmap(image);
        }
    }
}
