// Stand-in for the game's own assembly: see README.md.
using System.Collections;
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];

    private Character m_owner;

    public void Setup(Character owner)
    {
        m_owner = owner;
        StartCoroutine(Spawn());
    }

    private IEnumerator Spawn()
    {
        yield return new WaitForSeconds(0.5f);
        foreach (GameObject prefab in m_spawnPrefab)
        {
            if (prefab == null) continue;
            Vector3 offset = Random.insideUnitSphere * 3f;
            offset.y = 0f;
            Instantiate(prefab, transform.position + offset, Quaternion.identity);
            yield return new WaitForSeconds(0.5f);
        }
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
