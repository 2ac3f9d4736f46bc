/*
 * Enumerates four status values, Same, Newer, Older and Unknown, numbered 0 to 3.
 */
namespace MutagenicWilds
{
    public enum GameStatus
    {
        Same = 0,
        Newer = 1,
        Older = 2,
        Unknown = 3
    }
}
