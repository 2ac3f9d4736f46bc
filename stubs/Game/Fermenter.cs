// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using UnityEngine;

// A fermenter: which item becomes how many of which.
public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}
