using System;

namespace MutagenicWilds
{
    public static class CompanionRules
    {
        public const float RunAbove = 10f;
        public const float ResumeSlack = 3f;

        public static float StopDistance(float configured, float bodyRadius)
        {
            if (float.IsNaN(configured) || configured <= 0f) { return 0f; }
            // The first half unit of radius adds nothing, and the total body allowance is capped
            // at 4.
            float body = float.IsNaN(bodyRadius) ? 0f : Math.Max(0f, bodyRadius - 0.5f);
            return configured + Math.Min(4f, body);
        }

        // One follow step: walk or run once farther than stop plus slack, stand once within
        // stop, and while standing wander briefly now and then. The state is kept by the caller.
        public static FollowStep Step(ref FollowState s, float dist, float stop, double now, float rnd01)
        {
            // fresh is true only on the step that starts a new wander, so the caller picks a spot
            // once.
            s.fresh = false;
            if (float.IsNaN(dist) || float.IsNaN(stop) || stop <= 0f) { return FollowStep.Stop; }
            if (float.IsNaN(rnd01)) { rnd01 = 0.5f; }
            rnd01 = Math.Max(0f, Math.Min(1f, rnd01));
            // Between stop and stop + slack the previous state holds, so a companion does not
            // stutter at the boundary.
            if (dist > stop + ResumeSlack) { s.moving = true; }
            else if (dist <= stop) { s.moving = false; }

            if (s.moving)
            {
                // Moving cancels any wander in progress.
                s.wanderUntil = 0;
                return dist > RunAbove ? FollowStep.Run : FollowStep.Walk;
            }
            if (now < s.wanderUntil) { return FollowStep.Wander; }
            // an unset or implausibly distant wander time is scheduled afresh
            if (s.wanderAt <= 0 || s.wanderAt > now + 60)
            {
                // The first wander comes 4 to 10 seconds after settling.
                s.wanderAt = now + 4 + 6 * rnd01;
                return FollowStep.Stop;
            }
            if (now < s.wanderAt) { return FollowStep.Stop; }

            s.wanderUntil = now + 1.5 + 2 * rnd01;
            // The next wander waits 5 to 13 seconds after this one ends, e.g. rnd01 0.5 gives a
            // 2.5s wander then a 9s wait.
            s.wanderAt = s.wanderUntil + 5 + 8 * rnd01;
            s.fresh = true;
            return FollowStep.Wander;
        }

        // A wander spot 'length' away along 'angle', pulled back to within stop+2 of the owner
        public static void WanderSpot(float x, float z, float ownerX, float ownerZ,
            float stop, float angle, float length, out float px, out float pz)
        {
            px = x + (float)Math.Cos(angle) * length;
            pz = z + (float)Math.Sin(angle) * length;
            float limit = stop + 2f;
            float dx = px - ownerX, dz = pz - ownerZ;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Points within 0.001 of the owner are left in place so the division stays finite.
            if (d > limit && d > 0.001f)
            {
                px = ownerX + dx / d * limit;
                pz = ownerZ + dz / d * limit;
            }
        }

        /// <summary>how far a companion may stay from its owner: the larger of 'defend' and
        /// 'assist' while the owner is fighting, otherwise 'defend'. A positive 'giveUp' caps
        /// the range.</summary>
        public static float StayRange(bool ownerFighting, float defend, float assist, float giveUp)
        {
            float range = ownerFighting ? Math.Max(defend, assist) : defend;
            // A giveUp of zero or less means no cap.
            return giveUp > 0f ? Math.Min(range, giveUp) : range;
        }

        /// <summary>whether a companion should drop its hunt: never while staying, and not while
        /// the target fights the player side, the owner has hit it or an enemy is near.</summary>
        public static bool DropHunt(bool staying, bool targetFightsPlayerSide,
            bool ownerHitIt, bool anyEnemyNear)
        {
            return !staying && !targetFightsPlayerSide && !ownerHitIt && !anyEnemyNear;
        }

        /// <summary>whether a staying companion should drop its hunt: not while the owner fights,
        /// the target fights the player side or an enemy is near.</summary>
        public static bool StayDropHunt(bool ownerFighting, bool targetFightsPlayerSide, bool anyEnemyNear)
        {
            return !ownerFighting && !targetFightsPlayerSide && !anyEnemyNear;
        }

        /// <summary>may this companion engage a target at all: a young one only fights a target
        /// that is after it.</summary>
        public static bool MayFight(bool young, bool targetsIt) { return !young || targetsIt; }

        /// <summary>a young creature that is neither a companion nor tamed.</summary>
        public static bool Timid(bool youngForm, bool companion, bool tamed)
        {
            return youngForm && !companion && !tamed;
        }

        /// <summary>whether vanilla calves are used for a spawn: only when enabled, for an
        /// unowned creature that is friendly or a mannequin.</summary>
        public static bool VanillaCalf(bool useVanillaCalves, bool friendly, bool mannequin, long owner)
        {
            return useVanillaCalves && owner == 0L && (friendly || mannequin);
        }

        public static long KidOwner(bool kidFriendly, long motherOwner)
        {
            // breeding hands a friendly kid to its mother's owner; anything else stays vanilla
            return kidFriendly ? motherOwner : 0L;
        }

        /// <summary>The green health bar is drawn for a player viewing the HUD over a friendly
        /// creature that is not a companion.</summary>
        public static bool GreenBar(bool drawingHud, bool viewerIsPlayer, bool friendly, bool companion)
        {
            return drawingHud && viewerIsPlayer && friendly && !companion;
        }

        /// <summary>Whether a companion drops a building as its target: a moronic or warden one,
        /// or a loyal one.</summary>
        public static bool DropsBuildingTarget(bool moronicOrWarden, bool loyal)
        {
            return moronicOrWarden || loyal;
        }
    }
}
