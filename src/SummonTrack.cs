/*
 * Two shared static counters, Depth and PlayerDepth, both starting at zero.
 */
namespace MutagenicWilds
{
    public static class SummonTrack
    {
        public static int Depth;
        public static int PlayerDepth;
    }
}
