using System;

namespace MutagenicWilds;

public static class AnimSpeedRules
{
    public struct State
    {
        public float Base;
        public float Applied;
        public bool Owner;
        public bool Seen;
    }

    // Below this the rig is held, not playing: a stunned creature is rag-dolling, a
    // sleeping one is curled. The speed is left alone there instead of being scaled.
    public const float Frozen = 0.01f;

    const float Same = 0.0001f;

    public static bool Step(ref State s, float cur, float factor, bool owner, out float write)
    {
        write = cur;
        if (factor <= 0f || float.IsNaN(factor) || float.IsNaN(cur)) return false;

        // The first sighting matters when ownership begins. Fresh state starts unscaled, while a
        // later takeover infers its base.
        bool first = !s.Seen;
        s.Seen = true;

        // Ownership is dropped without writing, so whoever owns the rig keeps control of its
        // speed.
        if (!owner)
        {
            s.Owner = false;
            return false;
        }

        if (!s.Owner)
        {
            s.Owner = true;
            if (!first)
            {
                // On regaining ownership after seeing the rig, cur is assumed to already carry
                // factor. Cur 1.5 at factor 1.5 gives base 1.
                s.Base = cur / factor;
                s.Applied = factor;
                return false;
            }
            s.Base = 0f; s.Applied = 0f;
        }

        if (cur < Frozen) return false;

        // Cur still equals what was written last, so only a changed factor needs a rewrite, from
        // the stored base.
        if (Math.Abs(cur - s.Base * s.Applied) < Same)
        {
            if (Math.Abs(factor - s.Applied) < Same) return false;
            s.Applied = factor;
            write = s.Base * factor;
            return true;
        }

        // Something else set the speed since the last write. That speed becomes the new base and
        // is scaled.
        s.Base = cur;
        s.Applied = factor;
        write = cur * factor;
        return true;
    }
}
