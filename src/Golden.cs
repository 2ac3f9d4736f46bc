using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>Drives a golden ghost's run: it waits until a player has seen it, holds
    /// still for a moment, then runs away from the nearest player, stepping aside from
    /// walls and from water or lava it would not walk into.</summary>
    public class GoldenDriver : MonoBehaviour
    {
        Character _c;
        ZNetView  _nv;
        BaseAI    _ai;
        MobEntry  _e;
        readonly FleeWatch _watch = new FleeWatch();
        readonly EscapeWatch _pin = new EscapeWatch();
        readonly float[] _clear = new float[8];
        int _sideK = -1;
        bool _sped, _aiOff;
        Vector3 _last;
        bool _hasLast;
        float _lostFor;
        float _nearFor;
        static Func<BaseAI, float, Vector3, bool> _flee;
        static bool _fleeLooked;
        static int _pinLogged;
        static int _solid = -1;
        Vector3 _side;
        float _sideUntil;
        float _aheadNext;
        float _wetNext;

        void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
        }

        /// <summary>Does this AI keep out of water or lava at all.</summary>
        bool AvoidsWet => _ai != null && (_ai.m_avoidWater || _ai.m_avoidLava || _ai.m_avoidLavaFlee);

        /// <summary>Is this point deep water or lava that this AI keeps out of.</summary>
        bool WetAt(Vector3 p)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            if (_ai.m_avoidWater)
            {
                float solid = zs.GetSolidHeight(p);
                // Depth is measured from the solid ground up to the liquid surface there, so only
                // water deeper than half a metre counts. Shallow puddles stay walkable.
                float surface = Floating.GetLiquidLevel(new Vector3(p.x, solid, p.z), 1f, LiquidType.All);
                if (surface - solid > GoldenRules.WadeDepth) return true;
            }
            if ((_ai.m_avoidLava || _ai.m_avoidLavaFlee) && zs.IsLava(p, false)) return true;
            return false;
        }

        /// <summary>How far along this direction the ground stops being dry, up to <paramref name="max"/>.
        /// Where the cat already stands in it, the whole way counts as dry.</summary>
        float DryDistance(Vector3 dir, float max)
        {
            try
            {
                if (!AvoidsWet || dir.sqrMagnitude < 0.0001f) return max;
                dir.y = 0f;
                dir.Normalize();
                Vector3 fromP = transform.position;
                if (WetAt(fromP)) return max;            // standing in it already; that is nothing to avoid
                // Samples every 1.5 m and returns the last dry sample before the first wet one.
                // With max 6 and wet first found at 4.5, it returns 3.
                for (float d = GoldenRules.WetStep; d <= max + 0.01f; d += GoldenRules.WetStep)
                    if (WetAt(fromP + dir * d)) return d - GoldenRules.WetStep;
                return max;
            }
            catch (Exception e) { Safe.Err("Golden water look", e); return max; }
        }

        /// <summary>Is there water or lava within a few steps that way.</summary>
        bool WetAhead(Vector3 dir) => DryDistance(dir, 4.5f) < 4.49f;

        /// <summary>Aim it and run it, so it both turns and moves that way.</summary>
        void Drive(Vector3 dir)
        {
            _c.SetLookDir(dir, 0f);
            _c.SetMoveDir(dir);
            _c.SetRun(true);
        }

        /// <summary>How far out from this cat's middle it holds ground, in metres.</summary>
        float ProbeRadius()
        {
            // This is the fallback radius when no capsule is found.
            float r = 0.4f;
            CapsuleCollider col = _c.GetComponent<CapsuleCollider>();
            if (col == null) col = _c.GetComponentInChildren<CapsuleCollider>();
            if (col != null)
            {
                Vector3 s = transform.lossyScale;
                // Half the capsule radius, scaled by the wider horizontal axis. A radius of 1 at
                // scale 1.2 gives 0.6, and the result is then held to 0.15 to 1 m.
                r = 0.5f * col.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            }
            return Mathf.Clamp(r, 0.15f, 1f);
        }

        /// <summary>Pick a side heading and run that way for a moment, when not cornered.</summary>
        bool Sidestep(Vector3 away, float now) => Sidestep(away, now, false);

        /// <summary>Sweeps eight headings around the line away, measures how far each is
        /// open (up to the first solid thing or the first wet ground), and picks one to run
        /// along for a while. The hit is taken from a sphere the size of the cat, not a thin
        /// ray. Terrain does not count, or a hillside would read as a wall.</summary>
        bool Sidestep(Vector3 away, float now, bool cornered)
        {
            try
            {
                // The mask is built once and shared by all drivers. It is 0 when none of the named
                // layers exist, and then no sphere casts are made.
                if (_solid < 0)
                    _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                Vector3 origin = _c.GetCenterPoint();
                float r = ProbeRadius();
                const int N = GoldenRules.Probes;
                for (int k = 0; k < N; k++)
                {
                    Vector3 dir = Quaternion.Euler(0f, GoldenRules.OffsetDegrees(k, N), 0f) * away;
                    // Headings fan out from the line away by GoldenRules.OffsetDegrees, and each
                    // is open up to 6 m unless a solid is hit first.
                    RaycastHit h = default(RaycastHit);
                    bool hit = _solid != 0 && Physics.SphereCast(origin, r, dir, out h, GoldenRules.LookAhead, _solid, QueryTriggerInteraction.Ignore);
                    _clear[k] = hit ? h.distance : GoldenRules.LookAhead;
                    // Each heading keeps the shorter of its solid clearance and its dry distance.
                    _clear[k] = GoldenRules.Open(_clear[k], DryDistance(dir, GoldenRules.LookAhead));
                }
                // Without any solid layer the straight-away heading is marked closed, so a step
                // always turns off it.
                if (_solid == 0) _clear[0] = 0f;

                // The previous heading is passed in so the pick can favour it. A negative result
                // means no heading is open enough, and the caller falls back.
                int best = GoldenRules.PickHeading(_clear, _sideK, cornered, GoldenRules.LookAhead, GoldenRules.MinClear);
                if (best < 0) return false;
                _sideK = best;
                _side = Quaternion.Euler(0f, GoldenRules.OffsetDegrees(best, N), 0f) * away;
                // A cornered break-out holds a fixed 2.5 s. Otherwise the hold comes from how open
                // the heading is and how fast the cat runs.
                _sideUntil = now + (cornered ? GoldenRules.EscapeHold : GoldenRules.HoldSeconds(_clear[best], _c.m_runSpeed));
                return true;
            }
            catch (Exception e) { Safe.Err("Golden sidestep", e); return false; }
        }

        /// <summary>Is something about to be run into within a short step ahead, or is
        /// there water or lava that way. Measured along the cat's own run, because that is
        /// where it will go; if it has stopped, along the line away.</summary>
        bool AboutToHitSomething(Vector3 away)
        {
            try
            {
                if (_solid < 0)
                    _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                Vector3 dir = _c.GetMoveDir();
                dir.y = 0f;
                // When it is nearly standing still the move direction is meaningless, so the line
                // away is probed instead.
                if (dir.sqrMagnitude < 0.01f) dir = away;
                dir.Normalize();
                RaycastHit h = default(RaycastHit);
                bool hit = _solid != 0 && Physics.SphereCast(_c.GetCenterPoint(), ProbeRadius(), dir, out h, GoldenRules.AheadLook, _solid, QueryTriggerInteraction.Ignore);
                // NaN stands for no hit within 2.2 m. A hit counts only when it is closer than
                // GoldenRules.AboutToHit allows for 1.3.
                return GoldenRules.AboutToHit(hit ? h.distance : float.NaN, GoldenRules.AheadMin) || WetAhead(dir);
            }
            catch (Exception e) { Safe.Err("Golden ahead", e); return false; }
        }

        /// <summary>Nearest living player within a radius who is not in ghost mode.</summary>
        public static Character NearestPlayer(Vector3 from, float radius)
        {
            List<Player> all = Player.GetAllPlayers();
            Character best = null;
            // Starting at radius squared means nobody beyond the radius is ever picked. Distances
            // stay squared to skip the root.
            float bestD = radius * radius;
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p.IsDead() || p.InGhostMode()) continue;
                float d = (p.transform.position - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Looks up the game's own BaseAI.Flee once, so the ghost runs the way the game
        /// already knows how to. Null where this game version does not have it.
        /// </summary>
        static Func<BaseAI, float, Vector3, bool> FleeStep()
        {
            // The lookup runs only once per game session, even when it fails. A null result is
            // kept and never retried.
            if (_fleeLooked) return _flee;
            _fleeLooked = true;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(BaseAI), "Flee",
                    new Type[] { typeof(float), typeof(Vector3) });
                // The shape is checked first so CreateDelegate gets a method that matches an open
                // instance delegate of this signature.
                if (m != null && m.ReturnType == typeof(bool) && !m.IsStatic)
                    _flee = (Func<BaseAI, float, Vector3, bool>)Delegate.CreateDelegate(
                        typeof(Func<BaseAI, float, Vector3, bool>), m);
            }
            catch (Exception e) { Safe.Err("Golden flee lookup", e); _flee = null; }
            Plugin.Log.LogInfo("Golden: " + (_flee != null
                ? "flees with the game's own BaseAI.Flee"
                : "this game has no BaseAI.Flee(float, Vector3): it flees in a straight line"));
            return _flee;
        }

        void AiOff()
        {
            // This only records that the AI was switched off when this code did it, so AiBack
            // never turns on an AI that was off for another reason.
            if (_ai != null && _ai.enabled) { _ai.enabled = false; _aiOff = true; }
        }

        void AiBack()
        {
            if (!_aiOff || _ai == null) return;
            if (_e == null) MobRegistry.TryGet(_c, out _e);
            // A mannequin keeps its AI off.
            if (_e != null && _e.Has(Mut.Mannequin)) return;        // the fake takes it from here
            _ai.enabled = true; _aiOff = false;
        }

        void FixedUpdate()
        {
            // Only the owner of the network object moves it, so clients never fight over its
            // position.
            if (_c == null || _nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
            if (_c.IsDead() || _c.IsTamed()) return;

            if (!_sped)
            {
                // The run speed is raised only once per component, and Max(1) means a low setting
                // can never slow it down.
                _sped = true;
                _c.m_runSpeed *= Mathf.Max(1f, GoldenEffect.F("fleeSpeed", 1.08f));
            }

            ZDO zdo = _nv.GetZDO();
            float dt = Time.fixedDeltaTime;

            if (!GoldenEffect.Shown(zdo))
            {
                // Not spotted yet. If it has been hurt, a player has clearly found it:
                // mark it now.
                if (_c.GetHealth() < _c.GetMaxHealth() - 0.01f) { GoldenEffect.MarkShown(zdo, false); return; }
                // Once a player has been near for a while without spotting it, walk toward
                // them if they are far off and the way is dry, otherwise stand still.
                Character watcher = NearestPlayer(transform.position, GoldenEffect.F("spotDistance", 30f));
                // The near-time builds up only while some player stays within spot distance. It
                // drops to zero the moment none is.
                _nearFor = watcher != null ? _nearFor + dt : 0f;
                if (watcher != null && GoldenRules.ShouldDrift(_nearFor, GoldenEffect.F("driftAfterSeconds", 15f)))
                {
                    Vector3 to = watcher.transform.position - transform.position; to.y = 0f;
                    // The distance is never below 2 m, whatever revealDistance is set to.
                    if (to.magnitude > Mathf.Max(2f, GoldenEffect.F("revealDistance", 10f)) && !WetAhead(to))
                    {
                        AiOff();
                        to.Normalize();
                        _c.SetLookDir(to, 0f);
                        _c.SetMoveDir(to);
                        _c.SetRun(false);
                    }
                    else
                    {
                        AiOff();        // close enough to be found: stand still
                        _c.SetMoveDir(Vector3.zero);
                        _c.SetRun(false);
                    }
                    return;
                }
                AiBack();
                // Leaving the drift hands control back to the AI and clears all run state, so a
                // later flee starts fresh.
                _watch.Reset(); _pin.Reset(); _sideUntil = 0f;
                return;
            }

            // Spotted. Hold still a moment facing the nearest player, then run.
            AiOff();
            // Network time is compared with the spotted time stored on the shared object, so any
            // owner holds for the same span.
            if (GoldenRules.Holding(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0,
                                    GoldenEffect.SpottedAt(zdo), GoldenEffect.F("startleSeconds", 1f)))
            {
                Character look = NearestPlayer(transform.position, 60f);
                if (look != null)
                {
                    Vector3 to = look.transform.position - transform.position; to.y = 0f;
                    if (to.sqrMagnitude > 0.01f) _c.SetLookDir(to.normalized, 0f);
                }
                _c.SetMoveDir(Vector3.zero);
                _c.SetRun(false);
                _watch.Reset(); _pin.Reset(); _sideUntil = 0f;
                return;
            }

            float fleeRadius = GoldenEffect.F("fleeRadius", 40f);
            Character player = NearestPlayer(transform.position, fleeRadius);
            if (player != null)
            {
                // The last seen position is remembered, so it keeps running from there for up to
                // 20 s after losing sight.
                _last = player.transform.position; _hasLast = true; _lostFor = 0f;
            }
            else
            {
                _lostFor += dt;
                // No player seen for a while: stand still.
                if (!_hasLast || _lostFor > 20f)
                {
                    _c.SetMoveDir(Vector3.zero);
                    _c.SetRun(false);
                    _watch.Reset(); _pin.Reset(); _sideUntil = 0f;
                    return;
                }
            }

            Vector3 want = transform.position - _last;
            want.y = 0f;
            // Standing on the remembered spot leaves no direction, so it runs the way it faces.
            if (want.sqrMagnitude < 0.01f) want = transform.forward;
            want.Normalize();

            float now = Time.time;

            // Pinned in one spot: break out whichever way is open.
            bool pinned = _pin.Step(now, transform.position.x, transform.position.z);
            // The pin check runs first, so a stuck cat breaks out even in the middle of a side
            // step.
            if (pinned && Sidestep(want, now, true))
            {
                // The message is logged at most five times per session, across all ghosts.
                if (_pinLogged++ < 5) Plugin.Log.LogInfo("Golden: cornered, breaking out another way");
                _watch.Reset();
                Drive(_side);
                return;
            }

            // Keep to a side step while it lasts, unless that way turns wet. After one,
            // follow the shore while the way away is wet and the side is not.
            if (now < _sideUntil)
            {
                if (WetAhead(_side)) { _sideUntil = 0f; }
                else { Drive(_side); return; }
            }
            else if (_sideUntil > 0f
                && AvoidsWet
                && GoldenRules.FollowShore(true, WetAhead(want), WetAhead(_side)))
            { _sideUntil = now + 0.5f; Drive(_side); return; }

            // Running on the spot, or about to run into something or into water: step aside.
            bool plateau = _watch.Step(now, transform.position.x, transform.position.z);
            bool ahead = false;
            // The probe ahead runs at most every 0.15 s, and not at all when the plateau check
            // already asks for a side step.
            if (!plateau && now >= _aheadNext)
            {
                _aheadNext = now + 0.15f;
                ahead = AboutToHitSomething(want);
            }

            if ((plateau || ahead) && Sidestep(want, now)) { _watch.Reset(); Drive(_side); return; }

            if (FleeStep() != null && _ai != null)
            {
                try
                {
                    // The game's own run away from the last place a player was seen, then
                    // a check that the way it chose is not into water or lava.
                    AiAccess.SetAlerted(_ai, true);
                    // A false result falls through to the straight run below. An exception clears
                    // the shared delegate, so from then on every ghost runs straight.
                    if (_flee(_ai, dt, _last))
                    {
                        if (AvoidsWet && now >= _wetNext)
                        {
                            _wetNext = now + 0.15f;
                            Vector3 m = _c.GetMoveDir();
                            m.y = 0f;
                            if (m.sqrMagnitude > 0.01f && WetAhead(m))
                            {
                                if (Sidestep(want, now)) { _watch.Reset(); Drive(_side); return; }
                                _c.SetMoveDir(Vector3.zero);
                                _c.SetRun(false);
                            }
                        }
                        return;
                    }
                }
                catch (Exception e) { Safe.Err("Golden flee", e); _flee = null; }
            }

            // Otherwise run straight away, stepping aside from water or lava.
            if (WetAhead(want))
            {
                if (Sidestep(want, now)) { _watch.Reset(); Drive(_side); return; }
                _c.SetMoveDir(Vector3.zero);
                _c.SetRun(false);
                return;
            }
            Drive(want);
        }
    }

    /// <summary>Checks five times a second whether the local player sees a golden ghost,
    /// and then marks it, or asks the owner to.</summary>
    public class GoldenSpotter : MonoBehaviour
    {
        Character _c;
        ZNetView  _nv;
        float     _next;

        void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
        }

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.2f;
            try
            {
                if (_c == null || _nv == null || !_nv.IsValid() || _c.IsDead()) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead() || p.InGhostMode()) return;
                ZDO zdo = _nv.GetZDO();
                if (GoldenEffect.Shown(zdo)) return;

                // Without an eye transform the view is taken 1.6 m above the feet.
                Vector3 eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
                Vector3 aim = _c.GetCenterPoint();
                Vector3 to = aim - eye;
                float dist = to.magnitude;
                // The distance is kept above zero so the division below cannot blow up.
                if (dist < 0.05f) dist = 0.05f;

                float reach = GoldenEffect.F("spotDistance", 30f);
                if (dist > reach) return;
                float dot = Vector3.Dot(p.GetLookDir(), to / dist);
                float cone = GoldenEffect.F("spotConeDegrees", 45f);
                bool blockedProbe = false;
                // This first pass skips the wall test, so the linecast only runs for ghosts
                // already in range and inside the cone.
                if (!GoldenRules.Sees(dist, dot, false, reach, cone, false))
                    return;

                // Walls and rock hide it, when so configured.
                bool walls = GoldenEffect.On("wallsBlock", true);
                if (walls)
                {
                    // Unlike the driver's mask, this one includes terrain and viewblock, so hills
                    // and view blockers hide it.
                    if (_mask < 0)
                        _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                            "terrain", "viewblock", "vehicle");
                    blockedProbe = Physics.Linecast(eye, aim, _mask, QueryTriggerInteraction.Ignore);
                }
                if (!GoldenRules.Sees(dist, dot, blockedProbe, reach, cone, walls)) return;

                if (_nv.IsOwner()) GoldenEffect.MarkShown(zdo, true);
                // A client asks the owner to mark it, at most once a second.
                else if (Time.time - _sentAt > 1.0f)
                { _sentAt = Time.time; GoldenEffect.ReportSeen(zdo); }
            }
            catch (Exception e) { Safe.Err("Golden spotter", e); }
        }

        /// <summary>
        /// Starting far in the past lets the first report go out at once.
        /// </summary>
        float _sentAt = -99f;
        static int _mask = -1;
    }

    /// <summary>
    /// Each client's copy of a golden ghost watches the shared Shown and Gone flags and
    /// plays the matching cue when either turns on, and says when it vanished.
    /// </summary>
    public class GoldenCues : MonoBehaviour
    {
        ZNetView _nv;
        Character _c;
        bool _init, _shown, _gone;
        float _next;
        bool _said;            // the vanish has been spoken, once

        void ShowMessage()
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (_said || _c == null || me == null || _c.IsDead()) return;
                float d = (me.transform.position - _c.transform.position).magnitude;
                if (!GoldenRules.ShowVanishMessage(GoldenEffect.On("vanishMessage", true), true, false, d, 150f))
                    return;
                _said = true;
                me.Message(MessageHud.MessageType.Center, Loc.T("msg_golden_vanished", GoldenCue.PlainName(_c)), 0, null);
                Plugin.Log.LogInfo("Golden: " + GoldenCue.PlainName(_c) + " vanished (" + d.ToString("0") + " m from you)");
            }
            catch (Exception e) { Safe.Err("Golden vanish message", e); }
        }

        void Awake() { _nv = GetComponent<ZNetView>(); _c = GetComponent<Character>(); }

        void OnDestroy()
        {
            // Gone but not yet said when this copy goes away: say it now.
            if (_gone && !_said) ShowMessage();
        }

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.2f;
            try
            {
                if (_nv == null || !_nv.IsValid() || _c == null) return;
                ZDO zdo = _nv.GetZDO();
                bool shown = GoldenEffect.Shown(zdo);
                bool gone = GoldenEffect.Gone(zdo);
                // The first sample only records the flags, so a ghost loaded already shown or gone
                // does not replay its cues.
                if (!_init) { _init = true; _shown = shown; _gone = gone; return; }
                if (shown && !_shown) GoldenCue.Spotted(_c);
                if (gone && !_gone) { GoldenCue.Vanish(_c); ShowMessage(); }
                _shown = shown; _gone = gone;
            }
            catch (Exception e) { Safe.Err("GoldenCues", e); }
        }
    }

    /// <summary>
    /// The two sounds of a golden ghost: the one when it is first spotted, and the one
    /// when it vanishes.
    /// </summary>
    public static class GoldenCue
    {
        public static string PlainName(Character c)
        {
            string n = c.GetHoverName() ?? "";
            // Cuts everything from the first " (" on. The i > 0 test keeps a name that starts with
            // it whole.
            int i = n.IndexOf(" (", StringComparison.Ordinal);
            return (i > 0 ? n.Substring(0, i) : n).Trim();
        }

        /// <summary>
        /// It has just been spotted: the creature's own alert sound, pitched up.
        /// </summary>
        public static void Spotted(Character c)
        {
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai == null) return;
            // Pitched up so it does not sound the same as a normal alert, and placed
            // above the feet.
            Cue.PlayPitched("golden spotted", c.transform.position + Vector3.up,
                1.35f, ai.m_alertedEffects, ai.m_idleSound);
        }

        /// <summary>
        /// It has vanished: the first of a few named sounds that plays, falling back to
        /// the creature's own sounds pitched well up.
        /// </summary>
        public static void Vanish(Character c)
        {
            Vector3 at = c.transform.position + Vector3.up;
            // First named sound that exists on this install.
            if (ZNetScene.instance != null && Cue.PlayNamed("golden vanish", at,
                    VanishSounds, 1f))
                return;

            // The cat's own sounds as a last resort, pitched right up.
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai != null)
                Cue.PlayPitched("golden vanish", at, 1.8f, ai.m_idleSound, ai.m_alertedEffects);
        }

        // Tried in order until one plays.
        static readonly string[] VanishSounds =
        {
            "sfx_lootspawn", "sfx_coins_pickup", "sfx_gold_pickup",
            "sfx_dverger_vanish", "sfx_teleport",
        };
    }

    /// <summary>A soft, pulsing gold light on a golden ghost.</summary>
    public class GoldenGlow : MonoBehaviour
    {
        Light _l;
        float _t;

        void Awake()
        {
            try
            {
                GameObject go = new GameObject("pm_golden_glow");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 1f, 0f);
                _l = go.AddComponent<Light>();
                _l.type = LightType.Point;
                _l.color = new Color(1f, 0.8f, 0.2f, 1f);
                _l.range = 6f;
                _l.intensity = 1.6f;
                _l.shadows = LightShadows.None;
            }
            catch (Exception e) { Safe.Err("Golden glow", e); }
        }

        void Update()
        {
            if (_l == null) return;
            _t += Time.deltaTime;
            // The light pulses between 1.25 and 1.95, with a period of about 2.6 s.
            _l.intensity = 1.6f + 0.35f * Mathf.Sin(_t * 2.4f);
        }
    }
}
