using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixtarex.Util
{
    /// <summary>
    /// Provides basic RIFF chunk writing capabilites using a .NET BinaryWriter
    /// </summary>
    public class RiffWriter : BinaryWriter
    {
        /// <summary>
        /// Creates a new RIFF writer using given stream and ASCII encoding.
        /// </summary>
        /// <remarks>The underlying stream must be seekable.</remarks>
        /// <exception cref="System.NotSupportedException">The underlying stream is not seekable.</exception>
        public RiffWriter( Stream stream, bool leaveOpen = false )
            : base( stream, Encoding.ASCII, leaveOpen )
        {
            if ( !stream.CanSeek )
                throw new NotSupportedException( "Only seekable stream are supported for Riff writing" );

            currentWriter = this;
        }

        public static RiffWriter FromStream( Stream stream, bool leaveOpen = false )
        {
            return new RiffWriter( stream, leaveOpen );
        }

        public static RiffWriter FromFile( String fileName )
        {
            return new RiffWriter( File.Create( fileName ) );
        }

        /// <summary>
        /// Begins writing of a new RIFF chunk
        /// </summary>
        public void BeginChunk( string id )
        {
            // Records the header position so EndChunk can patch the size; a zero placeholder size
            // is written now.
            chunkStack.Push( new ChunkInfo { Offset = BaseStream.Position } );
            WriteRiffId( id );
            Write( 0 );
        }

        /// <summary>
        /// Ends writing of current chunk
        /// </summary>
        public void EndChunk()
        {
            var chunkInfo = chunkStack.Pop();

            // The size excludes the 8-byte header (4-byte id and 4-byte size). Example: header at
            // 12, now at 40, gives 20.
            var currentChunkSize = BaseStream.Position - chunkInfo.Offset - 8;
            var currentPosition = BaseStream.Position;

            try
            {
                // Seeks back over the id to the size field, then restores the position even if the
                // write fails.
                BaseStream.Seek( chunkInfo.Offset + 4, SeekOrigin.Begin );
                currentWriter.Write( (UInt32) currentChunkSize );
            }
            finally
            {
                if ( currentPosition != BaseStream.Position )
                    BaseStream.Seek( currentPosition, SeekOrigin.Begin );
            }
        }

        private void EndAllChunks()
        {
            // Closes nested chunks innermost first so each outer size includes its children.
            while ( chunkStack.Count > 0 )
                EndChunk();
        }

        public override void Close()
        {
            EndAllChunks();
            base.Close();
        }

        /// <summary>
        /// Chunks are finished only while the stream is still usable, before the base writer closes
        /// it.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
                EndAllChunks();
            base.Dispose( disposing );
        }

        /// <summary>
        /// Writes RIFF chunk id
        /// </summary>
        /// <exception cref="IOException">Chunk id must be size 4 ASCII string</exception>
        public void WriteRiffId( string id )
        {
            // Only the length is checked; non-ASCII characters are encoded by ASCII encoding's
            // replacement.
            if ( id.Length != 4 )
                throw new IOException( "Invalid RIFF chunk id, must be size 4 ASCII string" );

            Encoding.ASCII.GetBytes( id, 0, 4, idArray, 0 );
            currentWriter.Write( idArray );
        }

        struct ChunkInfo
        {
            public long Offset;
        }

        byte[] idArray = new byte[ 4 ];
        Stack<ChunkInfo> chunkStack = new Stack<ChunkInfo>();
        BinaryWriter currentWriter;
    }
}
