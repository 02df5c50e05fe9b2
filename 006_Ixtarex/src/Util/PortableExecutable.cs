/*
 * Reads a file's DOS and PE headers to report whether the file is a valid image, its machine type,
 * and whether it has a CLI header, which marks managed code. Any exception during parsing leaves
 * Valid false, but an error while opening the file propagates.
 */
using System.IO;
using Ixtarex.Logs;

namespace Ixtarex.Util
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
	public class PortableExecutable
	{
		private const uint MagicDos = 0x5A4D; // "MZ"
		private const int NewHeaderOffsetOffset = 0x3C;
		private const int ComDataOffset32 = 208;
		private const int ComDataOffset64 = 224;
		private const uint NtSignature = 0x00004550;   // "PE\0\0"
		private const ushort OptionMagic32 = 0x010b;
		private const ushort OptionMagic64 = 0x020b;

		private byte[] header;

		public PortableExecutable(string fileName)
		{
			using (FileStream stream = File.OpenRead(fileName))
			using (var reader = new BinaryReader(stream))
			{
				try
				{
					header = new byte[4096];
					// The first 4096 bytes are copied into header, then the position is reset so
					// that parsing starts at offset 0.
					stream.Read(header, 0, 4096);
					stream.Position = 0;
					Valid = ParseHeader(reader);
				}
				catch
				{
					Valid = false;
				}
			}
		}

		private bool ParseHeader(BinaryReader reader)
		{
			if (reader.ReadUInt16() != MagicDos)
			{
				return false;
			}

			// Skips to offset 0x3C, reads the new-header offset stored there, then skips forward
			// to it; e.g. an offset of 0x80 means skipping 64 more bytes.
			reader.ReadBytes(NewHeaderOffsetOffset - sizeof(ushort));
			int newHeaderOffset = reader.ReadInt32();
			reader.ReadBytes(newHeaderOffset - NewHeaderOffsetOffset - sizeof(int));
			if (reader.ReadUInt32() != NtSignature)
			{
				return false;
			}

			MachineType = (PortableExecutableMachineType) reader.ReadUInt16();

			// Skips the remaining 18 bytes of the COFF file header, which lands on the optional
			// header magic.
			reader.ReadBytes(18);

			var optionMagic = reader.ReadUInt16();
			switch (optionMagic)
			{
				case OptionMagic32:
					// Skips 204 bytes for PE32 and 220 for PE32+, which is each constant minus 4.
					reader.ReadBytes(ComDataOffset32 - sizeof(ushort) * 2);
					break;
				case OptionMagic64:
					reader.ReadBytes(ComDataOffset64 - sizeof(ushort) * 2);
					break;
				default:
					return false;
			}

			// Skips two bytes to reach optional-header offset 208 or 224, then reads the low 16
			// bits of the CLI header directory address; a nonzero value sets Managed.
			reader.ReadUInt16();
			var comVirtualAddress = reader.ReadUInt16();
			Managed = comVirtualAddress > 0;

			return true;
		}

		public bool Valid { get; private set; }
		public PortableExecutableMachineType MachineType { get; private set; }
		public bool Managed { get; private set; }
	}
}
