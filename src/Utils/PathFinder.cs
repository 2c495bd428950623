/*
 * Gives the file path of the assembly that contains MainEntryPoint2024, and that path's folder, as
 * reported by Assembly.Location.
 */
using System.IO;

namespace AlnoRex.Utils
{
    public static class PathFinder
    {
        public static string GetAssemblyPath()
        {
            return typeof(MainEntryPoint2024).Assembly.Location;
        }

        public static string GetAssemblyDirectory()
    {
            return Path.GetDirectoryName(typeof(MainEntryPoint2024).Assembly.Location);
        }
    }
}
