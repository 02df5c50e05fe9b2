// Stand-in for the host's archive-aware file store. The engine names it AssetStream, GlfStream
// and TalrolinStream (one store); CacheStream is the same store rooted at the cache folder and
// SaveStream at the save folder. Files are plain files under the data folder (the application's
// DataPath), and under "Cache" and "Save" beside it. Zip archives pushed with PushZip are
// searched first, the last pushed first; installed packs (PackManager) next, then the folder.
// A "compressed" file is gzip.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Ixtarex.Engine;

namespace Ixtarex.Util
{
	public class AssetStream : Stream
	{
		static readonly List<ZipArchive> pushed = new List<ZipArchive>();
		static readonly List<ZipArchive> packs = new List<ZipArchive>();
		readonly Stream inner;

		protected AssetStream(Stream inner)
		{
			this.inner = inner;
		}

		public static string DataPath { get { return GameApplication.Instance?.DataPath ?? Directory.GetCurrentDirectory(); } }

		public static string CachePath { get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(DataPath)), "Cache"); } }

		public static string SavePath { get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(DataPath)), "Save"); } }

		/// <summary>
		/// Opens the zip archive at the data path and searches it before everything else until
		/// PopZip; false when there is no such archive (or the file is none). Building the archive first is the Windows
		/// host's work; the archive here is read as it is.
		/// </summary>
		public static bool PushZip(string path, bool needsBuildOnWin)
		{
			var file = Path.Combine(DataPath, path);
			if(!File.Exists(file))
				return false;
			ZipArchive zip;
			try
			{
				zip = ZipFile.OpenRead(file);
			}
			catch(InvalidDataException)
			{
				return false;
			}
			lock(pushed)
				pushed.Add(zip);
			return true;
		}

		public static void PopZip()
		{
			lock(pushed)
			{
				if(pushed.Count == 0)
					return;
				pushed[pushed.Count - 1].Dispose();
				pushed.RemoveAt(pushed.Count - 1);
			}
		}

		/// <summary>
		/// A pack archive that PackManager installed, searched after the pushed archives.
		/// </summary>
		internal static void InstallPack(string zipPath)
		{
			lock(pushed)
				packs.Add(ZipFile.OpenRead(zipPath));
		}

		static ZipArchiveEntry FindEntry(string path)
		{
			var name = path.Replace('\\', '/');
			lock(pushed)
				return Enumerable.Reverse(pushed).Concat(packs).Select(z => z.GetEntry(name)).FirstOrDefault(e => e != null);
		}

		public static bool Exists(string path)
		{
			return FindEntry(path) != null || File.Exists(Path.Combine(DataPath, path));
		}

		public static AssetStream OpenRead(string path, bool compressed = false)
		{
			var entry = FindEntry(path);
			Stream stream;
			if(entry != null)
			{
				// The entry is copied out, as a zip entry stream cannot seek.
				stream = new MemoryStream();
				lock(pushed)
					using(var source = entry.Open())
						source.CopyTo(stream);
				stream.Position = 0;
			}
			else
				stream = File.OpenRead(Path.Combine(DataPath, path));
			return new AssetStream(compressed ? new GZipStream(stream, CompressionMode.Decompress) : stream);
		}

		/// <summary>
		/// Writes a plain file under the data folder, making its folder.
		/// </summary>
		public static AssetStream OpenWrite(string path, bool compressed = false)
		{
			return new AssetStream(Create(Path.Combine(DataPath, path), compressed));
		}

		protected static Stream Create(string file, bool compressed)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
			Stream stream = File.Create(file);
			return compressed ? new GZipStream(stream, CompressionMode.Compress) : stream;
		}

		public static byte[] ReadAllBytes(string path, bool compressed = false)
		{
			using(var stream = OpenRead(path, compressed))
			using(var bytes = new MemoryStream())
			{
				stream.CopyTo(bytes);
				return bytes.ToArray();
			}
		}

		public static string ReadAllText(string path, bool compressed = false)
		{
			using(var reader = new StreamReader(OpenRead(path, compressed)))
				return reader.ReadToEnd();
		}

		public static string[] ReadAllLines(string path, bool compressed = false)
		{
			return ReadAllText(path, compressed).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
		}

		/// <summary>
		/// The data-relative paths of the files in the folder and the pushed archives that match
		/// the pattern ('*' and '?').
		/// </summary>
		public static IEnumerable<string> EnumerateFiles(string directory, string pattern)
		{
			var folder = Path.Combine(DataPath, directory);
			var files = Directory.Exists(folder)
				? Directory.EnumerateFiles(folder, pattern).Select(f => Path.GetRelativePath(DataPath, f).Replace('\\', '/'))
				: Enumerable.Empty<string>();
			var regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", "[^/]*").Replace("\\?", "[^/]") + "$");
			var prefix = directory.Replace('\\', '/').TrimEnd('/') + "/";
			List<string> entries;
			lock(pushed)
				entries = pushed.Concat(packs).SelectMany(z => z.Entries).Select(e => e.FullName)
					.Where(n => n.StartsWith(prefix) && regex.IsMatch(n.Substring(prefix.Length))).ToList();
			return files.Concat(entries).Distinct().ToList();
		}

		public bool IsOpen { get { return inner != null && (inner.CanRead || inner.CanWrite); } }

		/// <summary>
		/// The stream read through a buffer.
		/// </summary>
		public Stream BufferStream()
		{
			return new BufferedStream(this);
		}

		/// <summary>
		/// Writes the text as UTF-8.
		/// </summary>
		public void Write(string text)
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			inner.Write(bytes, 0, bytes.Length);
		}

		public override bool CanRead { get { return inner != null && inner.CanRead; } }
		public override bool CanSeek { get { return inner != null && inner.CanSeek; } }
		public override bool CanWrite { get { return inner != null && inner.CanWrite; } }
		public override long Length { get { return inner.Length; } }
		public override long Position { get { return inner.Position; } set { inner.Position = value; } }
		public override void Flush() { inner.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return inner.Seek(offset, origin); }
		public override void SetLength(long value) { inner.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }

		protected override void Dispose(bool disposing)
		{
			if(disposing)
				inner?.Dispose();
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// The data store under its other names.
	/// </summary>
	public class GlfStream : AssetStream
	{
		GlfStream(Stream inner) : base(inner)
		{
		}
	}

	public class TalrolinStream : AssetStream
	{
		TalrolinStream(Stream inner) : base(inner)
		{
		}
	}

	/// <summary>
	/// Plain files under the cache folder.
	/// </summary>
	public class CacheStream : AssetStream
	{
		CacheStream(Stream inner) : base(inner)
		{
		}

		/// <summary>
		/// Opens the cache file; not open when a file to read is missing.
		/// </summary>
		public CacheStream(string path, TalrolinStream_private.OpenMode mode)
			: base(mode == TalrolinStream_private.OpenMode.Write ? Create(Path.Combine(CachePath, path), false)
				: File.Exists(Path.Combine(CachePath, path)) ? File.OpenRead(Path.Combine(CachePath, path)) : null)
		{
		}

		public static new bool Exists(string path)
		{
			return File.Exists(Path.Combine(CachePath, path));
		}

		public static new CacheStream OpenRead(string path)
		{
			return new CacheStream(File.OpenRead(Path.Combine(CachePath, path)));
		}

		public static CacheStream OpenWrite(string path)
		{
			return new CacheStream(Create(Path.Combine(CachePath, path), false));
		}

		public static byte[] ReadAllBytes(string path)
		{
			return File.ReadAllBytes(Path.Combine(CachePath, path));
		}
	}

	/// <summary>
	/// Plain files under the save folder.
	/// </summary>
	public class SaveStream : AssetStream
	{
		SaveStream(Stream inner) : base(inner)
		{
		}

		public static new bool Exists(string path)
		{
			return File.Exists(Path.Combine(SavePath, path));
		}

		public static string ReadAllText(string path)
		{
			return File.ReadAllText(Path.Combine(SavePath, path));
		}

		public static SaveStream OpenWrite(string path)
		{
			return new SaveStream(Create(Path.Combine(SavePath, path), false));
		}
	}

	/// <summary>
	/// Work on another thread sees the store as the thread that made the scope does; the
	/// archives here are the process's, so every thread sees them already.
	/// </summary>
	public class TalrolinMirrorThreadScope : IDisposable
	{
		public void Dispose()
		{
		}
	}
}

namespace TalrolinStream_private
{
	public enum OpenMode
	{
		Read,
		Write,
	}
}
