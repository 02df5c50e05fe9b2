// Stand-in for the renderer's scene-node kinds, as the native Collada database records them.
namespace Ixtarex.Engine
{
    public enum SceneNodeType
    {
        SceneNode,
        MeshComponent,
        CameraComponent,
        LightComponent,
        BillboardComponent,
        MaterialComponent,
        EmbeddedAnimatorComponent,
        ParticleSystemComponent,
        ForceComponent,
        SnapComponent,
        NodeBinderComponent,
    }
}
