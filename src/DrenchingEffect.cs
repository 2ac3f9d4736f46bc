using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>Drenching.
    ///
    /// Players inside the creature's field are made wet; a creature with an element applies
    /// that element's effects instead.</summary>
    public static class DrenchingEffect
    {
        public const string Id = "drenching";

        private static float F(string key, float fallback)
        {
            return Plugin.Cfg.EffectFloat(Id, key, fallback);
        }

        /// <summary>The mist's colour.
        ///
        /// A creature with an element gets that element's own colour, a fire one a grey vapour.
        /// Creatures without an element get the configured tint.</summary>
        public static Color TintOf(Character c)
        {
            var znv = c != null ? c.GetComponent<ZNetView>() : null;
            // A creature without a valid network view counts as having no element, and gets the
            // configured tint.
            string el = znv != null && znv.IsValid() ? ElementalEffect.Of(znv.GetZDO()) : "";
            if (el == "fire")
            {
                // Only the vapour is dark.
                return new Color(0.50f, 0.50f, 0.52f, 1f);
            }
            // Any element other than fire takes its colour from ElementalEffect.
            return el.Length > 0 ? ElementalEffect.ColourOf(el) : Tint;
        }

        public static Color Tint
        {
            get { return new Color(F("tintR", 0.16f), F("tintG", 0.36f), F("tintB", 1f), 1f); }
        }

        /// <summary>Shows the mist and applies the field to the local player when in range.</summary>
        public static void Tick(MobEntry e)
        {
            Character c = e.c;
            if (c == null || c.IsDead()) return;
            // A hidden mimic neither shows the mist nor wets anyone, so it cannot give itself
            // away.
            if (MimicEffect.IsHidden(c)) return;

            float r = AuraSize.Radius(c, Id, 3.2f);
            if (F("auraVisual", 1f) > 0.5f)
            {
                if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                {
                    // The mist is added once; DrenchAura then follows the radius itself, so this
                    // value is only its start.
                    if (c.GetComponent<DrenchAura>() == null)
                        c.gameObject.AddComponent<DrenchAura>().radius = r;
                }
            }

            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // With vanilla combat on, a player on the companion side is spared.
            if (e.VanillaCombat && CompanionEffect.OnPlayerSide(p)) return;
            // Squared distances are compared: with the default radius of 3.2, the player must be
            // within 3.2 units, 10.24 squared.
            if ((p.transform.position - c.transform.position).sqrMagnitude > r * r) return;

            var sem = p.GetSEMan();
            if (sem == null) return;

            // The creature's own element decides what the player is given.
            string own = ElementalEffect.Of(e.nv.GetZDO());
            // Each element gives its own effects and returns, so only a creature with no element,
            // or an unknown one, reaches the plain wetting.
            if (own == "frost") { ElementalEffect.ApplyWet(sem); ElementalEffect.ApplyFrost(sem, 0f); return; }
            if (own == "poison") { ElementalEffect.ApplyPoison(sem, F("poisonDamage", 10f)); ElementalEffect.Cap(sem, "Poison".GetStableHashCode(), ElementalEffect.DebuffSeconds); ElementalEffect.ApplyWet(sem); return; }
            if (own == "fire") { ElementalEffect.ApplySteam(sem, Plugin.Cfg.EffectFloat("elemental", "burnDamage", 5f)); ElementalEffect.ApplyHeat(sem); return; }
            if (own == "lightning") { ShockDot.Add(p, ShockDot.Amount(c)); ElementalEffect.ApplyWet(sem); return; }
            if (own == "spirit") { ElementalEffect.ApplyCold(sem); ElementalEffect.ApplyWet(sem); return; }

            // When Wet cannot be added anew, the one already on the player is looked up and
            // refreshed.
            var wet = sem.AddStatusEffect(WetHash, true, 0, 0f, 0);
            if (wet == null) wet = sem.GetStatusEffect(WetHash);
            if (wet != null)
            {
                // Refreshed to a fixed length rather than left to the engine's.
                float w = F("wetSeconds", 10f);
                // A wet with no time left, or more than the configured length, is set to it: with
                // 10, a 60 second wet drops to 10.
                if (w > 0f && (wet.m_ttl <= 0f || wet.m_ttl > w)) wet.m_ttl = w;
                wet.ResetTime();
            }
        }
        private static readonly int WetHash = "Wet".GetStableHashCode();
    }
}
