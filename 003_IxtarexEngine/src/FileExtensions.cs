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

        public static Stream ReadAsStream(string path)
        {
            return File.OpenRead(path);
        }

        public static FileStream FileStream(this string path, FileMode mode)
        {
            return new FileStream(path, mode);
        }
    }
}
