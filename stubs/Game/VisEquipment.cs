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

    public void SetRightItem(string name) { SetItem(name, ref m_rightItem, ref m_rightItemInstance, m_rightHand); }

    public void SetLeftItem(string name) { SetItem(name, ref m_leftItem, ref m_leftItemInstance, m_leftHand); }

    private void SetItem(string name, ref string item, ref GameObject instance, Transform hand)
    {
        if (name == item) return;
        item = name;
        if (instance != null) Destroy(instance);
        instance = hand != null && name.Length > 0 ? AttachItem(name.GetStableHashCode(), 0, hand) : null;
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
