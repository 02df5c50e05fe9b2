using Ixtarex.Engine.UI.Flash.Display;

namespace Ixtarex.Engine.UI.Flash.Media
{
    /// <summary>
    /// A display list entry that stands for a game object of the 3D world; the world draws the
    /// object, so the entry itself draws nothing.
    /// </summary>
    public class WorldObject : DisplayObject
    {
        public GameObject GameObject { get; private set; }

        public WorldObject(GameObject gameObject)
        {
            GameObject = gameObject;
        }
    }

    /// <summary>
    /// A container whose world objects are parented, in the world, under one root game object.
    /// </summary>
    public class WorldDisplay : DisplayObjectContainer
    {
        public GameObject RootObject { get; private set; }

        public void EnsureRootObject(World world)
        {
            if (RootObject == null)
                RootObject = world.Root.AddGameObject(null, Name ?? "WorldDisplay");
        }

        public override void Dispose()
        {
            base.Dispose();
            if (RootObject != null)
            {
                RootObject.Destroy();
                RootObject = null;
            }
        }
    }
}
