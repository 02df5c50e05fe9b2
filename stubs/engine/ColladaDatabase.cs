// Stand-in for the native Collada scene database. A scene file is read as COLLADA XML (the
// stand-in's form of a compiled scene): its animation clips are listed, and a constructed scene
// or animator is a node record in unmanaged memory with the layout of ColladaDatabaseNode (the
// root's children are the file's top nodes unless IrrFactory.SkipColladaRootNodeChildren),
// freed by ReleaseScene; an animator's clips are handed to the animation engine's stand-in
// (stubs/nativeengine/animation.c). Nothing is rendered or animated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public partial class ColladaDatabase
    {
        static readonly Dictionary<string, ColladaDatabase> databases = new Dictionary<string, ColladaDatabase>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<IntPtr, List<IntPtr>> nodeChildren = new Dictionary<IntPtr, List<IntPtr>>();

        readonly List<string> clips;

        ColladaDatabase(XDocument document)
        {
            clips = document == null ? new List<string>() : document.Descendants()
                .Where(e => e.Name.LocalName == "animation_clip" || e.Name.LocalName == "clip")
                .Select(e => (string)e.Attribute("id")).ToList();
        }

        /// <summary>
        /// The database of a file, read once and kept until ColladaManager.ReleaseDatabase; null
        /// when there is no such file.
        /// </summary>
        public static ColladaDatabase FromFile(string path)
        {
            lock (databases)
            {
                ColladaDatabase database;
                if (!databases.TryGetValue(path, out database))
                {
                    if (!File.Exists(path))
                        return null;
                    using (var stream = File.OpenRead(path))
                        databases[path] = database = new ColladaDatabase(Parse(stream));
                }
                return database;
            }
        }

        internal static void Release(string path)
        {
            lock (databases)
                databases.Remove(path);
        }

        public int GetAnimationClipCount()
        {
            return clips.Count;
        }

        public string GetAnimationClip(int index)
        {
            return clips[index];
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void ColladaAnimator_AddClip(IntPtr animator, string name, float start, float end);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void ColladaAnimator_Release(IntPtr animator);

        public static IntPtr ConstructAnimator(string fileName)
        {
            return ConstructAnimatorWithClips(fileName);
        }

        public static IntPtr ConstructAnimatorPackacge(string fileName)
        {
            return ConstructAnimatorWithClips(fileName);
        }

        /// <summary>
        /// An animator node whose clips the animation engine is given.
        /// </summary>
        static IntPtr ConstructAnimatorWithClips(string fileName)
        {
            var animator = Construct(fileName, SceneNodeType.EmbeddedAnimatorComponent, false);
            if (animator != IntPtr.Zero)
                foreach (var clip in ClipsOf(fileName))
                    ColladaAnimator_AddClip(animator, clip.Item1, clip.Item2, clip.Item3);
            return animator;
        }

        /// <summary>
        /// The clips of an animation file (animation_clip: id, start and end in seconds), or of a
        /// package (clip: id, and the times of the clip it names in the file its animation's url
        /// points to, relative to the package).
        /// </summary>
        static List<Tuple<string, float, float>> ClipsOf(string fileName)
        {
            var clips = new List<Tuple<string, float, float>>();
            if (!GlfStream.Exists(fileName))
                return clips;
            XDocument document;
            using (var stream = AssetStream.OpenRead(fileName, false))
                document = Parse(stream);
            var elements = document?.Descendants().ToList() ?? new List<XElement>();
            foreach (var e in elements.Where(e => e.Name.LocalName == "animation_clip"))
                clips.Add(Tuple.Create((string)e.Attribute("id"), (float?)e.Attribute("start") ?? 0, (float?)e.Attribute("end") ?? 0));
            var urls = elements.Where(e => e.Name.LocalName == "animation" && e.Attribute("url") != null)
                .ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("url"));
            foreach (var e in elements.Where(e => e.Name.LocalName == "clip"))
            {
                string url;
                if (!urls.TryGetValue((string)e.Attribute("animation") ?? "", out url))
                    continue;
                var source = ClipsOf(Path.Combine(Path.GetDirectoryName(fileName), url)).FirstOrDefault(c => c.Item1 == (string)e.Attribute("clip"));
                if (source != null)
                    clips.Add(Tuple.Create((string)e.Attribute("id"), source.Item2, source.Item3));
            }
            return clips;
        }

        public static IntPtr ConstructScene(string fileName, World world, GameObject parent)
        {
            return Construct(fileName, SceneNodeType.Node, !IrrFactory.SkipColladaRootNodeChildren);
        }

        public static void ReleaseScene(IntPtr node)
        {
            List<IntPtr> children;
            lock (nodeChildren)
                if (nodeChildren.TryGetValue(node, out children))
                    nodeChildren.Remove(node);
            foreach (var child in children ?? new List<IntPtr>())
                ReleaseScene(child);
            ColladaAnimator_Release(node);
            Marshal.FreeHGlobal(Marshal.ReadIntPtr(node, (int)Marshal.OffsetOf<ColladaDatabaseNode>("uid")));
            Marshal.FreeHGlobal(Marshal.ReadIntPtr(node, (int)Marshal.OffsetOf<ColladaDatabaseNode>("name")));
            Marshal.FreeHGlobal(node);
        }

        public static IEnumerable<ColladaDatabaseNode> GetNodeChildren(IntPtr node)
        {
            List<IntPtr> children;
            lock (nodeChildren)
                nodeChildren.TryGetValue(node, out children);
            return (children ?? new List<IntPtr>()).Select(c => Marshal.PtrToStructure<ColladaDatabaseNode>(c)).ToList();
        }

        /// <summary>
        /// A root node for the asset file; zero when there is no such file.
        /// </summary>
        static IntPtr Construct(string fileName, SceneNodeType type, bool withChildren)
        {
            if (!GlfStream.Exists(fileName))
                return IntPtr.Zero;
            var root = NewNode(fileName, Path.GetFileNameWithoutExtension(fileName), type);
            if (withChildren)
            {
                XDocument document;
                using (var stream = AssetStream.OpenRead(fileName, false))
                    document = Parse(stream);
                var scene = document?.Descendants().FirstOrDefault(e => e.Name.LocalName == "visual_scene");
                if (scene != null)
                    AddChildren(root, scene);
            }
            return root;
        }

        static void AddChildren(IntPtr node, XElement element)
        {
            foreach (var child in element.Elements().Where(e => e.Name.LocalName == "node"))
            {
                var childNode = NewNode((string)child.Attribute("id"), (string)child.Attribute("name"), SceneNodeType.Node);
                lock (nodeChildren)
                {
                    if (!nodeChildren.ContainsKey(node))
                        nodeChildren[node] = new List<IntPtr>();
                    nodeChildren[node].Add(childNode);
                }
                AddChildren(childNode, child);
            }
        }

        static IntPtr NewNode(string uid, string name, SceneNodeType type)
        {
            IntPtr node = Marshal.AllocHGlobal(Marshal.SizeOf<ColladaDatabaseNode>());
            Marshal.WriteIntPtr(node, (int)Marshal.OffsetOf<ColladaDatabaseNode>("Node"), node);
            Marshal.WriteIntPtr(node, (int)Marshal.OffsetOf<ColladaDatabaseNode>("uid"), Marshal.StringToHGlobalAnsi(uid));
            Marshal.WriteIntPtr(node, (int)Marshal.OffsetOf<ColladaDatabaseNode>("name"), Marshal.StringToHGlobalAnsi(name));
            Marshal.WriteInt32(node, (int)Marshal.OffsetOf<ColladaDatabaseNode>("Type"), (int)type);
            return node;
        }

        /// <summary>
        /// The file as XML; null when it is not XML (a compiled scene the stand-in cannot read).
        /// </summary>
        static XDocument Parse(Stream stream)
        {
            try
            {
                return XDocument.Load(stream);
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }

    public static class ColladaManager
    {
        /// <summary>
        /// Forgets the database read from the file, so the next read sees the file anew.
        /// </summary>
        public static void ReleaseDatabase(string path)
        {
            ColladaDatabase.Release(path);
        }
    }

    public static class IrrFactory
    {
        /// <summary>
        /// Constructed scenes leave out the children of the Collada root node while this is set.
        /// </summary>
        public static bool SkipColladaRootNodeChildren { get; set; } = true;
    }
}
