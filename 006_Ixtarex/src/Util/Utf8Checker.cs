/*
 * Decides whether a file, stream or byte array is well-formed UTF-8. The stream path reads the
 * whole content into one buffer. The array path walks it one encoded character at a time, letting
 * IsValid check each lead byte and its continuation bytes against the allowed ranges.
 */
using System;
using System.IO;

namespace Ixtarex.Util
{
    public class Utf8Checker
    {
        public bool Check(string fileName)
        {
            using (BufferedStream fileStream = new BufferedStream(File.OpenRead(fileName)))
            {
                return IsUtf8(fileStream);
            }
        }
        /// <summary>
        /// Rereads from offset 0 with a doubled buffer until a read comes back short, which is
        /// taken as the whole stream; a 5000-byte stream reads 4096 bytes, then 5000 of 8192, and
        /// stops. The stream must support seeking.
        /// </summary>
        public bool IsUtf8(Stream stream)
        {
            int recommendedBufferSize = 4096;
            byte[] buffer;
            int length;

            while (true)
            {
                buffer = new byte[recommendedBufferSize];

                stream.Seek(0, SeekOrigin.Begin);
                length = stream.Read(buffer, 0, recommendedBufferSize);

                if (length < recommendedBufferSize)
                {
                    break;
                }

                buffer = null;
                recommendedBufferSize *= 2;
            }

            return Utf8Checker.IsUtf8(buffer, length);
        }

        /// <summary>
        /// An empty range is valid; each accepted sequence sets bytes to at least 1, so position
        /// always advances until it reaches length.
        /// </summary>
        public static bool IsUtf8(byte[] buffer, int length)
        {
            int position = 0;
            int bytes = 0;

            while (position < length)
            {
                if (!IsValid(buffer, position, length, ref bytes))
                {
                    return false;
                }

                position += bytes;
            }

            return true;
        }

        /// <summary>
        /// Returns true with bytes set to the length of the sequence starting at position, or false
        /// for a malformed or truncated one; a position at or past length counts as valid with
        /// bytes 0.
        /// </summary>
        public static bool IsValid(byte[] buffer, int position, int length, ref int bytes)
        {
            if (length > buffer.Length)
            {
                throw new ArgumentException("Invalid length");
            }

            if (position > length - 1)
            {
                bytes = 0;
                return true;
            }

            byte ch = buffer[position];

            //ASCII chars
            if (ch <= 0x7F)
            {
                bytes = 1;
                return true;
            }

            // Leads 0xC2 to 0xDF start two-byte sequences; 0xC0 and 0xC1 are left out because they
            // could only encode overlong ASCII.
            if (ch >= 194 && ch <= 223)
            {
                // A lead without enough bytes after it fails, for example 0xC3 as the last byte.
                if (position > length - 2)
                {
                    bytes = 0;
                    return false;
                }

                // Continuation bytes must be 0x80 to 0xBF; 0xC3 0xA9 passes with bytes 2.
                if (buffer[position + 1] < 128 || buffer[position + 1] > 191)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 2;

                return true;
            }

            if (ch == 224)
            {
                if (position > length - 3)
                {
                    bytes = 0;
                    return false;
                }

                // After 0xE0 the second byte starts at 0xA0, ruling out overlong forms below
                // U+0800.
                if (buffer[position + 1] < 160 || buffer[position + 1] > 191 ||
                    buffer[position + 2] < 128 || buffer[position + 2] > 191)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 3;
                return true;
            }

            // After 0xED the second byte must be at most 0x9F, which rules out the encoded
            // surrogates U+D800 to U+DFFF.
            if (ch >= 225 && ch <= 239)
            {
                if (position > length - 3)
                {
                    bytes = 0;
                    return false;
                }

                if (buffer[position + 1] < 128 || buffer[position + 1] > (ch == 237 ? 159 : 191) ||
                    buffer[position + 2] < 128 || buffer[position + 2] > 191)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 3;
                return true;
            }

            if (ch == 240)
            {
                if (position > length - 4)
                {
                    bytes = 0;
                    return false;
                }

                // After 0xF0 the second byte starts at 0x90, ruling out overlong forms below
                // U+10000.
                if (buffer[position + 1] < 144 || buffer[position + 1] > 191 ||
                    buffer[position + 2] < 128 || buffer[position + 2] > 191 ||
                    buffer[position + 3] < 128 || buffer[position + 3] > 191)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 4;
                return true;
            }

            if (ch == 244)
            {
                if (position > length - 4)
                {
                    bytes = 0;
                    return false;
                }

                // After 0xF4 the second byte stops at 0x8F, keeping code points at or below
                // U+10FFFF.
                if (buffer[position + 1] < 128 || buffer[position + 1] > 143 ||
                    buffer[position + 2] < 128 || buffer[position + 2] > 191 ||
                    buffer[position + 3] < 128 || buffer[position + 3] > 191)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 4;
                return true;
            }

            if (ch >= 241 && ch <= 243)
            {
                if (position > length - 4)
                {
                    bytes = 0;
                    return false;
                }

                if (buffer[position + 1] < 128 || buffer[position + 1] > 191 ||
                    buffer[position + 2] < 128 || buffer[position + 2] > 191 ||
                    buffer[position + 3] < 128 || buffer[position + 3] > 191)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 4;
                return true;
            }

            // The remaining leads, 0x80 to 0xC1 and 0xF5 to 0xFF, are never valid starts.
            return false;
        }
    }
}
