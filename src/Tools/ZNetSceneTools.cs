using System;
using System.Linq;
using Lib.GAB.Tools;
using UnityEngine;

namespace ValAgentBridge.Tools
{
    /// <summary>The game's list of world prefabs, to find the name a spawn or build tool wants.</summary>
    public class ZNetSceneTools
    {
        [Tool("znetscene/search_prefabs", Description =
            "Find world prefabs whose name contains a text (ignoring case), in name order, each with its kind: " +
            "creature, item, piece, ship or object. Use the names with world/spawn_creature, world/spawn_object, " +
            "player/place_piece or player/give_item.")]
        public object SearchPrefabs(
            [ToolParameter(Description = "Text in the prefab name (empty = all)")] string query = "",
            [ToolParameter(Description = "Max results (default 50)")] int limit = 50)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                if (ZNetScene.instance == null) return new { success = false, error = "Not in a world." };
                var hits = ZNetScene.instance.m_prefabs
                    .Where(p => p != null && p.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
                // 'matches' counts every hit before the limit cuts the list.
                var shown = hits.Take(Mathf.Clamp(limit, 1, 500)).Select(p => new { name = p.name, kind = Kind(p) }).ToList();
                return new { success = true, matches = hits.Count, shown = shown.Count, prefabs = shown };
            }, 15000);
        }

        /// <summary>The first part that says what the prefab is; a creature that is also an item counts as a creature.</summary>
        private static string Kind(GameObject prefab) =>
            prefab.GetComponent<Character>() != null ? "creature"
            : prefab.GetComponent<ItemDrop>() != null ? "item"
            : prefab.GetComponent<Piece>() != null ? "piece"
            : prefab.GetComponent<Ship>() != null ? "ship"
            : "object";
    }
}
