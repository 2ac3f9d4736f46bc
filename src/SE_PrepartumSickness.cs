using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Morning sickness: now and then a heavily pregnant player throws up. A nuisance,
    // not a knockout — and Childfree silences it entirely.
    //
    // Vomiting is the game's own SE_Puke burst, and it costs exactly one food, taken from
    // the player's active foods.
    // Owner-gated, and the config is read each tick, not at Setup.
    public class SE_PrepartumSickness : StatusEffect
    {
        public const string Id = "SE_PrepartumSickness";
        public static readonly int Hash = Id.GetStableHashCode();

        public static SE_PrepartumSickness Template;
        public static SE_PrepartumSickness Create()
        {
            SE_PrepartumSickness se = ScriptableObject.CreateInstance<SE_PrepartumSickness>();
            se.name = Id;
            se.m_name = Loc.Token("se_nausea");
            // Pregnancy.Tick adds and removes it as the stack count changes.
            se.m_ttl = 0f; // permanent while the mob carries enough stacks
            if (Template != null) se.m_icon = Template.m_icon;
            return se;
        }

        float _timer;

        static float F(string key, float fallback)
        {
            return Plugin.Cfg.EffectFloat("impregnator", key, fallback);
        }

        public override string GetTooltipString()
        {
            return Loc.T("se_nausea_tip",
                F("sicknessIntervalSec", 10f).ToString("0.#"),
                (F("sicknessChance", 0.1f) * 100f).ToString("0.#"));
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null) return;
            ZNetView nv = m_character.GetComponent<ZNetView>();
            // Only the owner rolls, so a player throws up once and not once per client.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            // The interval is at least 1 s, so a config of 0 cannot make it fire every frame.
            float interval = Mathf.Max(1f, F("sicknessIntervalSec", 10f));
            _timer += dt;
            if (_timer < interval) return;
            // Subtracting keeps any leftover time, so the average interval holds whatever the
            // frame rate.
            _timer -= interval;

            // Default 0.1: about one vomit in ten intervals, roughly once every 100 s.
            if (UnityEngine.Random.value >= F("sicknessChance", 0.1f)) return;
            Vomit(m_character);
        }

        // Takes one random food out of the player's active foods and names it.
        // Null if there is nothing to take.
        static string RemoveOneFood(Player p)
        {
            try
            {
                // m_foods is private, so it is reached by reflection; any failure is logged and
                // treated as no food.
                System.Reflection.FieldInfo fi = AccessTools.Field(typeof(Player), "m_foods");
                System.Collections.IList foods = fi != null ? fi.GetValue(p) as System.Collections.IList : null;
                if (foods == null || foods.Count == 0) return null;
                int i = UnityEngine.Random.Range(0, foods.Count);
                object f = foods[i];
                System.Reflection.FieldInfo ii = f != null ? AccessTools.Field(f.GetType(), "m_item") : null;
                ItemDrop.ItemData item = ii != null ? ii.GetValue(f) as ItemDrop.ItemData : null;
                string name = item != null && item.m_shared != null ? item.m_shared.m_name : "food";
                foods.RemoveAt(i);
                return Localization.instance != null ? Localization.instance.Localize(name) : name;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Nausea: could not take a food away: " + ex.Message);
                return null;
            }
        }

        static void Vomit(Character c)
        {
            Player p = c as Player;
            // Only players have food, so pregnant mobs never vomit.
            if (p == null) return;
            string food = RemoveOneFood(p);
            // With nothing to take, there is no vomit burst and no message.
            if (food == null) return;

            // The game's own vomit burst, found in ObjectDB.
            ObjectDB db = ObjectDB.instance;
            SEMan sm = c.GetSEMan();
            SE_Puke puke = db != null ? db.m_StatusEffects.OfType<SE_Puke>().FirstOrDefault() : null;
            if (puke != null && sm != null) sm.AddStatusEffect(puke, true);

            p.Message(MessageHud.MessageType.TopLeft, Loc.T("msg_throw_up", food));
        }
    }
}
