using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    public static class BakeableExtension
    {
        public static string GetBakedDataPath(this IBakeable bakeable)
        {
            var component = (Component)bakeable;

            var current = component.World.CurrentLevelPath;
            if (bakeable.UseBaseFileName)
            {
                // Base template takes priority over the template itself, so levels sharing a base
                // share one baked file.
                if (component.World.Root.Template?.Base?.SourceName != null)
                    current = component.World.Root.Template.Base.SourceName;
                else if (component.World.Root.Template?.SourceName != null)
                    current = component.World.Root.Template.SourceName;
            }

            // ChangeExtension swaps the level's extension for the component name, e.g.
            // "Levels/a.lvl" with component "Nav" gives "Baked/Levels/a.Nav". Slashes are
            // normalized so the path is the same on every platform.
            return Path.Combine("Baked", Path.ChangeExtension(current, component.Name)).Replace("\\", "/");
        }

        public static string GetBakedDataPath(this IBakeable bakeable, string ext)
        {
            var component = (Component)bakeable;

            var current = component.World.CurrentLevelPath;
            if (bakeable.UseBaseFileName)
            {
                if (component.World.Root.Template?.Base?.SourceName != null)
                    current = component.World.Root.Template.Base.SourceName;
                else if (component.World.Root.Template?.SourceName != null)
                    current = component.World.Root.Template.SourceName;
            }

            return Path.Combine("Baked", Path.ChangeExtension(current, ext)).Replace("\\", "/");
        }
    }

    /// <summary>
    /// Wrapper around a file that contains "baked" data. <br/>
    /// The file begins with a header containing <see cref="Version"/> and <see cref="Hash"/> values for checking if the data is dirty (e.g. if one or more animations changed).
    /// The actual data begins after this header. Read()/Write() read/write the header themselves and return a stream positioned at the data.
    /// </summary>
    public class BakedData
    {
        private string filePath;

        /// <summary>
        /// Read from the "Version" header in the file. Can either be read from an existing file in the constructor or Read*(),
        /// or set to the new version for writing.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Read from the "Hash" header in the file. Can either be read from an existing file in the constructor or Read*(),
        /// or set to the new hash for writing.
        /// </summary>
        public int Hash { get; set; }

        private BakedData(string filePath)
        {
            this.filePath = filePath;

            // Loading the header here lets IsDirty compare against stored values right away; the
            // data stream itself is discarded.
            if (Exists)
                Read().Dispose();
        }

        /// <summary>
        /// Creates a BakedData instance that points to a file at <see cref="filePath"/>.
        /// </summary>
        public static BakedData Create(string filePath) =>
            new BakedData(filePath);

        public static BakedData Create(IBakeable bakeable) =>
            Create(bakeable.GetBakedDataPath());

        /// <summary>
        /// Returns true if the file pointed towards by <see cref="filePath"/> exists.
        /// </summary>
        public bool Exists => GlfStream.Exists(filePath);

        /// <summary>
        /// Opens the file at <see cref="filePath"/> for reading. The stream will point after the header.
        /// </summary>
        public AssetStream Read()
        {
            // The header is two 32-bit ints, Version then Hash, and must match the order Write()
            // emits them; any reader of the returned stream starts 8 bytes in. A file that Write()
            // compressed starts with the gzip magic bytes and is opened decompressed.
            bool compressed;
            using (var probe = AssetStream.OpenRead(filePath, false))
                compressed = probe.ReadByte() == 0x1f && probe.ReadByte() == 0x8b;
            var stream = AssetStream.OpenRead(filePath, compressed);
            // leaveOpen keeps the stream usable after the reader is disposed, since the caller
            // owns and disposes the returned stream.
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);

            Version = reader.ReadInt32();
            Hash = reader.ReadInt32();
            return stream;
        }

        /// <summary>
        /// Reads the whole file at <see cref="filePath"/> as JSON.
        /// The "Version" and "Hash" values are taken from the properties of the root object.
        /// </summary>
        public JObject ReadJson()
        {
            using var reader = new JsonTextReader(new StreamReader(AssetStream.OpenRead(filePath, false)));
            var root = JObject.Load(reader);

            // Both properties must be present in the root object; the casts throw on a missing
            // key, so a file without them cannot be read.
            Version = (int)root["Version"];
            Hash = (int)root["Hash"];

            return root;
        }

        /// <summary>
        /// Opens the file at <see cref="filePath"/> for writing. The stream will point after the header.
        /// </summary>
        public AssetStream Write(bool compressed = false)
        {
            // Write() emits the header through the given stream, so a compressed file holds it
            // compressed too; Read() tells such a file by its gzip magic bytes.
            var stream = AssetStream.OpenWrite(filePath, compressed);
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);

            writer.Write(Version);
            writer.Write(Hash);
            return stream;
        }

        /// <summary>
        /// Returns a <see cref="JObject"/> holding the "Version" and "Hash" properties, which is written as JSON
        /// to the file at <see cref="filePath"/> using <see cref="CommittableJObject.Commit()"/>.
        /// </summary>
        public CommittableJObject WriteJson()
        {
            // Nothing touches the file until Commit() is called, and each Commit() rewrites the
            // whole file from the current contents.
            return new CommittableJObject(r =>
            {
                using var writer = new JsonTextWriter(new StreamWriter(AssetStream.OpenWrite(filePath, false)))
                {
                    Formatting = Formatting.Indented
                };

                r.WriteTo(writer);
            })
            {
                // The header values are captured when WriteJson() is called, so setting Version or
                // Hash afterwards does not reach the file unless these properties are set again.
                ["Version"] = Version,
                ["Hash"] = Hash
            };
        }

        /// <summary>
        /// A missing file always counts as dirty, so the Version and Hash left at zero are never
        /// compared for it.
        /// </summary>
        public bool IsDirty(int version, int hash) =>
            !Exists || Version != version || Hash != hash;

        public class CommittableJObject : JObject
        {
            private Action<JObject> commit;

            internal CommittableJObject(Action<JObject> commit)
            {
                this.commit = commit;
            }

            public void Commit()
            {
                commit(this);
            }
        }
    }
}
