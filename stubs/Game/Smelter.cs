// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// A furnace or kiln: which item becomes which.
public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}
