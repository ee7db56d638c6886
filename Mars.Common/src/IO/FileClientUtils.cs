using System.IO;

namespace Mars.Common.IO
{
    /// <summary>
    /// Checks on file paths.
    /// </summary>
    public static class FileClientUtils
    {
        /// <summary>
        /// True when the path is given and names an existing file.
        /// </summary>
        public static bool IsValidFile(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }
    }
}
