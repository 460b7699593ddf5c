using System;
using System.IO;

namespace Cyrofen.Utilities
{
    public static class FontUtils
    {
        public static string WindowsFontDir
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Fonts); }
        }

        /// <summary>
        /// Tells a font by its extension; null is no font.
        /// </summary>
        public static bool IsFontFile(string path)
        {
            if (path == null)
                return false;

            string extension = Path.GetExtension(path).ToUpperInvariant();
            return extension == ".TTF" || extension == ".OTF" || extension == ".TTC";
        }

        /// <summary>
        /// A font counts as installed when a file of its name is in the fonts folder.
        /// </summary>
        public static bool IsFontFileInstalled(string path)
        {
            return File.Exists(Path.Combine(WindowsFontDir, Path.GetFileName(path)));
        }
    }
}
