// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// A buildable piece; Requirement is one ingredient of a piece or recipe.
public class Piece : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // The player id of whoever placed it, kept in the ZDO; 0 for world-made pieces.
    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;
    }

    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}
