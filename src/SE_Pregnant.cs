using System;
using UnityEngine;

namespace MutagenicWilds
{
    // The icon stacks: one shown icon, with a count, rather than one icon per carried
    // child — a pregnant cow at ten stacks would otherwise fill the whole buff strip.
    public class SE_Pregnant : StatusEffect
    {
        public const string Id = "SE_Pregnant";
        public static readonly int Hash = Id.GetStableHashCode();

        public static SE_Pregnant Template;
        public static SE_Pregnant Create()
        {
            SE_Pregnant se = ScriptableObject.CreateInstance<SE_Pregnant>();
            se.name = Id;
            se.m_name = Loc.Token("se_pregnant");
            se.m_tooltip = Loc.Token("se_pregnant_tip");
            se.m_ttl = 0f; // 0 = permanent
            // Without a Template the effect has no icon.
            if (Template != null) se.m_icon = Template.m_icon;
            return se;
        }

        public int stacks = 1;

        public override string GetIconText()
        {
            // A single stack shows no number.
            return stacks > 1 ? stacks + "x" : "";
        }

        // The hover tooltip, with the seconds until the next birth.
        public override string GetTooltipString()
        {
            int sec = 0;
            if (m_character != null)
            {
                ZNetView nv = m_character.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    long left = PregnancyStore.NextTicks(nv.GetZDO()) - ZNet.instance.GetTime().Ticks;
                    // Clamped at 0, so an overdue birth reads 0 until the tick spawns it.
                    sec = Mathf.Max(0, (int)TimeSpan.FromTicks(left).TotalSeconds);
                }
            }
            return Loc.T("se_pregnant_tip") + "\n"
                + Loc.T("se_next_birth", sec.ToString());
        }
    }
}
