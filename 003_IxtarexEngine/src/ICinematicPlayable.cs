namespace Ixtarex.Engine
{
    /// <summary>
    /// A component that a cinematic track drives: BeginPlay and EndPlay bracket a playback, and
    /// Play gives the timeline time and the time since the track's current keyframe began.
    /// </summary>
    public interface ICinematicPlayable
    {
        void BeginPlay();
        void Play(float absoluteTime, float relativeTime);
        void EndPlay();
    }

    /// <summary>
    /// Marks a component that animates its game object's hierarchy.
    /// </summary>
    public interface IAnimator
    {
    }

    /// <summary>
    /// A component whose data is computed ahead of time into a file under Baked/ (see
    /// BakeableExtension.GetBakedDataPath).
    /// </summary>
    public interface IBakeable
    {
        /// <summary>
        /// Name the baked file after the level's base template rather than the level itself.
        /// </summary>
        bool UseBaseFileName { get; }
        bool IsDirty { get; }
        void Bake();
    }
}
