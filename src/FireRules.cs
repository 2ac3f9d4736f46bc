namespace MutagenicWilds
{
    // Range, height span and damage split shared by the fire and shock rules.
    public static class FireRules
    {
        // Scales up with the beast's height, kept between 2.5 and 8.
        public static float WarmReach(float height)
        {
            // A NaN or negative height counts as zero, so the reach bottoms out at the 2.5 floor
            // instead of turning NaN.
            if (float.IsNaN(height) || height < 0f) height = 0f;
            // Example: height 4 gives 1.5 + 2 = 3.5; height 14 gives 8.5, capped at 8.
            return System.Math.Max(2.5f, System.Math.Min(8f, 1.5f + 0.5f * height));
        }

        // Sideways distance within body radius plus reach, and the player's
        // height within two metres of the beast's span.
        public static bool Warms(float sideways, float playerY, float feetY, float height, float bodyRadius)
        {
            if (sideways < 0f) sideways = 0f;
            // A negative body radius counts as zero, so the reach alone decides.
            if (sideways > System.Math.Max(0f, bodyRadius) + WarmReach(height)) return false;
            // The vertical band runs from two metres below the feet to two metres above the head,
            // inclusive at both ends.
            return playerY >= (feetY - 2f) && playerY <= (feetY + System.Math.Max(0f, height) + 2f);
        }

        public struct Dmg { public float blunt, slash, pierce, fire, frost, lightning, spirit; }

        // How much of a blow counts as burning: the burn damage, capped at the total.
        public static float BurnShare(float total, float burnDamage)
        {
            // Zero or negative total or burn gives no share, so callers never split a blow by
            // zero.
            if (total <= 0f || burnDamage <= 0f) return 0f;
            return System.Math.Min(total, burnDamage);
        }

        // Moves up to shockDamage of a blow into lightning: from its elements
        // when it carries any (the rest of them becomes blunt), otherwise from
        // the physical parts in proportion.
        public static Dmg ShockSplit(Dmg d, float shockDamage)
        {
            float el = d.fire + d.frost + d.lightning + d.spirit;
            if (el > 0.01f)
            {
                // The lightning taken from the elements never exceeds their sum; the remainder
                // goes to blunt, so the blow's total is unchanged.
                float take = BurnShare(el, shockDamage);
                d.blunt += el - take;
                d.fire = d.frost = d.spirit = 0f;
                d.lightning = take;
                return d;
            }
            float phys = d.blunt + d.slash + d.pierce;
            if (phys <= 0.01f) return d;
            float b = BurnShare(phys, shockDamage);
            // Example: 10 physical and shock 4 keep 0.6 of each part, and 4 becomes lightning.
            float keep = 1f - b / phys;
            d.blunt *= keep; d.slash *= keep; d.pierce *= keep;
            d.lightning = b;
            return d;
        }
    }
}
