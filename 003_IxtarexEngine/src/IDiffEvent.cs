using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// An event raised from a server-side diff of the player's inventory: the changed counts, and
    /// whether the diff comes from the first load rather than from a change.
    /// </summary>
    public interface IDiffEvent
    {
        bool IsInit { get; }
        IReadOnlyDictionary<string, int> Diff { get; }
    }
}
