using System.Collections.Generic;

namespace MutagenicWilds;

/// <summary>What the mute wrote down and what it will answer with: the mute state under
/// each id as found the first time, and whether each id is one of those.</summary>
public sealed class MuteLedger
{
    public bool Silence(int id, bool currentlyMuted)
    {
        // Only the first mute state for an id is recorded, so a later call cannot overwrite the
        // value that will be restored with the already-muted state.
        if (_was.ContainsKey(id)) return false;
        _was[id] = currentlyMuted;
        return true;
    }

    public bool Knows(int id) => _was.ContainsKey(id);
    /// <summary>
    /// An unknown id reads as not originally muted.
    /// </summary>
    public bool Original(int id) => _was.TryGetValue(id, out bool b) && b;
    public IEnumerable<int> Ids => _was.Keys;
    public int Count => _was.Count;
    public void Clear() => _was.Clear();

    readonly Dictionary<int, bool> _was = new Dictionary<int, bool>();
}
