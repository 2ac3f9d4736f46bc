using UnityEngine;

namespace MutagenicWilds
{
    // The Childfree Remedy: while it lasts no new stack lands (Pregnancy.OnHit) and
    // prepartum sickness stays away. Already-carried children still come.
    // It and Freyja's Frenzy cancel each other.
    public class SE_Childfree : StatusEffect
    {
        public const string Id = "SE_Childfree";
        public static readonly int Hash = Id.GetStableHashCode();

        public static SE_Childfree Template;
        public static SE_Childfree Create()
        {
            SE_Childfree se = ScriptableObject.CreateInstance<SE_Childfree>();
            se.name = Id;
            se.m_name = Loc.Token("se_childfree");
            // Set here and again in Setup, so a config change takes effect the next time the
            // effect starts.
            se.m_ttl = Plugin.Cfg != null
                ? Plugin.Cfg.EffectFloat("impregnator", "childfreeDurationSec", 600f) : 600f;
            se.m_cooldown = 0f;
            return se;
        }

        public override string GetTooltipString()
        {
            return Loc.T("se_childfree_tip");
        }

        public override void Setup(Character character)
        {
            m_ttl = Plugin.Cfg.EffectFloat("impregnator", "childfreeDurationSec", 600f);
            base.Setup(character);
            SEMan sm = character != null ? character.GetSEMan() : null;
            // Clears sickness at once instead of waiting for the next pregnancy tick, and removes
            // Frenzy so the two never overlap.
            if (sm != null) { sm.RemoveStatusEffect(SE_PrepartumSickness.Hash, false);
                sm.RemoveStatusEffect(SE_Frenzy.Hash, false); }
        }
    }
}
