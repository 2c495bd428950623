using System;
using System.IO;
using System.Linq;

namespace AlnoRex.Utils
{
    /// <summary>
    /// File and folder names derived from a document path for export file names.
    /// </summary>
    public static class FileName
    {
        private static readonly char[] InvalidFileNameChars =
            Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

        /// <summary>
        /// "C:\Proj\House.rvt" gives "House"; characters not allowed in file names become '_'.
        /// Null or blank gives an empty string.
        /// </summary>
        public static string CleanFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var name = value.Trim();
            // Only a full path ("C:\..", "\\server\..", "/..") loses its folder and extension; a
            // plain name such as "House_Doors A/B" keeps every part.
            var isFullPath = (name.Length > 2 && char.IsLetter(name[0]) && name[1] == ':')
                             || name.StartsWith("\\", StringComparison.Ordinal)
                             || name.StartsWith("/", StringComparison.Ordinal);
            if (isFullPath)
            {
                name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                var extension = name.LastIndexOf('.');
                if (extension > 0)
                    name = name.Substring(0, extension);
            }

            foreach (var invalidChar in InvalidFileNameChars)
            {
                name = name.Replace(invalidChar, '_');
            }

            return name;
        }

        /// <summary>
        /// The folder of a path; empty for a null or blank path (an unsaved document).
        /// </summary>
        public static string FileDir(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            var lastSeparator = path.LastIndexOfAny(new[] { '\\', '/' });
            return lastSeparator > 0 ? path.Substring(0, lastSeparator) : string.Empty;
        }
    }
}
