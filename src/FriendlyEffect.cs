using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // while a creature is charmed, its target, static target and alert state are
    // cleared every tick so it stays neutral
    public static class FriendlyEffect
    {
        public static void Tick(MobEntry e)
        {
            // Creatures whose AI is not a MonsterAI are left alone.
            var m = e.ai as MonsterAI;
            if (m == null) return;
            // Cleared on every tick because the AI would pick up a target again between ticks.
            AiAccess.SetTarget(m, null);
            AiAccess.ClearStatic(m);
            AiAccess.SetAlerted(m, false);
        }
    }
}
