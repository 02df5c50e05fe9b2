using System.IO;

namespace Ixtarex.Util
{
	/// <summary>
	///     A <see cref="Stream"/> implementatio to drain (but track) IO operations. A NullStream's
	///     Position will always indicate the length of all bytes written. Reading is not supported by this stream.
	/// </summary>
	public class NullStream : Stream
	{
		long _position;

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override void Flush() { }
		/// <summary>
		/// Length mirrors Position, so setting Position also changes Length.
		/// </summary>
		public override long Length => Position;

		public override long Position
		{
			get { return _position; }
			set { _position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new System.InvalidOperationException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Only the count is used. Buffer and offset are never read, so Position grows by count
			// alone.
			Position += count;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new System.InvalidOperationException();
		}

		public override void SetLength(long value)
		{
			throw new System.InvalidOperationException();
		}
	}
}
