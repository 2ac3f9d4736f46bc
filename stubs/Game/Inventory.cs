// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;

// A bag of item stacks.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // Only appends; the game's grid inventory merges stacks and can refuse items.
        m_inventory.Add(item);
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}
