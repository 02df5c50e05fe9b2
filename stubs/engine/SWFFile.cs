// Stand-in for the native Flash player's SWF file (host side): it reads the file's header (stage
// rectangle, frame rate, frame count) and offers the main timeline as definition 0 with that many
// frames. Symbols, shapes and display tags are the native player's work and are not parsed; it
// draws nothing.
using Ixtarex.Engine.UI.Flash;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Ixtarex.Engine
{
    public class SWFFile : IDisposable
    {
        /// <summary>Character id → exported class name.</summary>
        public Dictionary<int, string> symbolMapping = new Dictionary<int, string>();
        /// <summary>Character id → definition.</summary>
        public Dictionary<int, CharacterDefinition> definitions = new Dictionary<int, CharacterDefinition>();
        private Dictionary<int, Rectangle> bounds = new Dictionary<int, Rectangle>();

        public string Path { get; private set; }
        public Rectangle StageRect { get; private set; }
        public float FrameRate { get; private set; }

        public SWFFile(string path)
        {
            Path = path;
            using (var stream = File.OpenRead(path))
            {
                var reader = new BinaryReader(stream);
                byte[] signature = reader.ReadBytes(3);
                reader.ReadByte(); // version
                reader.ReadUInt32(); // uncompressed length
                Stream body = stream;
                if (signature[0] == (byte)'C')
                    body = new ZLibStream(stream, CompressionMode.Decompress);
                else if (signature[0] != (byte)'F')
                    throw new InvalidDataException(path + " is not an uncompressed or zlib SWF file");
                var header = new BinaryReader(body);

                // RECT: 5 bits of field size, then xmin, xmax, ymin, ymax in twips.
                int first = header.ReadByte();
                int nbits = first >> 3;
                int bitCount = 5 + 4 * nbits;
                ulong bits = (ulong)(first & 7);
                int have = 3;
                for (int i = 1; i < (bitCount + 7) / 8; i++)
                {
                    bits = (bits << 8) | header.ReadByte();
                    have += 8;
                }
                bits >>= have - 4 * nbits;
                var v = new int[4];
                for (int i = 3; i >= 0; i--)
                {
                    long raw = (long)(bits & ((1UL << nbits) - 1));
                    if (nbits > 0 && (raw & (1L << (nbits - 1))) != 0)
                        raw -= 1L << nbits;
                    v[i] = (int)raw;
                    bits >>= nbits;
                }
                StageRect = new Rectangle(v[0] / 20f, v[2] / 20f, (v[1] - v[0]) / 20f, (v[3] - v[2]) / 20f);
                FrameRate = header.ReadUInt16() / 256f;
                int frameCount = System.Math.Max(1, (int)header.ReadUInt16());

                var root = new MovieClipDefinition { FrameCount = frameCount, Labels = new FrameLabel[0], SwfFile = this };
                root.Tags = new PlaylistData[frameCount][];
                for (int i = 0; i < frameCount; i++)
                    root.Tags[i] = new PlaylistData[0];
                definitions[0] = root;
                bounds[0] = StageRect;
            }
        }

        public CharacterDefinition GetDefinition(int characterID)
        {
            CharacterDefinition def;
            definitions.TryGetValue(characterID, out def);
            return def;
        }

        public Rectangle GetBound(int characterID)
        {
            Rectangle r;
            return bounds.TryGetValue(characterID, out r) ? r : Rectangle.Invalid;
        }

        /// <summary>
        /// Stand-in for the native shape test: the point is tested against the character's bounds.
        /// </summary>
        public bool PointTestLocal(int characterID, float x, float y)
        {
            return GetBound(characterID).ContainsPoint(new Vector2(x, y));
        }

        /// <summary>
        /// Distance of a camera with Flash's 55 degree field of view that shows the stage width.
        /// </summary>
        public float GetCameraDistance()
        {
            return (float)(StageRect.Width / 2 / System.Math.Tan(55.0 / 2 * System.Math.PI / 180));
        }

        public void Render(RenderShapeData data)
        {
        }

        public void BeginRender()
        {
        }

        public void EndRender()
        {
        }

        public void BeginPreRender()
        {
        }

        public void EndPreRender()
        {
        }

        public void ResetGlyphTextureCaches()
        {
        }

        public void Dispose()
        {
            definitions.Clear();
            symbolMapping.Clear();
        }
    }
}
