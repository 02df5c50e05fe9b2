/*
 * Game object network ids come from synchronization, -1 without it; a component's is its instance
 * index on its game object.
 */
namespace Ixtarex.Engine {
    public static class GameObjectExtentions {
        public static int GetNetworkId(this GameObject go) {
            return go.World.Synchronization?.GetGameObjectNetworkId(go) ?? -1;
        }

        public static int GetNetworkId(this Component component) {
            return component.GameObject.GetComponentInstanceIndex(component);
        }
    }
}
