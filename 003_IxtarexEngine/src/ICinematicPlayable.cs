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
}
