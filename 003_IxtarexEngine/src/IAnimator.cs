namespace Ixtarex.Engine
{
    /// <summary>
    /// Marks a component that animates its game object's hierarchy.
    /// </summary>
    public interface IAnimator
    {
    }
}
