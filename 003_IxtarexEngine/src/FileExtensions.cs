using System.IO;

namespace Ixtarex.Util
{
    public static class FileExtensions
    {
        /// <summary>
        /// The file's bytes, or null when there is no such file.
        /// </summary>
        public static byte[] ReadAllBytes(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}
