// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;

    private string m_leftItem = "";
    private string m_rightItem = "";
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;

    public void SetRightItem(string name)
    {
        if (name == m_rightItem) return;
        m_rightItem = name;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = m_rightHand != null && name.Length > 0 ? AttachItem(name.GetStableHashCode(), 0, m_rightHand) : null;
    }

    public void SetLeftItem(string name)
    {
        if (name == m_leftItem) return;
        m_leftItem = name;
        if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
        m_leftItemInstance = m_leftHand != null && name.Length > 0 ? AttachItem(name.GetStableHashCode(), 0, m_leftHand) : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        Transform attach = prefab.transform.Find("attach");
        GameObject go = attach != null ? Instantiate(attach.gameObject, joint) : new GameObject(prefab.name);
        if (attach == null) go.transform.SetParent(joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
}
