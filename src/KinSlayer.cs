/*
 * Adds a craftable blade built by cloning the donor knife prefab from ObjectDB. The clone gets its
 * damages scaled by DamageScale, darkened icons and model, and a recipe copied from the donor's
 * with Tin swapped for Iron. Ensure builds and registers the item and recipe, and RegisterPrefabs
 * then adds the same object to ZNetScene, calling Ensure first if nothing is built yet. In play, a
 * prefix and finalizer around Attack's melee and area attacks count swings by a player holding the
 * blade in Swinging and Swinger. A postfix on Character.IsTamed reads that count to make
 * companions count as tamed. A prefix on Character.Damage gives an overwhelming hit to any
 * creature that Kills accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    public static class KinSlayerItem
    {
        /// <summary>
        /// Prefab name of the clone; RegisterPrefabs also hashes it for ZNetScene's named-prefab
        /// lookup.
        /// </summary>
        public const string Name  = "pm_KinSlayer";
        public const string Donor = "KnifeButcher";
        /// <summary>
        /// Identity of the blade is checked against this display-name token in m_shared.m_name, not
        /// against the prefab name.
        /// </summary>
        public static readonly string Title = Loc.Token("item_kinslayer");
        /// <summary>
        /// Applied to every damage type in Scaled; for example a slash of 20 becomes 27.
        /// </summary>
        private const float DamageScale = 1.35f;
        private const float Darken = 0.30f;

        /// <summary>
        /// Built once and cached, so repeated Ensure calls only re-add the same objects to
        /// ObjectDB's lists instead of cloning again.
        /// </summary>
        private static GameObject _go;
        private static Recipe _recipe;

        /// <summary>
        /// Counts attacks in progress by a player holding the blade; Swinger is the holder of the
        /// latest counted swing and is cleared once the count reaches zero.
        /// </summary>
        public static int     Swinging;
        public static Character Swinger;

        public static bool IsKinSlayer(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && it.m_shared.m_name == Title;
        }

        // ---------- item + recipe ----------

        public static void Ensure(ObjectDB db)
        {
            // An ObjectDB with no items is skipped without building or caching anything, so a
            // later call with a filled list still builds the blade.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            try
            {
                // Build leaves _go null when the donor is missing, and the next line then stops
                // the whole setup.
                if (_go == null) Build(db);
                if (_go == null) return;

                // The Contains checks here and in EnsureRecipe keep repeated calls from adding
                // duplicates.
                if (!db.m_items.Contains(_go)) db.m_items.Add(_go);
                EnsureRecipe(db);

                // Called through reflection after both lists change; if no method by that name
                // exists, the call is simply skipped.
                var reg = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                if (reg != null) reg.Invoke(db, null);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the game continues without the blade.
                Plugin.Log.LogWarning("Kin Slayer could not be set up: " + ex);
            }
        }

        private static void Build(ObjectDB db)
        {
            GameObject donor = PregnancyItems.Find(db, Donor);
            if (donor == null)
            {
                Plugin.Log.LogWarning("Kin Slayer: the Butcher Knife (" + Donor + ") was not found, so it is not added");
                return;
            }

            // The clone is edited from here on; the donor prefab itself is left untouched.
            GameObject go = PregnancyItems.Clone(donor, Name);
            var comp = go.GetComponent<ItemDrop>();
            // A clone without ItemDrop is destroyed at once, so no stray object remains and _go
            // stays null.
            if (comp == null) { UnityEngine.Object.Destroy(go); return; }

            var sh = comp.m_itemData.m_shared;
            sh.m_name        = Title;
            sh.m_description = Loc.Token("item_kinslayer_desc");
            sh.m_damages         = Scaled(sh.m_damages,         DamageScale);
            // Per-level damage is scaled by the same factor, so upgrades keep the 1.35 ratio to
            // the base.
            sh.m_damagesPerLevel = Scaled(sh.m_damagesPerLevel, DamageScale);

            try
            {
                // Icons are recoloured in their own try, so a failed recolour keeps the copied
                // icons but still finishes the item.
                if (sh.m_icons != null && sh.m_icons.Length > 0)
                {
                    var icons = new Sprite[sh.m_icons.Length];
                    for (int i = 0; i < icons.Length; i++)
                        icons[i] = sh.m_icons[i] != null ? Darkened(sh.m_icons[i], 0.62f) : null;
                    sh.m_icons = icons;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("Kin Slayer icon recolour skipped (" + ex.Message + "), the copied icon is used");
            }
            AllblackItems.Blacken(go, Darken);   // colour the held and ground objects too

            // _go is set only at the end, so an exception earlier in Build leaves it null and the
            // next Ensure tries again.
            _go = go;
        }

        /// <summary>
        /// The struct is changed as a copy and returned, which is why both callers assign the
        /// result back to the shared data.
        /// </summary>
        private static HitData.DamageTypes Scaled(HitData.DamageTypes d, float f)
        {
            d.m_damage  *= f; d.m_blunt *= f; d.m_slash *= f; d.m_pierce *= f;
            d.m_chop    *= f; d.m_pickaxe *= f; d.m_fire *= f; d.m_frost *= f;
            d.m_lightning *= f; d.m_poison *= f; d.m_spirit *= f;
            return d;
        }

        /// <summary>
        /// Copies the sprite's region through a Blit and ReadPixels instead of GetPixels, because
        /// GetPixels needs a CPU-readable texture and the blit path does not.
        /// </summary>
        private static Sprite Darkened(Sprite src, float factor)
        {
            var rect = src.textureRect;
            int w = (int)rect.width, h = (int)rect.height;
            Texture2D srcTex = src.texture;

            // The render texture covers the whole source texture, so the sprite's textureRect
            // coordinates can be read from it unchanged.
            var rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(srcTex, rt);
                RenderTexture.active = rt;

                var dst = new Texture2D(w, h, TextureFormat.RGBA32, false);
                dst.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                var px = dst.GetPixels32();
                // Only RGB is scaled and alpha is kept; for example a channel of 200 at factor
                // 0.62 becomes 124.
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(
                        (byte)(px[i].r * factor),
                        (byte)(px[i].g * factor),
                        (byte)(px[i].b * factor),
                        px[i].a);
                dst.SetPixels32(px);
                dst.Apply();
                // The new sprite has a centred pivot and keeps the source's pixels per unit, so it
                // draws at the same size.
                return Sprite.Create(dst, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            finally
            {
                // Restores the previous active target and frees the temporary texture even when
                // reading fails.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static void EnsureRecipe(ObjectDB db)
        {
            if (db.m_recipes == null) return;
            // The recipe is built once from the donor's recipe; later calls only make sure it is
            // still in the list.
            if (_recipe == null)
            {
                // The game's Recipe type has an operator== that is true for a destroyed
                // object, so the element must be checked for null before its fields are read.
                Recipe donor = db.m_recipes.FirstOrDefault(r =>
                    r != null && r.m_item != null && r.m_item.name == Donor);
                if (donor == null || donor.m_resources == null)
                {
                    Plugin.Log.LogWarning("Kin Slayer: the Butcher Knife's recipe was not found, so it can't be crafted");
                    return;
                }

                var cost = new List<Piece.Requirement>();
                foreach (var r in donor.m_resources)
                {
                    var item = r.m_resItem;
                    string name = item != null ? item.name : "";
                    // Tin becomes Iron and TinOre becomes IronOre at the same amounts; if the iron
                    // prefab is not found, the Tin entry stays as it was.
                    if (name == "Tin" || name == "TinOre")
                    {
                        var ironPrefab = PregnancyItems.Find(db, name == "Tin" ? "Iron" : "IronOre");
                        var iron = ironPrefab != null ? ironPrefab.GetComponent<ItemDrop>() : null;
                        if (iron != null) item = iron;
                    }
                    cost.Add(new Piece.Requirement {
                        m_resItem = item, m_amount = r.m_amount,
                        m_amountPerLevel = r.m_amountPerLevel, m_recover = r.m_recover });
                }
                // Only logged: when the donor has no Tin, the cost is a straight copy of its
                // resources.
                bool tinFound = donor.m_resources.Any(r =>
                    r.m_resItem != null && (r.m_resItem.name == "Tin" || r.m_resItem.name == "TinOre"));
                if (!tinFound)
                    Plugin.Log.LogInfo("Kin Slayer: the Butcher Knife's recipe has no Tin (" +
                        string.Join(", ", donor.m_resources.Select(r =>
                            r.m_amount + " " + (r.m_resItem != null ? r.m_resItem.name : "?")).ToArray()) + "), so the copy asks for the same");

                // Station, station level and output amount come from the donor, so the blade is
                // crafted where the knife is.
                var rec = ScriptableObject.CreateInstance<Recipe>();
                rec.name             = "Recipe_pm_KinSlayer";
                rec.m_item           = _go.GetComponent<ItemDrop>();
                rec.m_amount         = donor.m_amount;
                rec.m_enabled        = true;
                rec.m_craftingStation = donor.m_craftingStation;
                rec.m_minStationLevel = donor.m_minStationLevel;
                rec.m_resources      = cost.ToArray();
                _recipe = rec;
                Plugin.Log.LogInfo("Kin Slayer recipe: " + string.Join(", ", cost.Select(r =>
                    r.m_amount + " " + (r.m_resItem != null ? r.m_resItem.name : "?")).ToArray()));
            }
            if (!db.m_recipes.Contains(_recipe)) db.m_recipes.Add(_recipe);
        }

        // Registers the prefab with the scene.
        public static void RegisterPrefabs(ZNetScene scene)
        {
            // Lets scene registration build the item when it runs before Ensure, as long as
            // ObjectDB.instance exists.
            if (_go == null && ObjectDB.instance != null) Ensure(ObjectDB.instance);
            if (_go == null) return;
            if (!scene.m_prefabs.Contains(_go)) scene.m_prefabs.Add(_go);

            // m_namedPrefabs is read through reflection; a missing field or an empty dictionary is
            // left alone.
            var fi = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = fi != null ? fi.GetValue(scene) as Dictionary<int, GameObject> : null;
            if (named != null && named.Count > 0)
            {
                int hash = _go.name.GetStableHashCode();
                if (!named.ContainsKey(hash)) named[hash] = _go;
            }
        }

        // ---------- behaviour ----------

        public static bool Wields(Character who)
        {
            var p = who as Humanoid;
            // Only players count as wielders, judged by the weapon currently held.
            return p != null && p.IsPlayer() && IsKinSlayer(p.GetCurrentWeapon());
        }

        // A companion counts as family, and so does a tamed creature that carries mutations.
        public static bool Kills(Character victim, Character attacker = null)
        {
            // Players are never taken; a registered companion is decided by MayKill alone.
            if (victim == null || victim.IsPlayer()) return false;
            MobEntry e;
            if (MobRegistry.TryGet(victim, out e) && e.IsCompanion)
                return MayKill(e, attacker);
            // e may be null when TryGet fails, hence the check; a tamed registered creature with
            // any flag set counts as kin without reading its ZDO.
            if (e != null && victim.IsTamed() && e.flags != 0) return true;
            if (!victim.IsTamed()) return false;
            try
            {
                var nv  = victim.GetComponent<ZNetView>();
                var zdo = nv != null ? nv.GetZDO() : null;
                // Otherwise a tamed creature counts when its ZDO holds at least one mutation; any
                // failure here means it is spared.
                return zdo != null && MutationStore.Count(zdo) > 0;
            }
            catch (Exception) { return false; }
        }

        // If the blade only takes the followers of whoever wields it, a companion
        // another player owns is not kin to them.
        public static bool MayKill(MobEntry companion, Character attacker)
        {
            // With no config, the owner-only option off, or no attacker known, every companion may
            // be taken.
            if (Plugin.Cfg == null || !Plugin.Cfg.allblack.kinSlayerOwnerOnly || attacker == null) return true;
            var who = attacker as Player;
            // The attacker must be a Player who owns the companion's ZDO according to
            // CompanionEffect.IsOwner.
            return who != null && companion.nv != null && companion.nv.IsValid() &&
                CompanionEffect.IsOwner(companion.nv.GetZDO(), who);
        }
    }

    // ---------- turning the swing into the cull ----------

    [HarmonyPatch]
    static class KinSlayerSwingPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Only methods that actually exist on Attack are patched.
            foreach (string m in new[] { "DoMeleeAttack", "DoAreaAttack" })
            {
                var mi = AccessTools.Method(typeof(Attack), m);
                if (mi != null) yield return mi;
            }
        }

        static void Prefix(Attack __instance, out bool __state)
        {
            // __state records whether this call raised the counter, so the finalizer only undoes
            // its own increment.
            __state = false;
            try
            {
                // If the m_character field is not found, no swing is counted.
                var holder = FCharacter != null
                    ? FCharacter.GetValue(__instance) as Character : null;
                if (holder == null || !KinSlayerItem.Wields(holder)) return;
                KinSlayerItem.Swinging++;
                KinSlayerItem.Swinger = holder;
                __state = true;
            }
            catch (Exception ex) { Safe.Err(ex); }
        }

        /// <summary>
        /// Runs even when the attack throws, so the counter cannot stay raised after a failed
        /// attack.
        /// </summary>
        static void Finalizer(bool __state)
        {
            if (__state && KinSlayerItem.Swinging > 0) KinSlayerItem.Swinging--;
            if (__state && KinSlayerItem.Swinging <= 0) KinSlayerItem.Swinger = null;
        }

        private static readonly FieldInfo FCharacter = AccessTools.Field(typeof(Attack), "m_character");
    }

    // A companion reads as tamed while the blade swings or while CompanionEffect asks for it.
    [HarmonyPatch(typeof(Character), "IsTamed", new Type[0])]
    static class KinSlayerTamedPatch
    {
        static void Postfix(Character __instance, ref bool __result)
        {
            // Only turns false into true, and does so only while a blade swing or
            // CompanionEffect.AsTamed is active.
            if (__result || (KinSlayerItem.Swinging <= 0 && CompanionEffect.AsTamed <= 0)) return;
            MobEntry e;
            if (!MobRegistry.TryGet(__instance, out e) || !e.IsCompanion) return;
            // While a player swings, a companion the blade may not take stays as it is.
            if (KinSlayerItem.Swinging > 0 && !KinSlayerItem.MayKill(e, KinSlayerItem.Swinger)) return;
            // With only AsTamed active, every registered companion reads as tamed, whatever its
            // owner.
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class KinSlayerHitPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Hits on dead targets are skipped, so a killing blow is not boosted twice.
                if (hit == null || __instance == null || __instance.IsDead()) return;
                var atk = hit.GetAttacker() as Humanoid;
                if (atk == null || !atk.IsPlayer() || !KinSlayerItem.IsKinSlayer(atk.GetCurrentWeapon()))
                    return;
                if (!KinSlayerItem.Kills(__instance, atk)) return;
                // Adds three times the victim's max health plus 1000; for example a max health of
                // 200 adds 1600.
                hit.m_damage.m_damage += __instance.GetMaxHealth() * 3f + 1000f;
                // Overwrites the hit's tool tier with ImmortalRules.KinMarker to tag the hit.
                hit.m_toolTier = ImmortalRules.KinMarker;
            }
            catch (Exception ex) { Safe.Err(ex); }
        }
    }
}
