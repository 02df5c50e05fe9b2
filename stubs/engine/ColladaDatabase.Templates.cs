// Stand-in for the native Collada database's link between templates and imported scene nodes.
// The stand-in imports no scene nodes for templates: objects and components of an imported scene
// are created with new nodes of their own.
using System;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    public partial class ColladaDatabase
    {
        /// <summary>
        /// The top object of an imported scene file.
        /// </summary>
        public static bool IsColladaRoot(TObject template)
        {
            return template.IsColladaNode() && template.IsRoot;
        }

        public static IntPtr GetGameObjectSceneNode(Type type, TNode sourceNode, TemplateContext context, out bool releaseNode)
        {
            releaseNode = false;
            return IntPtr.Zero;
        }

        public static IntPtr GetComponentSceneNode(Type type, TNode sourceNode, TemplateContext context)
        {
            return IntPtr.Zero;
        }
    }
}
