/*
 * Static path helpers. They compute a relative path through Uri, take the text before the last
 * '/', and filter repeated file-write notifications by last write time. They also rewrite file
 * paths in stack-trace text to their on-disk casing under an application root, and shorten long
 * paths by putting "..." in place of leading folders. The write-time table is a static dictionary
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixtarex.Util
{
    public static class MorePath
    {

        /// <summary>
        /// Both paths go through Uri, so they must be absolute; the result uses '/' separators and
        /// has escapes such as %20 undone. Example: file C:\a\b\c.txt with folder C:\a gives
        /// b/c.txt.
        /// </summary>
        public static string GetRelative(string filePath, string folderPath)
        {
            Uri pathUri = new Uri(filePath);
            // Folder must end in a slash
            if (!folderPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // Without the trailing separator, MakeRelativeUri would treat the last folder as a
                // file, and C:\a would give a/b/c.txt.
                folderPath += Path.DirectorySeparatorChar;
            }

            Uri folderUri = new Uri(folderPath);
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString());
        }

        public static char DirectorySeparatorCharProperty()
        {
            return Path.DirectorySeparatorChar;
        }

        public static char AltDirectorySeparatorCharProperty()
        {
            return Path.AltDirectorySeparatorChar;
        }

        /// <summary>
        /// Example: a/b/c.txt gives a/b; /x gives an empty string, as does a path with no '/'.
        /// </summary>
        public static string GetDirectoryNameLinux(string filePath)
        {
            int lastSlash = filePath.LastIndexOf('/');
            if(lastSlash >= 0)
            {
                return filePath.Remove(lastSlash);
            }

            return "";
        }

        private static Dictionary<string, DateTime> workaroundForDuplicateEvents = new Dictionary<string, DateTime>();

        /// <summary>
        /// Returns true on the first call for a path, and whenever its last write time differs from
        /// the one stored by the previous call; the new time is stored either way.
        /// </summary>
        public static bool TestUniqueWriteEvent(string fullPath)
        {
            bool uniqueTest = true;
            DateTime newDateTime = File.GetLastWriteTime(fullPath);
            DateTime lastUpdate;

            if (workaroundForDuplicateEvents.TryGetValue(fullPath, out lastUpdate))
            {
                uniqueTest = lastUpdate != newDateTime;
            }

            workaroundForDuplicateEvents[fullPath] = newDateTime;
            return uniqueTest;
        }

        private static Regex fileCapture = new Regex(@"(?<=^\s*at\s+.+\s+in\s+).+(?=:line.*$)", RegexOptions.Multiline);

        /// <summary>
        /// Drops segments until the first one equal, ignoring case, to any source root, and puts
        /// the rest under appRoot. Example: C:\build\src\A.cs with root src and appRoot D:\app
        /// tests D:\app\src\A.cs. If that file doesn't exist or appRoot is null, the path comes
        /// back unchanged.
        /// </summary>
        private static string RecaseStackLine(string path, string appRoot, params string[] sourceRoots)
        {
            IEnumerable<String> shortPaths = path.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                .SkipWhile(s => sourceRoots.All(r => string.Compare(r, s, StringComparison.OrdinalIgnoreCase) != 0));
            string shortPath = string.Join(Path.DirectorySeparatorChar.ToString(), shortPaths);

            string thisAsSource = appRoot == null ? null : Path.Combine(appRoot, shortPath);

            if (File.Exists(thisAsSource))
            {
                thisAsSource = GetProperFilePathCapitalization(thisAsSource);
                return thisAsSource;
            }

            return path;
        }

        /// <summary>
        /// Rebuilds the path from the root down, taking each folder name as its parent lists it, so
        /// the casing comes from the file system; the root's name is kept as given.
        /// </summary>
        private static string GetProperDirectoryCapitalization(DirectoryInfo dirInfo)
        {
            DirectoryInfo parentDirInfo = dirInfo.Parent;

            if (null == parentDirInfo)
            {
                return dirInfo.Name;
            }

            return Path.Combine(GetProperDirectoryCapitalization(parentDirInfo), parentDirInfo.GetDirectories(dirInfo.Name)[0].Name);
        }

        private static string GetProperFilePathCapitalization(string filename)
        {
            FileInfo fileInfo = new FileInfo(filename);

            // Get the full name of the parent (This will return with the correct capitalization).
            DirectoryInfo parentDirInfo = fileInfo.Directory;

            return Path.Combine(GetProperDirectoryCapitalization(parentDirInfo), parentDirInfo.GetFiles(fileInfo.Name)[0].Name);
        }

        public static string RecaseStackFileNames(string exceptionString, string appRoot, params string[] sourceRoots)
        {
            return fileCapture.Replace(exceptionString, (m) =>
            {
                return RecaseStackLine(m.Value, appRoot, sourceRoots);
            });
        }

        /// <summary>
        /// Keeps the root, adds "...", then drops leading folder names, each worth its length plus
        /// one separator, until the estimate fits the room left after the file name. On a rooted
        /// directory, dropping starts at the second segment, and the first is never added back.
        /// </summary>
        public static string Shorten(string path, int maxLength)
        {
            if(path.Length <= maxLength)
                return path;

            string directory = Path.GetDirectoryName(path), filename = Path.GetFileName(path);

            bool isAbsolute = Path.IsPathRooted(directory);
            string prepend = Path.GetPathRoot(directory);

            prepend += "...";

            int dirLength1 = directory.Length - prepend.Length;

            int maxLengthForDirNames1 = maxLength - filename.Length - 1 - prepend.Length;

            string[] dirNames = directory.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            int i = isAbsolute ? 1 : 0;

            while ((dirLength1 > maxLengthForDirNames1) && i < dirNames.Length)
            {
                dirLength1 -= (dirNames[i].Length + 1);
                i++;
            }

            for (int j = i; j < dirNames.Length; j++)
                prepend += Path.DirectorySeparatorChar + dirNames[j];

            return prepend + (prepend.Length <= 0 || prepend[prepend.Length - 1] == Path.DirectorySeparatorChar ? "" : Path.DirectorySeparatorChar.ToString()) + filename;
        }
    }
}
