// Stand-in for the game's own assembly: see README.md.
public class SE_Puke : SE_Stats
{
}
