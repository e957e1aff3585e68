/*
 * Provides two agent tools over the game's item database: one searches and ranks items, the other
 * returns full details for a single item. Both do their work inside MainThreadDispatcher.RunTool
 * with the same 15000 argument, and both check ObjectDB.instance first, because AllItems reads it
 * without a check. AllItems streams the registered prefabs that carry item data, each paired with
 * its localized display name. Find and Info filter that stream, and Summary builds the short stat
 * object that both return. SortKey and IsArmor decide which stat ranks items and when armor or
 * block is counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// Answers "what's the best X to eat / what does this do / where's this made" in one call instead of
    /// the agent scanning ObjectDB itself and spending its whole budget finding out.
    /// </summary>
    public class ItemTools
    {
        [Lib.GAB.Tools.Tool("items/find", Description =
            "Search all items (vanilla and modded) by name and/or type, optionally sorted by a stat, with short stats per item. " +
            "E.g. type 'Consumable' sortBy 'health' = best health foods.")]
        public object Find(
            [Lib.GAB.Tools.ToolParameter(Description = "Text in the prefab or display name (optional)")] string query = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Item type, e.g. Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Material, Ammo (optional)")] string type = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Sort by: health, stamina, eitr, food (health+stamina+eitr), damage, armor, block, weight (optional; highest first)")] string sortBy = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Max results (default 20)")] int limit = 20)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                // This check must come before AllItems, which dereferences ObjectDB.instance
                // directly.
                if (ObjectDB.instance == null) return new { success = false, error = "The item database isn't loaded yet." };
                ItemDrop.ItemData.ItemType? wanted = null;
                // An empty type means no type filter. Parsing ignores case, so 'consumable'
                // matches Consumable. An unknown name fails with the full list of enum names.
                if (type.Length > 0)
                {
                    if (!Enum.TryParse<ItemDrop.ItemData.ItemType>(type, true, out var t))
                        return new { success = false, error = $"Unknown type '{type}'. Use one of: {string.Join(", ", Enum.GetNames(typeof(ItemDrop.ItemData.ItemType)))}" };
                    wanted = t;
                }

                // Both filters are case-insensitive substring tests against either the prefab name
                // or the display name. The list is materialized so that items.Count gives the full
                // match total before the limit cuts it.
                var items = AllItems()
                    .Where(x => !wanted.HasValue || x.drop.m_itemData.m_shared.m_itemType == wanted.Value)
                    .Where(x => query.Length == 0
                        || x.prefab.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                        || x.display.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                // SortKey returns null for both an empty and an unknown name, so the length check
                // tells them apart. An empty sortBy falls back to ascending prefab-name order,
                // while an unknown name is reported as an error.
                var key = SortKey(sortBy);
                if (sortBy.Length > 0 && key == null)
                    return new { success = false, error = $"Unknown sortBy '{sortBy}'. Use health, stamina, eitr, food, damage, armor, block or weight." };

                // With a key, items are ordered highest first. For example, under 'armor' every
                // non-armor item scores 0, so those items land at the end.
                var sorted = (key == null ? items.OrderBy(x => x.prefab) : items.OrderByDescending(x => key(x.drop.m_itemData))).ToList();
                // The limit is held to 1..200, so a limit of 0 shows one item and a limit of 500
                // shows 200.
                var shown = sorted.Take(Mathf.Clamp(limit, 1, 200))
                    .Select(x => Summary(x.prefab, x.display, x.drop.m_itemData))
                    .ToList();

                // When matches is larger than shown, the limit truncated the list.
                return new { success = true, matches = items.Count, shown = shown.Count, items = shown };
            }, 15000);
        }

        [Lib.GAB.Tools.Tool("items/info", Description =
            "Everything useful about one item: stats, food values, damage by type, armor, stack size, weight, teleportable, " +
            "and how to craft it.")]
        public object Info(
            [Lib.GAB.Tools.ToolParameter(Description = "Item prefab name, e.g. 'MooseKebab' (or its display name)")] string name)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name is required" };
                if (ObjectDB.instance == null) return new { success = false, error = "The item database isn't loaded yet." };

                // An exact prefab-name match is searched across the whole list before display
                // names are tried, both ignoring case. A prefab match therefore wins even if
                // another item has that display name.
                var all = AllItems().ToList();
                var hit = all.FirstOrDefault(x => string.Equals(x.prefab, name, StringComparison.OrdinalIgnoreCase))
                       ?? all.FirstOrDefault(x => string.Equals(x.display, name, StringComparison.OrdinalIgnoreCase));
                if (hit == null)
                {
                    // Suggestions are up to 8 prefab names that contain the input. Display names
                    // are not searched here.
                    var near = all.Where(x => x.prefab.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        .Take(8).Select(x => x.prefab).ToList();
                    return new { success = false, error = near.Count == 0 ? $"No item '{name}'." : $"No item '{name}'. Did you mean: {string.Join(", ", near)}" };
                }

                var data = hit.drop.m_itemData;
                var s = data.m_shared;
                var dmg = s.m_damages;
                // When no recipe is found, craft stays null in the result rather than being
                // omitted.
                var recipe = ObjectDB.instance.GetRecipe(data);
                object craft = recipe == null ? null : new
                {
                    station = recipe.m_craftingStation != null ? Localize(recipe.m_craftingStation.m_name) : "by hand",
                    stationLevel = recipe.m_minStationLevel,
                    makes = recipe.m_amount,
                    ingredients = recipe.m_resources.Where(r => r.m_resItem != null)
                        .Select(r => new { item = r.m_resItem.name, amount = r.m_amount, perUpgradeLevel = r.m_amountPerLevel }).ToList()
                };

                return new
                {
                    success = true,
                    summary = Summary(hit.prefab, hit.display, data),
                    description = Localize(s.m_description),
                    damageByType = new
                    {
                        dmg.m_damage, dmg.m_blunt, dmg.m_slash, dmg.m_pierce,
                        dmg.m_chop, dmg.m_pickaxe, dmg.m_fire, dmg.m_frost,
                        dmg.m_lightning, dmg.m_poison, dmg.m_spirit
                    },
                    maxQuality = s.m_maxQuality,
                    durability = s.m_useDurability ? s.m_maxDurability : (float?)null,
                    teleportable = s.m_teleportable,
                    craft
                };
            }, 15000);
        }

        /// <summary>
        /// Pairs a prefab's object name, its localized display name and its ItemDrop component.
        /// </summary>
        private sealed class Entry { public string prefab = ""; public string display = ""; public ItemDrop drop; }

        /// <summary>Every registered item that has item data.</summary>
        private static IEnumerable<Entry> AllItems()
        {
            // Entries are yielded lazily, so Find and Info each walk m_items afresh on every call.
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                var drop = go.GetComponent<ItemDrop>();
                // Objects without an ItemDrop, or whose item data or shared data is null, are
                // skipped so that later code can read m_shared freely.
                if (drop == null || drop.m_itemData?.m_shared == null) continue;
                yield return new Entry { prefab = go.name, display = Localize(drop.m_itemData.m_shared.m_name), drop = drop };
            }
        }

        private static object Summary(string prefab, string display, ItemDrop.ItemData data)
        {
            var s = data.m_shared;
            // An item counts as food when any of health, stamina or eitr is positive. Burn time is
            // stored in seconds and shown in minutes to one decimal, so 1800 becomes 30.
            bool food = s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0;
            float damage = s.m_damages.GetTotalDamage();
            return new
            {
                name = prefab,
                displayName = display,
                type = s.m_itemType.ToString(),
                food = food ? new { health = s.m_food, stamina = s.m_foodStamina, eitr = s.m_foodEitr,
                                    regen = s.m_foodRegen, minutes = Math.Round(s.m_foodBurnTime / 60f, 1) } : null,
                damage = damage > 0 ? (float?)damage : null,
                armor = s.m_armor > 0 && IsArmor(s.m_itemType) ? (float?)s.m_armor : null,
                block = s.m_blockPower > 0 && s.m_itemType == ItemDrop.ItemData.ItemType.Shield ? (float?)s.m_blockPower : null,
                maxStack = s.m_maxStackSize,
                weight = s.m_weight
            };
        }

        private static bool IsArmor(ItemDrop.ItemData.ItemType t) =>
            t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest ||
            t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;

        /// <summary>The stat to rank by, or null for an unknown name. An empty sortBy gives name order upstream.</summary>
        private static Func<ItemDrop.ItemData, float> SortKey(string sortBy)
        {
            // A null sortBy is treated as empty, and names are lowercased so their case does not
            // matter.
            switch ((sortBy ?? "").ToLowerInvariant())
            {
                case "health": return d => d.m_shared.m_food;
                case "stamina": return d => d.m_shared.m_foodStamina;
                case "eitr": return d => d.m_shared.m_foodEitr;
                // Sums all three food stats. For example, 30 health, 20 stamina and 0 eitr rank at
                // 50.
                case "food": return d => d.m_shared.m_food + d.m_shared.m_foodStamina + d.m_shared.m_foodEitr;
                case "damage": return d => d.m_shared.m_damages.GetTotalDamage();
                // Armor and block score 0 for the wrong item types, which mirrors how Summary
                // hides them.
                case "armor": return d => IsArmor(d.m_shared.m_itemType) ? d.m_shared.m_armor : 0f;
                case "block": return d => d.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? d.m_shared.m_blockPower : 0f;
                case "weight": return d => d.m_shared.m_weight;
                default: return null;
            }
        }

        /// <summary>
        /// Returns an empty string for a null token, returns an empty token unchanged, and returns
        /// the raw token when no Localization instance exists yet.
        /// </summary>
        private static string Localize(string token) => Localization.instance == null || string.IsNullOrEmpty(token) ? token ?? "" : Localization.instance.Localize(token);
    }
}
