// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = CalculateComfortLevel(true, character != null ? character.transform.position : Vector3.zero);
        m_ttl = 300f + (comfort - 1) * 60f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        return inShelter ? 2 : 1;
    }
}
