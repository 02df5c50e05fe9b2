/*
 * Loads a scene file through native scene construction and turns its node tree into a tree of
 * templates. ImportTemplate clears the factory flag that skips root node children, builds the
 * native scene and sets the flag back in a finally block. It then reads the root node from native
 * memory and converts it recursively through ImportNode, letting the world's Collada settings
 * component, if there is one, process each node. The native scene is released in a finally block
 * whether the import succeeds or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;

using Mesh = Ixtarex.Templates.TMesh;
using MeshVertex = Ixtarex.Templates.TMesh.Vertex;
using MeshTriangle = Ixtarex.Templates.TMesh.Triangle;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Newtonsoft.Json;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Ixtarex.Logs;
using Ixtarex.Util;

namespace Ixtarex.Engine {
    /// <summary>
    /// The fields are read straight from native memory by Marshal.PtrToStructure with the struct's
    /// default sequential layout, so their order and types must match the native record; don't
    /// reorder them.
    /// </summary>
    public struct ColladaDatabaseNode
    {
        public IntPtr Node;
        IntPtr uid;
        IntPtr name;
        public SceneNodeType Type;

        /// <summary>
        /// A zero pointer gives null; otherwise the native string is converted and interned, so
        /// nodes with the same UID share one string instance.
        /// </summary>
        public string UID { get { return uid == IntPtr.Zero ? null : MoreReflection.Intern(MoreMarshal.NativeStringToString(uid)); } }
        public string Name { get { return name == IntPtr.Zero ? null : MoreReflection.Intern(MoreMarshal.NativeStringToString(name)); } }

        public IEnumerable<ColladaDatabaseNode> Children
        {
            get
            {
                // The children are read from the native node every time this property is
                // enumerated, so it must be used before the scene is released; ImportTemplate
                // reads the whole tree before ReleaseScene.
                return ColladaDatabase.GetNodeChildren(Node);
            }
        }
    }
    public partial class ColladaDatabase
    {
        /// <summary>
        /// The template of a scene file: an object of each node of the scene, named after it and
        /// holding the objects of its child nodes, to which the main world's Collada settings add
        /// what their rules give the node.
        /// </summary>
        internal static TObject ImportTemplate(string fileName)
        {
            // The flag is cleared only while this scene is constructed, and it is set back to true
            // even if ConstructScene throws.
            IrrFactory.SkipColladaRootNodeChildren = false;
            IntPtr root;
            try
            {
                root = ConstructScene(fileName, null, null);
            }
            finally
            {
                IrrFactory.SkipColladaRootNodeChildren = true;
            }
            try
            {
                // Either the world or the component may be missing; the settings are then null and
                // nodes are imported without any per-node processing.
                var settings = GameApplication.Instance?.World?.GetGlobalComponent<ColladaSettingsComponent>();
                var template = ImportNode(System.Runtime.InteropServices.Marshal.PtrToStructure<ColladaDatabaseNode>(root), settings);
                template.SourceName = fileName;
                return template;
            }
            finally
            {
                // Runs after the whole tree has been converted into managed templates, and also
                // when ImportNode throws, so the native scene is released either way.
                ReleaseScene(root);
            }
        }

        static TObject ImportNode(ColladaDatabaseNode node, ColladaSettingsComponent settings)
        {
            // The children are converted before ProcessNode runs on the parent, so the settings
            // always see a node whose subtree is already complete.
            var template = new TObject(node.Name) { DeclaredType = typeof(GameObject).FullName };
            foreach (var child in node.Children)
                template.Add(ImportNode(child, settings), true);
            settings?.ProcessNode(template, node);
            return template;
        }
    }

    /// <summary>
    /// Pairs a native scene node pointer with its Collada UID string; unlike ColladaDatabaseNode,
    /// this UID string is not interned.
    /// </summary>
    internal struct SceneNodeUID
    {
        public IntPtr SceneNode;
        IntPtr colladaUID;
        public string ColladaUID { get { return colladaUID == IntPtr.Zero ? null : MoreMarshal.NativeStringToString(colladaUID); } }
    }
}
