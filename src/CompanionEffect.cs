/*
 * Runs companion mobs for their owning player: each tick resolves the owner from a player id
 * stored on the companion's ZDO, scans nearby characters for threats, keeps or drops the AI's
 * target, and draws ordinary mobs' attention onto the companion. Stay/follow commands and the
 * owner's own hits are applied directly when this client owns the companion's network object.
 * Otherwise they go by routed RPC to the client that does, and the handlers there check that the
 * sender owns the player's ZDO. Shared state is the Targets book of forced foes, the master,
 * ownerFighting and wasHunting fields on each MobEntry, and the stay and owner keys on the ZDO.
 * Register must run once ZRoutedRpc exists, or remote messages go unhandled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MutagenicWilds
{
    public static class CompanionEffect
    {
        /// <summary>
        /// The senders in Announce and SendCommand and the handlers in Register must use these same
        /// names.
        /// </summary>
        private const string Rpc = "pm_companion";
        private const string CmdRpc = "pm_companion_cmd";

        /// <summary>
        /// Kept on the companion's ZDO, so the stay flag and owner travel with the network object
        /// to whichever client owns it.
        /// </summary>
        public const string StayKey = "pm_stay";
        public const string OwnerKey = "pm_owner";
        public const string OwnerNameKey = "pm_owner_name";

        /// <summary>
        /// Shared by all companions: holds the foe a companion was sent after by its owner's blow,
        /// set in OnOwnerHit and cleared through Forget.
        /// </summary>
        public static readonly TargetBook Targets = new TargetBook();

        public static int AsTamed;

        private static float F(string key, float fallback)
        {
            return Plugin.Cfg.EffectFloat("rabid", key, fallback);
        }

        public static void Forget(MobEntry e)
        {
            Targets.Forget(e.c);
        }

        /// <summary>
        /// Reads the game's own player fields, which are separate from OwnerKey; a null ZDO gives 0
        /// or an empty name.
        /// </summary>
        public static long HostPlayerId(ZDO z)
        {
            return z == null ? 0L : z.GetLong("playerID", 0L);
        }

        public static string HostPlayerName(ZDO z)
        {
            return z == null ? "" : z.GetString("playerName", "");
        }

        public static long OwnerId(ZDO z)
        {
            return z == null ? 0L : z.GetLong(OwnerKey, 0L);
        }

        public static string OwnerName(ZDO z)
        {
            return z == null ? "" : z.GetString(OwnerNameKey, "");
        }

        /// <summary>
        /// A null ZDO or a zero id changes nothing. A null name is stored as empty, and
        /// MutationStore.Rename runs only after both keys are written.
        /// </summary>
        public static void SetOwner(ZDO z, long playerId, string name)
        {
            if (z == null || playerId == 0L) return;
            z.Set(OwnerKey, playerId);
            z.Set(OwnerNameKey, name ?? "");
            MutationStore.Rename(z);
        }

        /// <summary>
        /// Players, tamed creatures, members of the Players faction and registered companions all
        /// count as the player's side.
        /// </summary>
        public static bool OnPlayerSide(Character v)
        {
            if (v == null) return false;
            if (v.IsPlayer() || v.IsTamed() || v.GetFaction() == Character.Faction.Players) return true;
            MobEntry entry;
            return MobRegistry.TryGet(v, out entry) && entry.IsCompanion;
        }

        /// <summary>
        /// An unset owner (0) never matches, so a companion with no owner accepts no commands; a
        /// null player also gives false.
        /// </summary>
        public static bool IsOwner(ZDO z, Player p)
        {
            long owner = OwnerId(z);
            return p != null && owner != 0L && p.GetPlayerID() == owner;
        }

        /// <summary>
        /// Only a living player whose id matches is returned. Id 0 skips the search, and an owner
        /// who is absent yields null.
        /// </summary>
        private static Player FindOwner(long id)
        {
            if (id == 0L) return null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && !Vital.Dead(p) && p.GetPlayerID() == id) return p;
            }
            return null;
        }

        public static bool Staying(MobEntry e)
        {
            // Reads false whenever the view is missing or invalid, so such a companion is treated
            // as following.
            return e != null && e.nv != null && e.nv.IsValid()
                && e.nv.GetZDO().GetBool(StayKey, false);
        }

        // A foe counts only within reach: measured from the post when
        // staying, from the companion itself otherwise.
        private static bool ValidTarget(MobEntry e, Character t)
        {
            if (t == null || Vital.Dead(t) || t.IsPlayer() || t == e.c) return false;
            bool stay = Staying(e);
            // Following uses the give-up distance alone: with the default 60, a foe 50 away passes
            // (2500 <= 3600) and one 70 away fails (4900 > 3600). Staying lets
            // CompanionRules.StayRange choose from the three ranges, based on ownerFighting as
            // last set by Scan.
            float reach = stay
                ? CompanionRules.StayRange(e.ownerFighting,
                      F("companionStayDefendRange", 12f),
                      F("companionStayAssistRange", 30f),
                      F("companionGiveUpDistance", 60f))
                : F("companionGiveUpDistance", 60f);

            Vector3 from = e.c.transform.position;
            Vector3 post;
            // With no patrol point set, distance is still measured from the companion itself.
            if (stay && AiAccess.PatrolPoint(e.ai, out post)) from = post;

            return (t.transform.position - from).sqrMagnitude <= reach * reach;
        }

        /// <summary>
        /// Players, tamed creatures and registered companions are never attackable, so a companion
        /// is never set on its own side.
        /// </summary>
        private static bool Attackable(Character victim)
        {
            if (victim == null || victim.IsPlayer() || victim.IsTamed()) return false;
            MobEntry entry;
            return !(MobRegistry.TryGet(victim, out entry) && entry.IsCompanion);
        }

        // True when the mob hunts someone on the player's side, or is
        // alerted close to the given player.
        public static bool InCombatWithPlayerSide(Character b, Player near)
        {
            if (b == null || Vital.Dead(b)) return false;
            MonsterAI ai = b.GetBaseAI() as MonsterAI;
            if (ai == null) return false;

            Character t = AiAccess.Target(ai);
            if (t != null && !Vital.Dead(t) && OnPlayerSide(t)) return true;

            // This second test needs a player and an alerted AI; the default alert radius is 30.
            if (near == null || !ai.IsAlerted()) return false;
            float alert = F("companionAlertRange", 30f);
            return (b.transform.position - near.transform.position).sqrMagnitude <= alert * alert;
        }

        public static bool IsHostileTo(MobEntry e, Character b)
        {
            // The cheap rejections come first, then CompanionRules.MayFight, which is given
            // whether the companion is young and whether b is already targeting it. Past that, a
            // foe in the Targets book or one fighting the player's side near the master counts as
            // hostile.
            if (e == null || b == null || b == e.c || Vital.Dead(b) || b.IsPlayer())
                return false;
            if (!Attackable(b)) return false;

            if (!CompanionRules.MayFight(IsNewborn(e), TargetsIt(b, e.c)))
                return false;

            if (Targets.Fights(e.c, b)) return true;
            return InCombatWithPlayerSide(b, e.master);
        }

        // Still growing, or still carrying the name of a young one.
        private static bool IsNewborn(MobEntry e)
        {
            // Any exception while reading growth or the young name counts as not newborn, rather
            // than stopping the scan.
            try
            {
                return e != null && e.c != null && e.nv != null && e.nv.IsValid()
                    && (StatMods.IsGrowing(e.nv.GetZDO())
                        || HoverNamePatch.AdultNameOfYoung(e.c, e.nv.GetZDO()) != null);
            }
            catch (Exception) { return false; }
        }

        private static bool TargetsIt(Character attacker, Character victim)
        {
            // True only when the attacker's MonsterAI currently targets exactly this victim.
            MonsterAI ai = attacker != null ? attacker.GetBaseAI() as MonsterAI : null;
            return ai != null && AiAccess.Target(ai) == victim;
        }

        // True when the attacker is already fighting one of the player's own.
        public static bool WantsToFight(Character attacker, Character companion)
        {
            if (attacker == null || companion == null || attacker.IsPlayer()
                || attacker == companion || Vital.Dead(attacker) || Vital.Dead(companion))
                return false;
            // A player-side attacker is never counted, even when it targets a companion.
            if (OnPlayerSide(attacker)) return false;
            MonsterAI ai = attacker.GetBaseAI() as MonsterAI;
            if (ai == null) return false;
            Character t = AiAccess.Target(ai);
            return t != null && !Vital.Dead(t) && OnPlayerSide(t);
        }

        /// <summary>
        /// The steps run in a fixed order: master first, because Scan and ValidTarget read it; Scan
        /// next, because it refreshes the ownerFighting flag that ValidTarget passes to StayRange.
        /// </summary>
        public static void Tick(MobEntry e)
        {
            bool stay = Staying(e);

            long ownerId = e.nv != null && e.nv.IsValid() ? OwnerId(e.nv.GetZDO()) : 0L;
            // A cached master that died or no longer matches the stored owner is dropped and
            // looked up again. If the owner is absent the master stays null, and a following
            // companion then follows nobody.
            if (e.master != null && (Vital.Dead(e.master) || e.master.GetPlayerID() != ownerId))
                e.master = null;
            if (e.master == null) e.master = FindOwner(ownerId);

            bool fought;
            Scan(e, out fought);

            Character prey = Targets.Get(e.c);
            // A forced foe that has died or left reach is removed from the book.
            if (prey != null && !ValidTarget(e, prey))
            {
                Forget(e);
                prey = null;
            }

            // A companion without MonsterAI gets only the bookkeeping above.
            MonsterAI ai = e.ai as MonsterAI;
            if (ai == null) return;

            if (stay)
            {
                // Anchored at the post, following nobody.
                AiAccess.SetFollow(ai, null);
                Vector3 post;
                // A post is created only when none exists, at the companion's current spot, and is
                // kept from then on.
                if (!AiAccess.PatrolPoint(ai, out post))
                    ai.SetPatrolPoint();
            }
            else
            {
                AiAccess.SetFollow(ai, e.master != null ? e.master.gameObject : null);
                Vector3 post;
                // Following clears any leftover post, so ValidTarget and Scan measure from the
                // companion again.
                if (AiAccess.PatrolPoint(ai, out post))
                    ai.ResetPatrolPoint();
            }
            AiAccess.ClearStatic(ai);

            Character foe = AiAccess.Target(ai);
            // An AI target on the player's side or out of reach is dropped together with the book
            // entry, and the target is then read again.
            if (foe != null && (!Attackable(foe) || !ValidTarget(e, foe)))
            {
                AiAccess.SetTarget(ai, null);
                Forget(e);
            }
            foe = AiAccess.Target(ai);

            bool hasHunt = foe != null;
            bool inDanger = hasHunt && InCombatWithPlayerSide(foe, e.master);
            bool forced = hasHunt && Targets.Fights(e.c, foe);

            // In follow mode the first argument to DropHunt is always false; fought is Scan's
            // enemyNear.
            bool drop = stay
                ? CompanionRules.StayDropHunt(e.ownerFighting, inDanger, fought)
                : CompanionRules.DropHunt(false, inDanger, forced, fought);
            if (drop)
            {
                // The hunt is cleared only if there is one now or there was one last tick, so an
                // idle companion is not reset every tick. In follow mode the follow target is set
                // again after the clear.
                if (hasHunt || e.wasHunting)
                {
                    AiAccess.ClearHunt(ai);
                    Forget(e);
                    if (!stay)
                        AiAccess.SetFollow(ai, e.master != null ? e.master.gameObject : null);
                }
            }
            // Remembered only when a hunt was kept, so the next tick can still clear a hunt that
            // ended on its own.
            e.wasHunting = hasHunt && !drop;

            // Runs every tick, whatever was decided above.
            PullAggro(e);
        }

        // "enemyNear" is whether a hostile mob is close to the companion;
        // "ownerFighting" whether a mob near the owner hunts the owner or
        // one of the player's companions.
        private static void Scan(MobEntry e, out bool enemyNear)
        {
            enemyNear = false;
            e.ownerFighting = false;

            List<Character> all = Character.GetAllCharacters();
            if (all == null) return;

            // The assist range serves both as the owner's allowed distance from the post or
            // companion and as the radius around the owner.
            float range = F("companionStayAssistRange", 30f);

            Vector3 from = e.c.transform.position;
            Vector3 post;
            if (Staying(e) && AiAccess.PatrolPoint(e.ai, out post)) from = post;

            // Staying clamps the defend range to 6..30: 12 stays 12, 3 becomes 6, 50 becomes 30.
            // Following uses 30. Either way it is measured from the companion's own position.
            float near = Staying(e)
                ? Mathf.Min(30f, Mathf.Max(6f, F("companionStayDefendRange", 12f)))
                : 30f;

            Vector3 around = e.master != null ? e.master.transform.position : from;
            // ownerFighting can only be set when a master exists and stands within range of the
            // post or companion.
            bool inReach = e.master != null
                && (around - from).sqrMagnitude <= range * range;

            foreach (Character b in all)
            {
                if (b == null || b == e.c || Vital.Dead(b) || b.IsPlayer()) continue;
                if (!Attackable(b)) continue;

                MonsterAI ai = b.GetBaseAI() as MonsterAI;
                if (ai == null) continue;

                if ((b.transform.position - e.c.transform.position).sqrMagnitude <= near * near
                    && IsHostileTo(e, b))
                    enemyNear = true;

                if (!inReach) continue;

                Character t = AiAccess.Target(ai);
                if (t == null || Vital.Dead(t)) continue;
                if ((b.transform.position - around).sqrMagnitude > range * range) continue;
                // A mob counts only if it targets the master or a non-player on the player's side.
                if (t != e.master && !(OnPlayerSide(t) && !t.IsPlayer())) continue;

                e.ownerFighting = true;
            }
        }

        private static void PullAggro(MobEntry e)
        {
            // The default radius is 15; zero or less turns pulling off. Every other filter is left
            // to Provoke.
            float r = F("companionAggroRange", 15f);
            if (r <= 0f) return;
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return;

            Vector3 from = e.c.transform.position;
            foreach (Character h in all)
            {
                if (h == null || h == e.c) continue;
                if ((h.transform.position - from).sqrMagnitude > r * r) continue;
                if (MannequinEffect.Ignored(h)) continue;
                Provoke(h, e.c, false);
            }
        }

        // Turn an ordinary mob onto a companion. Without "force" it only
        // switches when the companion is nearer than its current target.
        public static void Provoke(Character h, Character loyal, bool force)
        {
            if (h == null || loyal == null || h == loyal) return;
            if (h.IsPlayer() || h.IsTamed() || h.IsBoss()) return;
            if (Vital.Dead(h) || Vital.Dead(loyal)) return;

            MonsterAI ai = h.GetBaseAI() as MonsterAI;
            if (ai == null) return;

            ZNetView nv = h.GetComponent<ZNetView>();
            // Only the client that owns the mob's network object changes its AI.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (OnPlayerSide(h)) return;

            MobEntry entry;
            if (MobRegistry.TryGet(h, out entry))
            {
                // Mobs with these mutations, and companions, are never turned.
                if (entry.Has(Mut.Friendly) || entry.Has(Mut.Moronic)
                    || entry.Has(Mut.Warden) || entry.Has(Mut.Mannequin) || entry.IsCompanion)
                    return;
            }

            // Never turn a mob against one it is not an enemy of.
            if (!BaseAI.IsEnemy(h, loyal)) return;

            Character cur = AiAccess.Target(ai);
            if (cur == loyal) return;
            // Squared distances are compared with a margin of 1: if the current target is 5 away
            // (25), a companion 4 away (16 + 1 = 17) takes over, but one 4.9 away (24.01 + 1 >=
            // 25) does not.
            if (!force && cur != null && !Vital.Dead(cur))
            {
                float dCur = (h.transform.position - cur.transform.position).sqrMagnitude;
                float dLoy = (h.transform.position - loyal.transform.position).sqrMagnitude;
                if (dLoy + 1f >= dCur) return;
            }

            AiAccess.SetTarget(ai, loyal);
            AiAccess.SetAlerted(ai, true);
        }

        public static void ApplyCommand(MobEntry e, bool stay, Player who)
        {
            // The command acts only on the client that owns the companion and only for its
            // recorded owner. It writes the stay flag to the ZDO, makes who the master and drops
            // any forced foe.
            if (e == null || e.c == null || e.nv == null || !e.nv.IsValid() || !e.nv.IsOwner())
                return;
            if (!IsOwner(e.nv.GetZDO(), who)) return;

            e.nv.GetZDO().Set(StayKey, stay);
            e.master = who;
            Forget(e);

            MonsterAI ai = e.ai as MonsterAI;
            if (ai == null) return;

            // Apply now rather than at the next tick.
            if (stay)
            {
                AiAccess.SetFollow(ai, null);
                ai.SetPatrolPoint();
                // Staying also drops the current target, so the companion does not chase away from
                // its new post.
                AiAccess.SetTarget(ai, null);
            }
            else
            {
                ai.ResetPatrolPoint();
                // who is non-null here because IsOwner rejects a null player.
                AiAccess.SetFollow(ai, who.gameObject);
            }
        }

        private static void OnRemoteCommand(long sender, ZDOID companionId, bool stay, ZDOID playerId)
        {
            try
            {
                if (ZNetScene.instance == null) return;
                GameObject compGo = ZNetScene.instance.FindInstance(companionId);
                if (compGo == null) return;
                Character c = compGo.GetComponent<Character>();
                MobEntry e;
                if (c == null || !MobRegistry.TryGet(c, out e) || !e.IsCompanion) return;

                GameObject playerGo = ZNetScene.instance.FindInstance(playerId);
                ZNetView pnv = playerGo != null ? playerGo.GetComponent<ZNetView>() : null;
                // The sender must own the player's ZDO, so a client can only issue commands as its
                // own player; ApplyCommand then checks both ownerships again.
                if (pnv == null || !pnv.IsValid() || pnv.GetZDO().GetOwner() != sender) return;
                ApplyCommand(e, stay, playerGo.GetComponent<Player>());
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown.
                Plugin.Log.LogWarning("Companion command failed: " + ex.Message);
            }
        }

        // Ask a companion to stay or to follow. Applied here when this
        // client owns the body, otherwise sent to whoever owns it.
        public static void SendCommand(ZNetView nv, Character c, bool stay, Player who)
        {
            if (nv == null || !nv.IsValid() || c == null || who == null) return;
            if (nv.IsOwner())
            {
                MobEntry local;
                // A companion missing from the local registry gets no command.
                if (MobRegistry.TryGet(c, out local))
                    ApplyCommand(local, stay, who);
                return;
            }

            // The receiver resolves the companion's uid and the player's ZDOID back to objects
            // with FindInstance.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), CmdRpc,
                    nv.GetZDO().m_uid, stay, who.GetZDOID());
        }

        // A blow by the owner: the companion takes on the struck foe.
        private static void OnOwnerHit(MobEntry e, Character player, Character victim)
        {
            if (e == null || e.c == null || Vital.Dead(e.c)) return;
            if (!Attackable(victim) || victim == e.c) return;

            Player p = player as Player;
            if (p == null) return;

            if (e.nv == null || !e.nv.IsValid() || !IsOwner(e.nv.GetZDO(), p)) return;
            // The master is updated even if the foe turns out to be out of reach.
            e.master = p;

            if (!ValidTarget(e, victim)) return;

            // Once booked, the foe counts as forced in IsHostileTo and in Tick's drop decision.
            Targets.Set(e.c, victim);

            MonsterAI ai = e.ai as MonsterAI;
            if (ai == null) return;
            AiAccess.SetTarget(ai, victim);
            AiAccess.SetAlerted(ai, true);
        }

        // Called when the player's own hit lands on a character.
        public static void Announce(Character player, ZDOID playerId, Character victim, ZDOID victimId)
        {
            List<MobEntry> comps = MobRegistry.Companions;
            // Nothing is done when there are no companions or the victim is not attackable.
            if (comps.Count == 0 || !Attackable(victim)) return;

            for (int i = 0; i < comps.Count; i++)
            {
                MobEntry e = comps[i];
                if (e.c == null || e.nv == null || !e.nv.IsValid()) continue;
                // player as Player gives null for non-players, and IsOwner then rejects them.
                if (!IsOwner(e.nv.GetZDO(), player as Player)) continue;

                // A companion owned here reacts at once; any other is messaged on the client that
                // owns its body.
                if (e.nv.IsOwner())
                {
                    OnOwnerHit(e, player, victim);
                }
                else if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(e.nv.GetZDO().GetOwner(), Rpc,
                        e.nv.GetZDO().m_uid, playerId, victimId);
                }
            }
        }

        public static void Register()
        {
            // Returns quietly when ZRoutedRpc is not yet created. A failed registration is logged,
            // and both handlers are then missing.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZDOID, ZDOID, ZDOID>(Rpc, OnRemoteHit);
                ZRoutedRpc.instance.Register<ZDOID, bool, ZDOID>(CmdRpc, OnRemoteCommand);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Companion: could not register RPC: " + ex.Message);
            }
        }

        private static void OnRemoteHit(long sender, ZDOID companionId, ZDOID playerId, ZDOID victimId)
        {
            try
            {
                if (ZNetScene.instance == null) return;
                GameObject compGo = ZNetScene.instance.FindInstance(companionId);
                GameObject playerGo = ZNetScene.instance.FindInstance(playerId);
                GameObject victimGo = ZNetScene.instance.FindInstance(victimId);
                // If any of the three ids cannot be found in this scene, the hit is ignored.
                if (compGo == null || playerGo == null || victimGo == null) return;

                ZNetView pnv = playerGo.GetComponent<ZNetView>();
                // Accepted only when the sender owns the striking player's ZDO.
                if (pnv == null || !pnv.IsValid() || pnv.GetZDO().GetOwner() != sender) return;

                Character c = compGo.GetComponent<Character>();
                MobEntry e;
                if (c == null || !MobRegistry.TryGet(c, out e) || !e.IsCompanion) return;
                // Only the client owning the companion applies the hit, matching what OnOwnerHit's
                // caller in Announce does locally.
                if (e.nv == null || !e.nv.IsValid() || !e.nv.IsOwner()) return;

                OnOwnerHit(e, playerGo.GetComponent<Character>(), victimGo.GetComponent<Character>());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Companion RPC failed: " + ex.Message);
            }
        }
    }
}
