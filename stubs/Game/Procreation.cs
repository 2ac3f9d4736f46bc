// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public float m_spawnOffset = 2f;

    private ZNetView m_nview;
    private Character m_character;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        InvokeRepeating("Procreate", Random.Range(m_updateInterval, m_updateInterval + m_updateInterval * 0.5f), m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        long pregnant = zdo.GetLong("pregnant", 0L);
        if (pregnant != 0L)
        {
            if ((ZNet.instance.GetTime().Ticks - pregnant) / 1e7 < m_pregnancyDuration) return;
            zdo.Set("pregnant", 0L);
            if (m_offspring == null) return;
            GameObject child = Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset, Quaternion.LookRotation(-transform.forward));
            Character offspring = child.GetComponent<Character>();
            if (offspring != null)
            {
                offspring.SetTamed(true);
                offspring.SetLevel(m_character.GetLevel());
            }
            return;
        }
        string prefab = Utils.GetPrefabName(gameObject);
        int near = 0;
        bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || Utils.GetPrefabName(other.gameObject) != prefab) continue;
            float dist = Vector3.Distance(other.transform.position, transform.position);
            if (dist > m_totalCheckRange) continue;
            near++;
            if (other != m_character && other.IsTamed() && dist <= m_partnerCheckRange) partner = true;
        }
        if (near >= m_maxCreatures || !partner || Random.value > m_pregnancyChance) return;
        int love = zdo.GetInt("lovePoints", 0) + 1;
        if (love < m_requiredLovePoints) { zdo.Set("lovePoints", love); return; }
        zdo.Set("lovePoints", 0);
        zdo.Set("pregnant", ZNet.instance.GetTime().Ticks);
    }
}
