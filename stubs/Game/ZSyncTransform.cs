// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            zdo.SetPosition(transform.position);
            zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.position = zdo.GetPosition();
            transform.rotation = zdo.GetRotation();
        }
    }
}
