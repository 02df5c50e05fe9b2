namespace Ixtarex.Engine
{
    /// <summary>
    /// The world's anti-cheat component, as World.AntiCheatManager finds it among the scene
    /// components; AntiCheatComponent is one.
    /// </summary>
    public abstract class AntiCheatManagerComponent : Component
    {
    }
}
