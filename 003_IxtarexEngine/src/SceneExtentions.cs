/*
 * Server status, false when the world has no synchronization.
 */
namespace Ixtarex.Engine {
    public static class SceneExtentions {
        public static bool IsServer(this World world) {
            return world.Synchronization?.IsServer ?? false;
        }
    }
}
