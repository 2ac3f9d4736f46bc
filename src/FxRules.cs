using System;

namespace MutagenicWilds
{
    /// <summary>
    /// Effect names are plain strings, so a typo is not a compile error; these
    /// checks compare a name to the approved ones exactly.
    /// </summary>
    public static class FxRules
    {
        public static bool SameName(string name, string approved)
        {
            // Null or empty never matches, not even another empty name.
            return !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(approved)
                && string.Equals(name, approved, StringComparison.Ordinal);
        }

        public static bool Approved(string name, params string[] approved)
        {
            if (string.IsNullOrEmpty(name) || approved == null) return false;
            foreach (string a in approved) if (SameName(name, a)) return true;
            return false;
        }
    }
}
