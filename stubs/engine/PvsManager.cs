// Stand-in for the native potentially-visible-set manager of a world: it keeps the world's
// handle, the database loaded, the Collada roots bound to it and the handles of each batched
// segment. Nothing is culled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class PvsManager : Component
    {
        /// <summary>
        /// An object the visibility set knows: its scene node and where it stands.
        /// </summary>
        public struct ObjectInfo
        {
            public IntPtr SceneNode;
            public Vector3 Position;
        }

        readonly Dictionary<Tuple<IntPtr, IntPtr>, IntPtr[]> pvsHandles = new Dictionary<Tuple<IntPtr, IntPtr>, IntPtr[]>();

        public IntPtr Handle { get; private set; }
        public string DatabasePath { get; private set; }
        public List<GameObject> ColladaRoots { get; private set; } = new List<GameObject>();

        protected override void OnCreate()
        {
            base.OnCreate();
            World.InitPvsManager(this);
        }

        internal void InitHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public void LoadDatabase(string path)
        {
            DatabasePath = path;
        }

        public void UnloadDatabase()
        {
            DatabasePath = null;
            ColladaRoots.Clear();
            pvsHandles.Clear();
        }

        public void BindSceneColladaRoots()
        {
            ColladaRoots = World.Root.AllChildren.Where(g => g.IsColladaRoot()).ToList();
        }

        /// <summary>
        /// Records the handles of the segments of a batch (count IntPtr at handles, copied).
        /// </summary>
        public void SetPvsHandles(IntPtr owner, IntPtr batchMesh, IntPtr handles, int count)
        {
            var copy = new IntPtr[count];
            Marshal.Copy(handles, copy, 0, count);
            pvsHandles[Tuple.Create(owner, batchMesh)] = copy;
        }
    }
}
