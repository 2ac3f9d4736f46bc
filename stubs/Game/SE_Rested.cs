// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = CalculateComfortLevel(true, character != null ? character.transform.position : Vector3.zero);
        m_ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        return inShelter ? 2 : 1;
    }
}
