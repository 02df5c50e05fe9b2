// Stand-ins for the renderer's scene-node components that an imported scene can hold (materials,
// particle systems, forces, snap points, node binders): each is a scene node of the native engine
// stand-in under its game object's node, kept and moved with it, and drawn or simulated by nothing.
using System;

namespace Ixtarex.Engine
{
    public class MaterialComponent : SceneNodeComponent
    {
        public MaterialComponent(IntPtr sceneNode) : base(sceneNode) { }
    }

    public class ParticleSystemComponent : SceneNodeComponent
    {
        public ParticleSystemComponent(IntPtr sceneNode) : base(sceneNode) { }
    }

    public class ForceComponent : SceneNodeComponent
    {
        public ForceComponent(IntPtr sceneNode) : base(sceneNode) { }
    }

    public class SnapComponent : SceneNodeComponent
    {
        public SnapComponent(IntPtr sceneNode) : base(sceneNode) { }
    }

    public class NodeBinderComponent : SceneNodeComponent
    {
        public NodeBinderComponent(IntPtr sceneNode) : base(sceneNode) { }
    }
}
