// Stand-in for the game Valheim, written for this project (not the game's code): items, their
// stats, inventories, the item database with its recipes, and building pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;
    internal Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
        public float m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        internal void Set(string kind, float value)
        {
            switch (kind)
            {
                case "damage": m_damage = value; break;
                case "blunt": m_blunt = value; break;
                case "slash": m_slash = value; break;
                case "pierce": m_pierce = value; break;
                case "chop": m_chop = value; break;
                case "pickaxe": m_pickaxe = value; break;
                case "fire": m_fire = value; break;
                case "frost": m_frost = value; break;
                case "lightning": m_lightning = value; break;
                case "poison": m_poison = value; break;
                case "spirit": m_spirit = value; break;
                default: throw new ArgumentException("Unknown damage type " + kind);
            }
        }
    }
}

// An item's prefab; an inventory holds copies of its m_itemData.
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        // The types items/find names to its callers, and those the world's items have.
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Ammo, Torch, Tool,
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_food, m_foodStamina, m_foodEitr, m_foodRegen, m_foodBurnTime;
            public float m_armor;
            public float m_blockPower;
            public bool m_useDurability;
            public float m_maxDurability;
            public bool m_teleportable = true;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        internal ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

// A grid of item stacks.
public class Inventory
{
    internal string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public int CountItems(string sharedName) => m_inventory.Where(i => i.m_shared.m_name == sharedName).Sum(i => i.m_stack);

    // All or nothing: fills the existing stacks of the item first, then free slots row by row.
    // Returns the first stack that received some of it, or null when it does not fit or the
    // name is no item.
    public ItemDrop.ItemData AddItem(string prefabName, int stack)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : Prefabs.Get(prefabName);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        return Add(drop.m_itemData, stack, 1);
    }

    internal ItemDrop.ItemData Add(ItemDrop.ItemData template, int stack, int quality)
    {
        var shared = template.m_shared;
        int max = shared.m_maxStackSize;
        var partial = m_inventory.Where(i => i.m_shared == shared && i.m_quality == quality && i.m_stack < max)
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        var free = FreeSlots().ToList();
        int room = partial.Sum(i => max - i.m_stack) + free.Count * max;
        if (room < stack) return null;

        ItemDrop.ItemData first = null;
        int left = stack;
        foreach (var item in partial)
        {
            if (left == 0) break;
            int n = Math.Min(left, max - item.m_stack);
            item.m_stack += n;
            left -= n;
            first ??= item;
        }
        foreach (var slot in free)
        {
            if (left == 0) break;
            var item = template.Clone();
            item.m_stack = Math.Min(left, max);
            item.m_quality = quality;
            item.m_equipped = false;
            item.m_gridPos = slot;
            m_inventory.Add(item);
            left -= item.m_stack;
            first ??= item;
        }
        return first;
    }

    // Takes from the stacks of that item (last slots first) and drops the emptied ones.
    public void RemoveItem(string sharedName, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == sharedName)
                     .OrderByDescending(i => i.m_gridPos.y).ThenByDescending(i => i.m_gridPos.x).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    private IEnumerable<Vector2i> FreeSlots()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                    yield return new Vector2i(x, y);
    }
}

public class Recipe
{
    internal ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

// The item database: every item prefab and the recipes.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    internal List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        m_items = new List<GameObject>(Prefabs.Items);
        m_recipes = new List<Recipe>(Prefabs.Recipes);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Names are matched exactly first, then ignoring case, so a prefab name in the wrong case
    /// still finds its item in this stub; Valheim looks items up by the name's stable hash, which
    /// matches only the exact name.
    /// </summary>
    public GameObject GetItemPrefab(string name) =>
        m_items.FirstOrDefault(i => i.name == name) ?? m_items.FirstOrDefault(i => string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase));

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null ? null : m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

// Something the player builds; its resources are what building it costs.
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
    }
}
