// Stand-in for TWAIN, the source manager and the scanners behind it, which are not here. Each file
// in the folder named by TWAIN_DIR is one connected scanner (a source), named by its file name, and
// acquiring a page from it reads that image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Twain
{
    public static class SourceManager
    {
        /// <summary>
        /// The names of the sources that are connected now.
        /// </summary>
        public static List<string> GetSources()
        {
            List<string> sources = new List<string>();
            string folder = Environment.GetEnvironmentVariable("TWAIN_DIR");
            if (folder != null && Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                    sources.Add(Path.GetFileName(file));
            }
            sources.Sort();
            return sources;
        }

        /// <summary>
        /// Opens the source, with parentWindow as the parent of its windows, and acquires one page.
        /// </summary>
        public static Bitmap AcquirePage(string source, IntPtr parentWindow)
        {
            if (!GetSources().Contains(source))
                throw new InvalidOperationException("The TWAIN source '" + source + "' is not available");
            using (Image page = Image.FromFile(Path.Combine(Environment.GetEnvironmentVariable("TWAIN_DIR"), source)))
                return new Bitmap(page);
        }
    }
}
