/*
 * Tests for running external programs, reading portable executable headers, validating UTF-8,
 * writing RIFF chunks, and a few small hashing, stream and path helpers. The process facts call
 * the Unix programs echo, false, sleep and sh. One temporary file is used for two header cases and
 * then deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class ProcessAndFormatTests
    {
        [Fact]
        public void RunProcessCapturesOutputAndKillStopsARun()
        {
            var echo = new RunProcess("echo hello world");
            Assert.True(echo.Run(false, true));
            // The captured output includes echo's trailing newline.
            Assert.Equal("hello world\n", echo.Output);
            // The program false exits with a non-zero code, which Run reports as false.
            Assert.False(new RunProcess("false").Run(false));

            var sleep = new RunProcess("sleep", "30");
            var watch = Stopwatch.StartNew();
            // This call must return well before the 30-second sleep ends, because Kill and the
            // elapsed-time check follow it.
            Assert.True(sleep.Run(false, false, false));
            sleep.Kill();
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));

            // Cancelling a blocking run also ends the program's children, which hold its output open.
            var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            watch.Restart();
            // The token fires after 300 ms while sh is waiting on its background sleep. The run
            // reports false and must end far sooner than the 20-second sleep.
            Assert.False(new RunProcess("sh", "-c \"sleep 20 & wait\"").Run(false, false, true, cancel.Token));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void PortableExecutableReadsAManagedDll()
        {
            // The library's own assembly serves as a known managed file.
            var pe = new PortableExecutable(typeof(RunProcess).Assembly.Location);
            Assert.True(pe.Valid);
            Assert.True(pe.Managed);
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not a program");
            // Plain text lacks the header, so it is not valid.
            Assert.False(new PortableExecutable(text).Valid);
            // A PE32+ header for x64: "MZ", the PE header at 0x80, its machine, its optional magic.
            var header = new byte[4096];
            header[0] = (byte)'M';
            header[1] = (byte)'Z';
            // The field at 0x3C holds the offset of the PE signature. Its other bytes stay zero,
            // so the offset is 0x80.
            header[0x3C] = 0x80;
            BitConverter.GetBytes(0x00004550u).CopyTo(header, 0x80);
            BitConverter.GetBytes((ushort)0x8664).CopyTo(header, 0x84);
            // 0x98 is 0x80 plus the 4-byte signature plus the 20-byte file header, which is where
            // the optional header's magic sits.
            BitConverter.GetBytes((ushort)0x020b).CopyTo(header, 0x98);
            File.WriteAllBytes(text, header);
            pe = new PortableExecutable(text);
            Assert.True(pe.Valid);
            Assert.Equal(PortableExecutableMachineType.x64, pe.MachineType);
            File.Delete(text);
        }

        [Fact]
        public void Utf8CheckerFollowsItsRules()
        {
            // a, ñ, € and 😀 take 1, 2, 3 and 4 bytes, so 10 covers the whole buffer.
            Assert.True(Utf8Checker.IsUtf8(Encoding.UTF8.GetBytes("añ€😀"), 10));
            // This sequence encodes a UTF-16 surrogate, which UTF-8 does not allow.
            Assert.False(Utf8Checker.IsUtf8(new byte[] { 0xED, 0xA0, 0x80 }, 3));
            // An overlong two-byte form must be rejected.
            Assert.False(Utf8Checker.IsUtf8(new byte[] { 0xC0, 0xAF }, 2));
            // A three-byte sequence that stops after two bytes must be rejected.
            Assert.False(Utf8Checker.IsUtf8(new byte[] { 0xE2, 0x82 }, 2));
        }

        [Fact]
        public void RiffWriterWritesChunkSizes()
        {
            var stream = new MemoryStream();
            // Disposing the writer is expected to close the open chunks and fill in their sizes.
            using (var writer = new RiffWriter(stream, true))
            {
                writer.BeginChunk("RIFF");
                writer.WriteRiffId("WAVE");
                writer.BeginChunk("data");
                writer.Write(new byte[] { 1, 2, 3, 4, 5, 6 });
            }
            var bytes = stream.ToArray();
            // The total is 4 + 4 + 4 for RIFF, its size field and WAVE, then 4 + 4 for data and
            // its size, plus 6 payload bytes, giving 26. The RIFF size counts everything after its
            // own size field: 26 - 8 = 18.
            Assert.Equal(26, bytes.Length);
            Assert.Equal(18, BitConverter.ToInt32(bytes, 4));
            Assert.Equal("data", Encoding.ASCII.GetString(bytes, 12, 4));
            Assert.Equal(6, BitConverter.ToInt32(bytes, 16));
            // A chunk id must have four characters, so a three-character id throws.
            Assert.Throws<IOException>(() => new RiffWriter(new MemoryStream()).WriteRiffId("ABC"));
        }

        [Fact]
        public void HashesNullStreamAndPathsKeepTheirRules()
        {
            // The hash is deterministic and depends on argument order.
            Assert.Equal(HashSum.FromObjects(1, "a", 2.5f), HashSum.FromObjects(1, "a", 2.5f));
            Assert.NotEqual(HashSum.FromObjects(1, "a"), HashSum.FromObjects("a", 1));

            var sink = new NullStream();
            sink.Write(new byte[10], 0, 10);
            // Written data is discarded, but Length still grows by the number of bytes written.
            Assert.Equal(10, sink.Length);

            // The relative path drops the base directory, and the Linux variant splits on forward
            // slashes.
            Assert.Equal("b/c.txt", MorePath.GetRelative("/a/b/c.txt", "/a"));
            Assert.Equal("/a/b", MorePath.GetDirectoryNameLinux("/a/b/c.txt"));
        }
    }
}
