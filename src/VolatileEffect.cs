using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds;

/// Volatile: the damage the creature takes is stored, and after a delay it all goes off at once as a burst around it.
/// With Glass Cannon the burst also goes off when it dies. The burst takes the creature's elemental tint and scales
/// with its size.
public static class VolatileEffect
{
    public const string Id = "volatile";
    const string KDmg = "pm_vol_dmg";
    const string KStart = "pm_vol_start";

    static string _fx;  // the resolved explosion prefab, see FxPlayer.ResolveExplosion
    static float _lastWindSound;
    static readonly Dictionary<string, GameObject> WindSounds = new(); // the charge sound per kind, null when there is none

    /// Red for a lethal blast. Not one of the elemental tints, so it reads the same whichever element the creature carries.
    internal static readonly Color Danger = new(1f, 0.12f, 0.08f, 1f);
    static readonly Dictionary<string, List<GameObject>> Crackles = new();   // start-effect prefabs of the matching status, per kind
    static readonly Dictionary<string, string> Statuses = new()
    { { "fire", "Burning" }, { "frost", "Frost" }, { "poison", "Poison" }, { "spirit", "Spirit" } };

    internal static float F(string key, float fallback) => Plugin.Cfg.EffectFloat(Id, key, fallback);

    // ---- charge ----

    public static void OnHit(MobEntry e, float lost, bool died, HitData hit = null)
    {
        ZDO z = e.nv.GetZDO();
        // Glass Cannon also blows up on death, unless the Exodia health keep applies.
        bool kill = e.Has(Mut.GlassCannon) && !StatMods.KeepsHealthAsExodia(z);
        if (kill && hit != null)
        {
            // With Glass Cannon the hit counts for what it dealt, capped at the creature's full health.
            float basis = e.c.GetMaxHealthBase() * e.c.GetLevel() * Mathf.Max(0.01f, StatMods.Read(z).hp);
            lost = Mathf.Min(hit.GetTotalDamage(), basis);
        }
        if (lost > 0f)
        {
            // Charge adds up across hits; the timer starts on the first one and later hits do not
            // extend it.
            z.Set(KDmg, z.GetFloat(KDmg, 0f) + lost);
            if (z.GetLong(KStart, 0L) == 0L) z.Set(KStart, ZNet.instance.GetTime().Ticks);
        }
        // Death with Glass Cannon fires the burst at once instead of waiting for the period.
        if (kill && died) Explode(e, z);
    }

    /// Sets the stored charge, at least one, and starts the timer if it is not running.
    /// False when this mob's ZDO is not valid or not owned here.
    public static bool Arm(MobEntry e, float stored)
    {
        ZDO z = e != null && e.nv != null && e.nv.IsValid() ? e.nv.GetZDO() : null;
        if (z == null || !e.nv.IsOwner()) return false;
        // Replaces rather than adds to any charge; 1 is the floor so an armed mob always holds
        // something.
        z.Set(KDmg, Mathf.Max(1f, stored));
        if (z.GetLong(KStart, 0L) == 0L) z.Set(KStart, ZNet.instance.GetTime().Ticks);
        return true;
    }

    /// Copies a running charge from one ZDO onto another.
    public static void Carry(ZDO from, ZDO to)
    {
        long start = from.GetLong(KStart, 0L);
        float dmg = from.GetFloat(KDmg, 0f);
        // Nothing is copied unless the source has both a start time and positive charge, so an
        // idle source leaves the target as it was.
        if (start == 0L || dmg <= 0f) return;
        to.Set(KDmg, dmg);
        to.Set(KStart, start);
    }

    public static string ExplosionFx() => FxPlayer.ResolveExplosion(Plugin.Cfg.EffectString(Id, "explosionEffectPrefab", ""), ref _fx);

    /// The burst the stored charge would deal now.
    internal static float StoredBlast(ZDO z)
    {
        if (z == null) return 0f;
        // With the default ratio of 0.5, 80 stored damage gives a 40 burst.
        return z.GetFloat(KDmg, 0f) * F("damageRatio", 0.5f);
    }

    /// The burst as it reaches one victim, shaped by BlastRules from its max health and a player's armour.
    internal static float For(Character v, float blast)
    {
        try
        {
            float armour = v is Player p ? p.GetBodyArmor() : 0f;
            return BlastRules.ForVictim(blast, v.GetMaxHealth(), armour, F("maxHealthShare", 0.5f));
        }
        catch (Exception) { return blast; }
    }

    /// Scale of the burst's visuals: the configured vfxScale times a size factor of the creature, at least 0.1.
    /// The blast radius follows it.
    internal static float Vis(Character c) => Mathf.Max(0.1f, F("vfxScale", 0.5f) * AuraSize.Factor(c, F("sizeScaling", 0.6f)));
    internal static float Radius(Character c) => F("blastRadius", 4.2f) * Vis(c);

    /// Whether the burst hurts v: not its own faction unless Moronic, nothing for a mannequin or a friendly one that
    /// is not a companion, and not the player's side under vanilla combat.
    static bool Harms(MobEntry e, Character c, Character v)
    {
        if (v == null || v == c || v.IsDead() || MimicEffect.IsHidden(v)) return false;
        // Moronic creatures also hit their own faction.
        if (v.GetFaction() == c.GetFaction() && !e.Has(Mut.Moronic)) return false;
        if (e.Has(Mut.Mannequin) || (e.Has(Mut.Friendly) && !e.IsCompanion)) return false;
        if (e.VanillaCombat && CompanionEffect.OnPlayerSide(v)) return false;
        return true;
    }

    /// What a blunt hit of this amount would deal after a player's armour.
    internal static float EstimateOn(Character v, float amount)
    {
        // Any failure falls back to the raw amount.
        try { var hit = new HitData(); hit.m_damage.m_blunt = amount; if (v is Player p) hit.ApplyArmor(p.GetBodyArmor()); return hit.GetTotalDamage(); }
        catch (Exception) { return amount; }
    }

    /// Harms, for callers outside this class.
    internal static bool HarmsPlayer(MobEntry e, Character c, Character v) => Harms(e, c, v);

    /// Whether v is within reach of centre, measured to its centre point and allowing for its radius.
    internal static bool InBlast(Vector3 centre, Character v, float reach)
    {
        if (v == null) return false;
        return ChargeRules.InReach((v.GetCenterPoint() - centre).magnitude, v.GetRadius(), reach);
    }


    /// The tint for a creature without an element: the configured tint, or the charge colour when that is white,
    /// and the danger red when the blast is lethal.
    internal static Color PlainWindTint(bool danger)
    { if (danger) return new Color(Danger.r, Danger.g, Danger.b, 0.6f);
        Color c = new(F("tintR", 1f), F("tintG", 1f), F("tintB", 1f), 1f);
        // A near-white configured tint (all channels above 0.97) is replaced by the charge colour,
        // which defaults to magenta-like.
        if (c.r > 0.97f && c.g > 0.97f && c.b > 0.97f) c = new Color(F("chargeR", 1f), F("chargeG", 0.11f), F("chargeB", 0.94f), 1f);
        c.a = 0.6f;
        return c; }

    /// The sound for a kind's charge: the sound of the first audible crackle, or the crackle itself when it has no
    /// particles, and else the sound of the shock flash. Cached per kind.
    static GameObject WindSoundOf(string kind)
    {
        if (WindSounds.TryGetValue(kind, out GameObject sound)) return sound;
        sound = null;
        try
        {
            List<GameObject> crackle = CrackleOf(kind);
            if (crackle != null)
                foreach (GameObject p in crackle)
                {
                    if (!Cue.HasAudio(p)) continue;
                    // A sound-only child is preferred; the whole prefab is used only when it
                    // carries no particles, so no visual is spawned by the sound.
                    sound = Cue.SoundOnlyOf(p) ?? (p.GetComponentInChildren<ParticleSystem>(true) == null ? p : null);
                    if (sound != null) break;
                }
            if (sound == null)
            {
                string flash = ShockDot.FlashFx();
                GameObject fx = flash.Length > 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(flash) : null;
                if (fx != null) sound = Cue.SoundOnlyOf(fx);
            }
        }
        catch (Exception ex) { Safe.Err("Volatile wind sound", ex); }
        // A null result is cached too, so a kind with no sound is not searched again.
        WindSounds[kind] = sound;
        return sound;
    }

    /// The crackle a charging one lets off, at most every 0.12 s, louder when the blast is lethal.
    internal static void WindSound(Vector3 pos, string kind, float intensity, bool lethal)
    {
        try
        {
            float wanted = Mathf.Clamp01(F("chargeSound", 0.7f));
            // Uses unscaled time so the 0.12 s throttle holds while the game is paused or slowed;
            // it is shared by all kinds and creatures.
            if (wanted <= 0.001f || Time.unscaledTime - _lastWindSound < 0.12f) return;
            GameObject sound = WindSoundOf(kind ?? "");
            if (sound == null) return;
            _lastWindSound = Time.unscaledTime;
            FxPlayer.SpawnPrefab(sound, pos, 2f, SoundRules.TickGain(intensity) * wanted * (lethal ? 1.25f : 1f), 1f, SoundRules.TickNear);
        }
        catch (Exception e) { Safe.Err("Volatile wind sound play", e); }
    }

    /// The start effects of the game status that matches kind, at most two, that have particles and no net view or
    /// ragdoll. Cached per kind; null when there are none, and always for lightning.
    internal static List<GameObject> CrackleOf(string kind)
    {
        if (string.IsNullOrEmpty(kind) || kind == "lightning") return null;
        // An empty cached list reads as null, the same as a fresh miss.
        if (Crackles.TryGetValue(kind, out var seen)) return seen?.Count > 0 ? seen : null;
        seen = new List<GameObject>();
        try
        {
            ObjectDB db = ObjectDB.instance;
            if (Statuses.TryGetValue(kind, out string statusName) && db != null && db.m_StatusEffects != null)
            {
                // SE_PmFrost is skipped so a status of that type is never taken as the game's
                // Frost.
                var st = db.m_StatusEffects.FirstOrDefault(x => x != null && x.name == statusName && x is not SE_PmFrost);
                var starts = st != null ? st.m_startEffects : null;
                if (starts?.m_effectPrefabs != null)
                    foreach (var data in starts.m_effectPrefabs)
                    {
                        if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                        var p = data.m_prefab;
                        // Prefabs with a net view or ragdoll are left out, as spawning them
                        // locally would create networked or physical objects.
                        if (p.GetComponentInChildren<ParticleSystem>(true) == null || p.GetComponentInChildren<ZNetView>(true) != null || p.GetComponentInChildren<Ragdoll>(true) != null) continue;
                        seen.Add(p);
                        if (seen.Count >= 2) break;
                    }
            }
        }
        catch (Exception e) { Safe.Err($"Volatile crackle {kind}", e); }
        Crackles[kind] = seen;
        Plugin.Log.LogInfo($"Volatile: crackle for {kind} = {(seen.Count == 0 ? $"(the game's {(Statuses.TryGetValue(kind, out var s) ? s : kind)} status has none: the lightning flash in its colour is used)" : string.Join(", ", seen.Select(x => x.name).ToArray()))}");
        return seen.Count == 0 ? null : seen;
    }

    /// The sounds of a blast: the configured prefab, or else the shortest audible explosion-like prefab, preferring
    /// sfx_ ones, together with the sound of the shock flash; without any of those, the flash's sound or the flash
    /// itself. Resolved once.
    static List<GameObject> BlastSounds()
    {
        // A list from a run that found no ZNetScene is not cached, so a later call tries again.
        if (_blastSound != null) return _blastSound;
        var list = new List<GameObject>();
        try
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return list;
            string configured = Plugin.Cfg.EffectString(Id, "blastSoundPrefab", "");
            GameObject prefab = !string.IsNullOrEmpty(configured) ? scene.GetPrefab(configured) : null;
            if (!string.IsNullOrEmpty(configured) && prefab == null)
                Plugin.Log.LogWarning($"Volatile: blast sound '{configured}' not found, searching by name instead");
            var matches = new List<string>();
            if (prefab == null)
            {
                matches = FxPlayer.Find("explosion", "explode", "boom", "blast", "bomb", "detonat").ToList();
                var audible = matches.Where(n => { var p = scene.GetPrefab(n); return p != null && Cue.HasAudio(p); }).ToList();
                var heard = audible.Where(n => n.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)).ToList();
                // Among audible matches, sfx_ names win, then the shortest name.
                string picked = (heard.Count > 0 ? heard : audible).OrderBy(n => n.Length).FirstOrDefault();
                if (picked != null) prefab = scene.GetPrefab(picked);
            }
            if (prefab != null)
            {
                list.Add(prefab);
                string flash = ShockDot.FlashFx();
                GameObject fx = flash.Length > 0 ? scene.GetPrefab(flash) : null;
                GameObject s = fx != null ? Cue.SoundOnlyOf(fx) : null;
                // The flash sound is added only when it differs from the main one, so the same
                // sound does not play twice.
                if (s != null && s != prefab) list.Add(s);
            }
            else
            {
                string flash = ShockDot.FlashFx();
                GameObject fx = flash.Length > 0 ? scene.GetPrefab(flash) : null;
                GameObject s = fx != null ? Cue.SoundOnlyOf(fx) : null;
                if (s != null) list.Add(s); else if (fx != null) list.Add(fx);
            }
            Plugin.Log.LogInfo($"Volatile: blast sound = {(list.Count == 0 ? "(none found)" : list[0].name)}{(matches.Count > 0 ? $". Candidates: {string.Join(", ", matches.Take(20).ToArray())}" : "")}");
        }
        catch (Exception e) { Safe.Err("Volatile blast sound", e); }
        _blastSound = list;
        return list;
    }
    static List<GameObject> _blastSound;   // resolved on first use

    internal static void PlayBlastSound(Vector3 pos, float scale)
    {
        try
        {
            float wanted = Mathf.Clamp01(F("blastSound", 1f));
            if (wanted <= 0.001f) return;
            var list = BlastSounds();
            float near = SoundRules.BlastNear(scale);
            for (int i = 0; i < list.Count; i++)
            {
                FxPlayer.SpawnPrefab(list[i], pos, 5f, wanted * SoundRules.Loud(scale) * SoundRules.BlastGain, 1f, near);
                // The main sound is layered at three pitches, 1, 0.86 and 0.72, for a deeper
                // blast.
                if (i == 0)
                {
                    FxPlayer.SpawnPrefab(list[i], pos, 5f, wanted * SoundRules.Loud(scale) * SoundRules.BlastGain, 0.72f, near);
                    FxPlayer.SpawnPrefab(list[i], pos, 5f, wanted * SoundRules.Loud(scale) * SoundRules.BlastGain, 0.86f, near);
                }
            }
        }
        catch (Exception e) { Safe.Err("Volatile blast sound play", e); }
    }

    /// The blast's tint: the elemental colour of whatever the creature carries, or the plain wind tint,
    /// at the configured opacity.
    internal static Color? BlastTint(ZDO z)
    {
        string el = ElementalEffect.Of(z);
        Color c = el.Length > 0 ? ElementalEffect.ColourOf(el) : PlainWindTint(false);
        c.a = Mathf.Clamp01(F("vfxOpacity", 0.85f));
        return c;
    }

    /// A pulse's tint: the blast tint faded toward white at half its opacity, or the danger red when the blast is lethal.
    internal static Color? PulseTint(ZDO z, bool lethal)
    {
        Color? tint = BlastTint(z);
        if (!lethal && tint.HasValue)
        {
            Color c = tint.Value;
            // Each channel moves 65% of the way to white: a red of 0.2 becomes 0.72.
            c.r = Mathf.Lerp(c.r, 1f, ChargeRules.PulsePale);
            c.g = Mathf.Lerp(c.g, 1f, ChargeRules.PulsePale);
            c.b = Mathf.Lerp(c.b, 1f, ChargeRules.PulsePale);
            c.a *= ChargeRules.PulseFade;
            return c;
        }
        // Lethal keeps the blast opacity but swaps in the danger red, which stays at full opacity
        // rather than halved.
        return lethal && tint.HasValue ? new Color(Danger.r, Danger.g, Danger.b, tint.Value.a) : tint;
    }

    /// Whether p is on or near the main camera's view. Anything that cannot answer this counts as on screen.
    internal static bool OnScreen(Vector3 p)
    {
        try
        {
            var cam = Utils.GetMainCamera();
            if (cam == null) return true;
            Vector3 v = cam.WorldToViewportPoint(p);
            // A 0.4 margin on each side and any point up to 1 unit behind the camera still count,
            // so effects near the edge are not dropped.
            return v.z > -1f && v.x > -0.4f && v.x < 1.4f && v.y > -0.4f && v.y < 1.4f;
        }
        catch (Exception) { return true; }
    }

    /// Warms the pool with explosion instances in the blast's tint, untinted without a ZDO.
    internal static void Prewarm(ZDO z)
    {
        string fx = ExplosionFx();
        if (fx != null) FxPlayer.Prewarm(fx, z == null ? null : BlastTint(z), FxPlayer.BlastLights);
    }

    /// Whether a charge is running, with the seconds since it started.
    internal static bool Charging(ZDO z, out float elapsed)
    {
        elapsed = 0f;
        long start = z != null ? z.GetLong(KStart, 0L) : 0L;
        if (start == 0L || ZNet.instance == null) return false;
        // ZNet ticks are 100 ns; the difference becomes seconds.
        elapsed = (float)new TimeSpan(ZNet.instance.GetTime().Ticks - start).TotalSeconds;
        return ChargeRules.Charging(elapsed, F("periodSec", 5f));
    }

    public static void Tick(MobEntry e)
    {
        ZDO z = e.nv.GetZDO();
        long start = z.GetLong(KStart, 0L);
        if (start == 0L) return;
        // The period is at least 1 s whatever the config says.
        long period = TimeSpan.FromSeconds(Mathf.Max(1f, F("periodSec", 5f))).Ticks;
        if (ZNet.instance.GetTime().Ticks - start >= period) Explode(e, z);
    }

    static void Explode(MobEntry e, ZDO z)
    {
        float dmg = z.GetFloat(KDmg, 0f);
        // Charge and timer are cleared before anything can throw, so a failed blast does not fire
        // again each tick.
        z.Set(KDmg, 0f);
        z.Set(KStart, 0L);
        float burst = dmg * F("damageRatio", 0.5f);
        // A burst of 0.5 or less clears the charge with no blast or effect.
        if (burst <= 0.5f) return;

        Character c = e.c;
        float push = F("blastPushForce", 40f);
        float scale = Vis(c);
        // Same as Radius(c), kept inline so scale is computed once for both reach and visuals.
        float radius = F("blastRadius", 4.2f) * scale;
        Vector3 at = c.GetCenterPoint();
        List<Character> chars = Character.GetAllCharacters();
        int struck = 0;
        for (int i = 0; i < chars.Count; i++)
        {
            Character v = chars[i];
            if (!Harms(e, c, v) || !InBlast(at, v, radius)) continue;
            struck++;
            Vector3 dir = v.transform.position - c.transform.position;
            dir.y = 0f;
            var hit = new HitData();
            hit.m_attacker = z.m_uid;
            hit.m_toolTier = GlassCannonEffect.EffectMarker;
            hit.m_point = v.transform.position;
            // A victim standing at the creature's centre is pushed straight up rather than along a
            // zero vector.
            hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up;
            hit.m_pushForce = push;
            // The burst as it reaches this victim; armour is worked out when the blow lands.
            hit.m_damage.m_blunt = For(v, burst);
            v.Damage(hit);
        }
        // Only the first 12 blasts are logged per session.
        if (_blastLogs++ < 12) Plugin.Log.LogInfo($"Volatile: {Utils.GetPrefabName(c.gameObject)} blast {burst:0.0} at {at:0.0}, reach {radius:0.00} m (picture scale {scale:0.00}), {struck} creature(s) hit");
        string fx = FxPlayer.ResolveExplosion(Plugin.Cfg.EffectString(Id, "explosionEffectPrefab", ""), ref _fx);
        if (fx != null) FxPlayer.Broadcast(at, fx, scale, BlastTint(z));
    }

    static int _blastLogs;
}
