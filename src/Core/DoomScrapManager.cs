/*
 * Adds a cursed copy of the vanilla shotgun as scrap to moon scrap tables. EnsureRegistered
 * creates the copy once, from the first item whose prefab has a ShotgunItem, then applies the
 * configured value range and spawn weight to every level with scrap. RefreshForCurrentLevel
 * reapplies them to a single level, creating the item first if needed. UpdateLevelScrapList alone
 * adds, updates or removes entries, and RegisteredLevels remembers which levels got one, so a
 * level whose scrap list is later empty is still refreshed.
 */
using System.Collections.Generic;
using ShotGunDoom.Config;
using UnityEngine;

namespace ShotGunDoom.Core
{
    internal static class DoomScrapManager
    {
        private static readonly HashSet<SelectableLevel> RegisteredLevels = new HashSet<SelectableLevel>();

        public static Item DoomShotgunScrapItem { get; private set; }

        public static bool IsSpawningScrap { get; internal set; }

        public static void EnsureRegistered(StartOfRound startOfRound)
        {
            if (startOfRound == null || startOfRound.allItemsList == null || startOfRound.allItemsList.itemsList == null) return;

            if (DoomShotgunScrapItem == null)
            {
                Item vanilla = FindVanillaShotgunItem(startOfRound.allItemsList.itemsList);
                if (vanilla == null)
                {
                    Plugin.Log.LogWarning(ModConfig.L(
                        "DoomScrapManager: could not find vanilla Shotgun in allItemsList.",
                        "DoomScrapManager : impossible de trouver le Shotgun vanilla dans allItemsList."));
                    return;
                }
                // Instantiating a ScriptableObject gives a separate copy, so the fields set below
                // leave the vanilla item unchanged.
                DoomShotgunScrapItem = Object.Instantiate(vanilla);
                DoomShotgunScrapItem.name = "ShotGunDoom_CursedShotgunScrap";
                // Stops the copy from being freed by an unused-asset unload, since only code
                // references it.
                DoomShotgunScrapItem.hideFlags = HideFlags.DontUnloadUnusedAsset;
                DoomShotgunScrapItem.isScrap = true;
                // The copy spawns the same prefab as the vanilla shotgun.
                DoomShotgunScrapItem.spawnPrefab = vanilla.spawnPrefab;
                DoomShotgunScrapItem.spawnPositionTypes = new List<ItemGroup>();
            }

            // Runs on every call so config changes to the values take effect without rebuilding
            // the item.
            RefreshScrapItemValues();
            if (startOfRound.levels == null) return;
            int rarity = ModConfig.ScrapSpawnWeight.Value;
            int added = 0;
            foreach (SelectableLevel level in startOfRound.levels)
            {
                // Levels with no scrap are skipped; added also counts levels where a zero weight
                // removed the entry.
                if (level == null || level.spawnableScrap == null || level.spawnableScrap.Count == 0) continue;
                UpdateLevelScrapList(level, rarity);
                added++;
            }
            Plugin.Log.LogInfo(ModConfig.L(
                $"DoomScrapManager: Cursed Shotgun registered on {added} moons (rarity={rarity}, minValue={DoomShotgunScrapItem.minValue}, maxValue={DoomShotgunScrapItem.maxValue}).",
                $"DoomScrapManager : Shotgun maudit enregistre sur {added} lunes (poids/rarity={rarity}, minValue={DoomShotgunScrapItem.minValue}, maxValue={DoomShotgunScrapItem.maxValue})."));
        }

        public static void RefreshForCurrentLevel(SelectableLevel currentLevel)
        {
            if (DoomShotgunScrapItem == null && StartOfRound.Instance != null)
                EnsureRegistered(StartOfRound.Instance);
            if (DoomShotgunScrapItem == null || currentLevel == null || currentLevel.spawnableScrap == null) return;

            RefreshScrapItemValues();

            if (currentLevel.spawnableScrap.Count > 0 || RegisteredLevels.Contains(currentLevel))
                UpdateLevelScrapList(currentLevel, ModConfig.ScrapSpawnWeight.Value);
        }

        private static void RefreshScrapItemValues()
        {
            if (DoomShotgunScrapItem == null) return;

            int minValue = ModConfig.ScrapMinValue.Value;
            // The max is clamped up to the min: min 120 and max 80 become 120 and 120.
            int maxValue = Mathf.Max(minValue, ModConfig.ScrapMaxValue.Value);
            DoomShotgunScrapItem.minValue = minValue;
            DoomShotgunScrapItem.maxValue = maxValue;
        }

        private static void UpdateLevelScrapList(SelectableLevel level, int rarity)
        {
            var list = level.spawnableScrap;
            SpawnableItemWithRarity existing = null;
            // Backward iteration lets RemoveAt run safely. A weight of 0 or less removes every
            // copy; otherwise existing ends up as the lowest-index match.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] != null && list[i].spawnableItem == DoomShotgunScrapItem)
                {
                    if (rarity <= 0) list.RemoveAt(i);
                    else existing = list[i];
                }
            }

            if (rarity > 0)
            {
                if (existing != null) existing.rarity = rarity;
                else list.Add(new SpawnableItemWithRarity(DoomShotgunScrapItem, rarity));
                // Only levels with a positive weight are recorded, and none are ever removed from
                // the set.
                RegisteredLevels.Add(level);
            }
        }

        private static Item FindVanillaShotgunItem(List<Item> items)
        {
            foreach (Item item in items)
            {
                // The first item whose prefab carries a ShotgunItem is taken as the template.
                if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<ShotgunItem>() != null)
                    return item;
            }
            return null;
        }
    }
}
