// Stand-in for the game's own assembly: see README.md.
using System;

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() { return UserID == 0L && ID == 0u; }

    public int CompareTo(ZDOID other)
    {
        int c = UserID.CompareTo(other.UserID);
        return c != 0 ? c : ID.CompareTo(other.ID);
    }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}
