using System.IO;

namespace Gartabex
{
    public static class FileHelper
    {
        /// <summary>
        /// Creates the folder that a file path names, when it is missing.
        /// </summary>
        public static void EnsureDirectory(string file)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(folder);
        }
    }
}
