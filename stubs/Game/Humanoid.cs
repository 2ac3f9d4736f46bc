// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];

    protected Inventory m_inventory = new Inventory();
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected bool m_blocking;
    protected float m_blockTimer = -1f;
    protected float m_attackEnd;
    protected float m_attackHit = -1f;
    protected Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponentInChildren<VisEquipment>();
    }

    protected override void Start()
    {
        base.Start();
        if (m_nview == null || !m_nview.IsOwner()) return;
        foreach (GameObject prefab in m_defaultItems) GiveItem(prefab);
    }

    private void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        m_inventory.AddItem(item);
        if (m_rightItem == null && item.m_shared.m_attack != null) EquipItem(item);
    }

    protected override void Update()
    {
        base.Update();
        if (m_blocking) m_blockTimer += Time.deltaTime;
        // The hit fires on a timer set by StartAttack, whereas the game triggers it from an
        // animation event.
        if (m_attackHit < 0f || Time.time < m_attackHit) return;
        m_attackHit = -1f;
        m_currentAttack.OnAttackTrigger();
    }

    public Inventory GetInventory() { return m_inventory; }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else m_rightItem = item;
        if (m_visEquipment != null && item.m_dropPrefab != null)
        {
            if (item == m_leftItem) m_visEquipment.SetLeftItem(item.m_dropPrefab.name);
            else m_visEquipment.SetRightItem(item.m_dropPrefab.name);
        }
    }

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected ItemDrop.ItemData GetCurrentBlocker() { return m_leftItem ?? m_rightItem; }

    public void Block(bool blocking)
    {
        if (blocking && !m_blocking) m_blockTimer = 0f;
        if (!blocking) m_blockTimer = -1f;
        m_blocking = blocking;
    }

    public override bool IsBlocking() { return m_blocking && GetCurrentBlocker() != null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        hit.m_damage.Modify(parry ? 0f : 0.5f);
        hit.m_pushForce *= parry ? 0f : 0.5f;
        m_blockTimer = 0f;
        return true;
    }

    public bool InAttack() { return Time.time < m_attackEnd; }

    public bool StartAttack(Character target)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || InAttack()) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        // The attack lasts as long as its animation plays: a faster animator ends it sooner.
        Animator animator = GetComponentInChildren<Animator>();
        float pace = animator != null && animator.enabled && animator.speed > 0.01f ? animator.speed : 1f;
        m_attackEnd = Time.time + m_currentAttack.m_attackDuration / pace;
        m_attackHit = Time.time + m_currentAttack.m_attackDuration * m_currentAttack.m_hitTime / pace;
        m_currentAttack.Start(this, weapon);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
            else if (this is Player player) player.EatFood(item);
            inventory.RemoveItem(item, 1);
            return true;
        }
        EquipItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() { Die(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        ragdoll.Setup(this, GetComponent<CharacterDrop>());
    }
}
