// Stand-in for the game's own assembly: see README.md.
using System;
using UnityEngine;

// The terrain; here only which biome a point lies in (one settable biome for the whole world).
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16,
        Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256
    }

    public static Biome m_worldBiome = Biome.Meadows;

    public static Biome FindBiome(Vector3 point) { return m_worldBiome; }
}
