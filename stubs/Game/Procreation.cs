// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

// Only the birth: a pregnancy carried to term brings the offspring behind the mother.
public class Procreation : MonoBehaviour
{
    /// <summary>
    /// This stub never reads m_partnerCheckRange and has nothing that starts a pregnancy, whereas
    /// the game uses this range to look for a partner for a tame creature. Here a birth happens
    /// only when some other code has already set the "pregnant" value.
    /// </summary>
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;

    private ZNetView m_nview;
    private Character m_character;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        InvokeRepeating("Procreate", 10f, 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        long pregnant = zdo.GetLong("pregnant", 0L);
        if (pregnant == 0L || (ZNet.instance.GetTime().Ticks - pregnant) / 1e7 < m_pregnancyDuration) return;
        zdo.Set("pregnant", 0L);
        if (m_offspring == null) return;
        GameObject child = Instantiate(m_offspring, transform.position - transform.forward * 2f, Quaternion.LookRotation(-transform.forward));
        Character offspring = child.GetComponent<Character>();
        if (offspring != null)
        {
            offspring.SetTamed(true);
            offspring.SetLevel(m_character.GetLevel());
        }
    }
}
