/*
 * Reduces a drench cloud's look to one number and decides, from that match, liveness and age,
 * whether an existing emitter is kept.
 */
using System;

namespace MutagenicWilds
{
    public static class DrenchRules
    {
        /// <summary>
        /// Reach rounds to quarters, scale to twentieths and each colour channel to fiftieths
        /// before mixing, so slightly differing looks share a signature.
        /// </summary>
        public static long Signature(float reach, float parentScale, float r, float g, float b, float a)
            => (((((long)Math.Round(reach * 4f) * 97
                + (long)Math.Round(parentScale * 20f)) * 53
                + (long)Math.Round(r * 50f)) * 53
                + (long)Math.Round(g * 50f)) * 53
                + (long)Math.Round(b * 50f)) * 53
                + (long)Math.Round(a * 50f);

        /// <summary>Decide whether an existing cloud query keeps its emitter.</summary>
        public static bool KeepCloud(bool sameLook, bool alive, bool loops, float age,
            float renewLooping, float renewOther)
        {
            if (!sameLook || !alive) return false;
            return age < (loops ? renewLooping : renewOther);
        }
    }
}
