// Stand-in for the game's own assembly: see README.md.
using System.Collections;
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_spawnRadius = 3f;
    public float m_initialSpawnDelay = 0.5f;
    public float m_spawnDelay = 0.5f;
    public bool m_setTamed;

    private Character m_owner;

    public void Setup(Character owner)
    {
        m_owner = owner;
        StartCoroutine(Spawn());
    }

    private IEnumerator Spawn()
    {
        yield return new WaitForSeconds(m_initialSpawnDelay);
        foreach (GameObject prefab in m_spawnPrefab)
        {
            if (prefab == null) continue;
            Vector3 offset = Random.insideUnitSphere * m_spawnRadius;
            offset.y = 0f;
            GameObject go = Instantiate(prefab, transform.position + offset, Quaternion.identity);
            Character character = go.GetComponent<Character>();
            if (character != null && m_setTamed) character.SetTamed(true);
            yield return new WaitForSeconds(m_spawnDelay);
        }
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
