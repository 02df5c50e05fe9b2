/*
 * Clients return their own authenticated session; the server finds the connection whose fed id
 * equals the game object's name, null if none.
 */
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    public static class ComponentSessionExtension
    {
        public static Session Session(this Component component) {
            if (!component.World.IsServer()) {
                return component.World.Authentication.Session;
            }
            return component.World.Server.Connections.ByFedId(component.GameObject.Name)?.Session;
        }
    }
}
