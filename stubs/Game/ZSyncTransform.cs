// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// The owner keeps its object's position in the ZDO, where the rest of the game reads it.
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void LateUpdate()
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }
}
