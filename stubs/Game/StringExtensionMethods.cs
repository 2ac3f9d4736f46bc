// Stand-in for the game's own assembly: see README.md.

public static class StringExtensionMethods
{
    // A hash that is the same on every run and machine (string.GetHashCode is not): FNV-1a.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char ch in str) { h ^= ch; h *= 16777619u; }
            return (int)h;
        }
    }
}
