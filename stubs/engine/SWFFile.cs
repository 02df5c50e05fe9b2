// Stand-in for the native Flash player's SWF file (host side): it reads the file's header (stage
// rectangle, frame rate, frame count) and its control tags: the main timeline as definition 0,
// sprites (DefineSprite) and shapes (DefineShape 1-4, with their bounds) under their ids, place,
// remove and label tags per frame, and the exported class names (SymbolClass). Shape outlines,
// text, bitmaps and scripts are the native player's work and are not read; it draws nothing.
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
                // Only the 'F' (uncompressed) and 'C' (zlib) signatures are read here; the SWF
                // format also defines LZMA-compressed files with the signature 'Z', which Flash
                // Player opens but this stub rejects with InvalidDataException.
                if (signature[0] == (byte)'C')
                    body = new ZLibStream(stream, CompressionMode.Decompress);
                else if (signature[0] != (byte)'F')
                    throw new InvalidDataException(path + " is not an uncompressed or zlib SWF file");
                var bits = new BitReader(new BinaryReader(body));
                StageRect = bits.ReadRect();
                FrameRate = bits.Reader.ReadUInt16() / 256f;
                int frameCount = System.Math.Max(1, (int)bits.Reader.ReadUInt16());
                definitions[0] = ReadTimeline(bits.Reader, frameCount);
                bounds[0] = StageRect;
            }
        }

        /// <summary>
        /// Reads a timeline's control tags (the file's, or a sprite's) up to its End tag: shapes and
        /// sprites it defines, its exported class names, and per frame the place and remove tags
        /// with their labels. A MOVE keeps the depth's earlier transform for stepping back.
        /// </summary>
        MovieClipDefinition ReadTimeline(BinaryReader reader, int frameCount)
        {
            var frames = new List<List<PlaylistData>> { new List<PlaylistData>() };
            var labels = new List<FrameLabel>();
            var matrices = new Dictionary<int, Matrix>();
            var colors = new Dictionary<int, ColorTransform>();
            var def = new MovieClipDefinition { FrameCount = frameCount, SwfFile = this };
            while (true)
            {
                int codeAndLength;
                try
                {
                    codeAndLength = reader.ReadUInt16();
                }
                catch (EndOfStreamException)
                {
                    break;
                }
                int code = codeAndLength >> 6, length = codeAndLength & 0x3f;
                if (length == 0x3f)
                    length = reader.ReadInt32();
                if (code == 0)
                    break;
                var tag = new BinaryReader(new MemoryStream(code == 39 ? new byte[0] : reader.ReadBytes(length)));
                var frame = frames[frames.Count - 1];
                // Any tag code not listed here is skipped unread. These include PlaceObject (4)
                // and PlaceObject3 (70), which the SWF format also uses to place characters, so
                // such placements never reach the frame lists. They also include definition tags
                // such as buttons, morph shapes and edit text, so their ids get no definition
                // (GetDefinition gives null) and no bounds (GetBound gives Rectangle.Invalid).
                switch (code)
                {
                    case 1: // ShowFrame
                        frames.Add(new List<PlaylistData>());
                        break;
                    case 2: case 22: case 32: case 83: // DefineShape 1-4
                    {
                        int id = tag.ReadUInt16();
                        // For DefineShape4 this is the shape bounds, which in the SWF format
                        // include the stroke width; the edge bounds that follow them are not read,
                        // so hit tests here use the wider rectangle.
                        bounds[id] = new BitReader(tag).ReadRect();
                        definitions[id] = new ShapeCharacterDefinition { CharacterID = id, SwfFile = this };
                        break;
                    }
                    case 39: // DefineSprite: its own control tags follow
                    {
                        int id = reader.ReadUInt16();
                        definitions[id] = ReadTimeline(reader, System.Math.Max(1, (int)reader.ReadUInt16()));
                        break;
                    }
                    case 26: // PlaceObject2
                    {
                        int flags = tag.ReadByte();
                        var data = new PlaylistData { type = PlaylistData.TagType.PLACE_OBJECT2_TAG, depth = tag.ReadUInt16() };
                        data.placeType = (flags & 1) == 0 ? PlaylistData.PlaceType.PLACE : (flags & 2) != 0 ? PlaylistData.PlaceType.REPLACE : PlaylistData.PlaceType.MOVE;
                        if ((flags & 2) != 0)
                            data.id = tag.ReadUInt16();
                        var bitsOfTag = new BitReader(tag);
                        if ((flags & 4) != 0)
                            data.matrix = bitsOfTag.ReadMatrix();
                        if ((flags & 8) != 0)
                            data.colorTransform = bitsOfTag.ReadColorTransform();
                        if ((flags & 16) != 0)
                            data.ratio = tag.ReadUInt16() / 65535f;
                        if ((flags & 32) != 0)
                            data.name = ReadString(tag);
                        if ((flags & 64) != 0)
                            data.clipDepth = tag.ReadUInt16();
                        if (data.id >= 0)
                            symbolMapping.TryGetValue(data.id, out data.className);
                        Matrix before;
                        ColorTransform colorBefore;
                        data.previousMatrix = matrices.TryGetValue(data.depth, out before) ? before : Matrix.Identity;
                        data.previousColorTransform = colors.TryGetValue(data.depth, out colorBefore) ? colorBefore : ColorTransform.Identity;
                        matrices[data.depth] = data.matrix ?? (data.placeType == PlaylistData.PlaceType.MOVE ? data.previousMatrix.Value : Matrix.Identity);
                        colors[data.depth] = data.colorTransform ?? (data.placeType == PlaylistData.PlaceType.MOVE ? data.previousColorTransform.Value : ColorTransform.Identity);
                        frame.Add(data);
                        break;
                    }
                    case 5: // RemoveObject
                    case 28: // RemoveObject2
                    {
                        var data = new PlaylistData { type = PlaylistData.TagType.REMOVE_OBJECT_TAG };
                        if (code == 5)
                            data.id = tag.ReadUInt16();
                        data.depth = tag.ReadUInt16();
                        matrices.Remove(data.depth);
                        colors.Remove(data.depth);
                        frame.Add(data);
                        break;
                    }
                    case 43: // FrameLabel
                    {
                        var label = new FrameLabel(frames.Count - 1, ReadString(tag));
                        labels.Add(label);
                        def.FrameToLabel[label.frame] = label.name;
                        def.LabelToFrame[label.name] = label.frame;
                        break;
                    }
                    case 76: // SymbolClass: exported class names, 0 for the file's own timeline
                    {
                        int count = tag.ReadUInt16();
                        for (int i = 0; i < count; i++)
                        {
                            int id = tag.ReadUInt16();
                            symbolMapping[id] = ReadString(tag);
                        }
                        break;
                    }
                }
            }
            def.Tags = new PlaylistData[frameCount][];
            for (int i = 0; i < frameCount; i++)
                def.Tags[i] = i < frames.Count ? frames[i].ToArray() : new PlaylistData[0];
            def.Labels = labels.ToArray();
            return def;
        }

        static string ReadString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte b; (b = reader.ReadByte()) != 0;)
                bytes.Add(b);
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// The SWF's bit fields, most significant bit first; each record starts on a byte.
        /// </summary>
        class BitReader
        {
            public readonly BinaryReader Reader;
            int current, left;

            public BitReader(BinaryReader reader)
            {
                Reader = reader;
            }

            uint Unsigned(int count)
            {
                uint value = 0;
                for (int i = 0; i < count; i++)
                {
                    if (left == 0)
                    {
                        current = Reader.ReadByte();
                        left = 8;
                    }
                    value = (value << 1) | (uint)((current >> --left) & 1);
                }
                return value;
            }

            int Signed(int count)
            {
                uint value = Unsigned(count);
                return count > 0 && (value & (1u << (count - 1))) != 0 ? (int)(value | ~((1u << count) - 1)) : (int)value;
            }

            float Fixed(int count) { return Signed(count) / 65536f; }

            /// <summary>In pixels (the file holds twips).</summary>
            public Rectangle ReadRect()
            {
                left = 0;
                int n = (int)Unsigned(5);
                int xMin = Signed(n), xMax = Signed(n), yMin = Signed(n), yMax = Signed(n);
                left = 0;
                return new Rectangle(xMin / 20f, yMin / 20f, (xMax - xMin) / 20f, (yMax - yMin) / 20f);
            }

            public Matrix ReadMatrix()
            {
                left = 0;
                var m = Matrix.Identity;
                if (Unsigned(1) == 1)
                {
                    int n = (int)Unsigned(5);
                    m.M00 = Fixed(n);
                    m.M11 = Fixed(n);
                }
                if (Unsigned(1) == 1)
                {
                    int n = (int)Unsigned(5);
                    m.M10 = Fixed(n);
                    m.M01 = Fixed(n);
                }
                int t = (int)Unsigned(5);
                m.M02 = Signed(t) / 20f;
                m.M12 = Signed(t) / 20f;
                left = 0;
                return m;
            }

            public ColorTransform ReadColorTransform()
            {
                left = 0;
                var c = ColorTransform.Identity;
                bool add = Unsigned(1) == 1, mult = Unsigned(1) == 1;
                int n = (int)Unsigned(4);
                if (mult)
                {
                    c.RedMultiplier = Signed(n) / 256f;
                    c.GreenMultiplier = Signed(n) / 256f;
                    c.BlueMultiplier = Signed(n) / 256f;
                    c.AlphaMultiplier = Signed(n) / 256f;
                }
                if (add)
                {
                    c.RedOffset = Signed(n);
                    c.GreenOffset = Signed(n);
                    c.BlueOffset = Signed(n);
                    c.AlphaOffset = Signed(n);
                }
                left = 0;
                return c;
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
