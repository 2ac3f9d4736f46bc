/*
 * Declares a follow state record with wander timing fields, and an enum of four movement steps.
 */
namespace MutagenicWilds
{
    public struct FollowState
    {
        public bool moving;
        public double wanderAt;
        public double wanderUntil;
        public bool fresh;
    }

    public enum FollowStep
    {
        Stop = 0,
        Walk = 1,
        Run = 2,
        Wander = 3
    }
}
