namespace Ixtarex.Engine
{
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
