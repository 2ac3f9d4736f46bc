/*
 * A plain record of per-hit fields: a float before, the attacker with its MobEntry and ZNetView,
 * an AllConsumingEffect.State, and flags, strings and amounts for guard, frost, burn, shock and
 * damage-over-time; it has no behaviour.
 */
namespace MutagenicWilds
{
    public struct HitState
    {
        public float before;
        public Character attacker;
        public MobEntry attackerEntry;
        public ZNetView attackerNv;
        public AllConsumingEffect.State eat;
        public bool guarded;
        public string kind;
        public bool hadGameFrost;
        public bool hadBurn;
        public string chill;
        public bool slap;
        public bool outerFrostHit;
        public float outerShockPending;
        public float outerDotLanded;
        public Character outerDotVictim;
        public int outerDotFit;
        public bool outerSaved;
    }
}
