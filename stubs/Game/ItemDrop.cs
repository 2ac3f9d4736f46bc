// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// An item lying in the world (and, as a prefab, the template of an item kind).
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A world instance points back to its prefab and shares the prefab's SharedData.
    private void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab == null || prefab == gameObject) return;
        m_itemData.m_dropPrefab = prefab;
        ItemDrop template = prefab.GetComponent<ItemDrop>();
        if (template != null) m_itemData.m_shared = template.m_itemData.m_shared;
    }

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Ammo, Trophy, Torch, Misc
        }

        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy of this stack; the shared data stays shared, as in the game.
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showDamage)
        {
            var sb = new StringBuilder(item.m_shared.m_description ?? "");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (stack > 1) sb.Append("\n$item_stack: ").Append(stack);
            float total = item.m_shared.m_damages.GetTotalDamage()
                + item.m_shared.m_damagesPerLevel.GetTotalDamage() * (qualityLevel - 1);
            if (showDamage && total > 0f) sb.Append("\n$inventory_damage: ").Append(total.ToString("0"));
            if (item.m_shared.m_weight > 0f) sb.Append("\n$item_weight: ").Append(item.m_shared.m_weight.ToString("0.0"));
            return sb.ToString();
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_subtitle = "";
            public ItemDrop m_appendToolTip;
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack;
            public StatusEffect m_consumeStatusEffect;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }
    }
}
