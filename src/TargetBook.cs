using System.Collections.Generic;

namespace MutagenicWilds
{
    /// <summary>
    /// One booked target per hunter, kept by reference: Get hands back the stored reference even
    /// after the target was destroyed, so a caller can still tell "had a target" from "had none"
    /// (WardenEffect.Pick) and forget it. Every book joins All, so a removed character is dropped
    /// from all of them at once (MobRegistry.Unregister).
    /// </summary>
    public sealed class TargetBook
    {
        public static readonly List<TargetBook> All = new List<TargetBook>();

        // Reference keys: a destroyed Unity object still finds its own booking.
        private readonly Dictionary<Character, Character> _booked =
            new Dictionary<Character, Character>(ReferenceEqualityComparer.Instance);

        public TargetBook()
        {
            All.Add(this);
        }

        public int Count => _booked.Count;

        public Character Get(Character hunter)
        {
            if (hunter is null) return null;
            return _booked.TryGetValue(hunter, out Character t) ? t : null;
        }

        /// <summary>A null target clears the booking.</summary>
        public void Set(Character hunter, Character target)
        {
            if (hunter is null) return;
            if (target is null) _booked.Remove(hunter);
            else _booked[hunter] = target;
        }

        /// <summary>Drops c's own booking and every booking that points at c.</summary>
        public void Forget(Character c)
        {
            if (c is null || _booked.Count == 0) return;
            _booked.Remove(c);
            List<Character> hunters = null;
            foreach (KeyValuePair<Character, Character> kv in _booked)
                if (ReferenceEquals(kv.Value, c)) (hunters ??= new List<Character>()).Add(kv.Key);
            if (hunters != null)
                foreach (Character h in hunters) _booked.Remove(h);
        }

        /// <summary>
        /// Either one booked the other. The game asks IsEnemy from both sides, so the booked target
        /// fights back as well.
        /// </summary>
        public bool Fights(Character a, Character b)
        {
            if (a is null || b is null || _booked.Count == 0) return false;
            return ReferenceEquals(Get(a), b) || ReferenceEquals(Get(b), a);
        }
    }
}
