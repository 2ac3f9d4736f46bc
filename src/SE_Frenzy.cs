using System.Linq;
using UnityEngine;

namespace MutagenicWilds
{
    // Potion of Freyja's Frenzy. While it lasts, a creature can carry more stacks
    // (at least frenzyMaxStacks, default 10) and gestation runs on a faster clock.
    // Prepartum sickness stays away, and it and SE_Childfree cancel each other.
    public class SE_Frenzy : StatusEffect
    {
        public const string Id = "SE_FreyjasFrenzy";
        public static readonly int Hash = Id.GetStableHashCode();

        public static SE_Frenzy Template;

        // Read from the config on each use.
        static float F(string key, float fallback) { return Plugin.Cfg.EffectFloat("impregnator", key, fallback); }
        /// <summary>
        /// At least 1 s, so a gestation of 0 cannot birth every frame.
        /// </summary>
        public static float Gestation { get { return Mathf.Max(1f, F("frenzyGestationSec", 10f)); } }
        /// <summary>
        /// At least 1, whatever the config says.
        /// </summary>
        public static int MaxStacks { get { return Mathf.Max(1, Plugin.Cfg.EffectInt("impregnator", "frenzyMaxStacks", 10)); } }


        public static SE_Frenzy Create()
        {
            SE_Frenzy se = ScriptableObject.CreateInstance<SE_Frenzy>();
            se.name = Id;
            se.m_name = Loc.Token("se_frenzy");
            se.m_ttl = Plugin.Cfg != null
                ? Plugin.Cfg.EffectFloat("impregnator", "frenzyDurationSec", 300f) : 300f;
            se.m_cooldown = 0f;
            return se;
        }

        public override string GetTooltipString()
        {
            return Loc.T("se_frenzy_tip", Gestation.ToString("0.#"), MaxStacks.ToString());
        }

        public override void Setup(Character character)
        {
            m_ttl = Plugin.Cfg.EffectFloat("impregnator", "frenzyDurationSec", 300f);
            base.Setup(character);
            // Frenzy and the Remedy cancel each other (see SE_Childfree).
            SEMan sm = character != null ? character.GetSEMan() : null;
            // Removes the Remedy, so whichever of the two is applied last wins.
            if (sm != null) { sm.RemoveStatusEffect(SE_PrepartumSickness.Hash, false);
                sm.RemoveStatusEffect(SE_Childfree.Hash, false); }
        }
    }
}
