/*
 * Spawns waves of enemies near players carrying the cursed shotgun, and steers enemies owned by
 * this instance toward the nearest such carrier. TickPerFrame drives everything: it runs at most
 * once per frame and fills a shared buffer of active carriers. On the server it also counts down a
 * timer and, for each carrier, spawns one enemy from the inside or outside rotation, depending on
 * where that carrier stands and capped by config limits. Enemy types are resolved by name into a
 * cache built once. A comma-separated exclusion list filters them and is reparsed only when its
 * raw string changes. Spawned enemies are tracked in two lists so KillCurseEnemies can remove
 * them.
 */
using GameNetcodeStuff;
using HarmonyLib;
using ShotGunDoom.Config;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ShotGunDoom.Core
{
    internal static class DoomEnemySpawner
    {
        /// <summary>
        /// Reflected handle used by KillEnemy through a null-conditional invoke, so if the lookup
        /// finds nothing the power-level step is silently skipped.
        /// </summary>
        private static readonly MethodInfo SubtractFromPowerLevelMethod = AccessTools.Method(typeof(EnemyAI), "SubtractFromPowerLevel");
        /// <summary>
        /// Enemies spawned by this class outside, counted against MaxOutsideEnemies and killed by
        /// KillCurseEnemies.
        /// </summary>
        private static readonly List<EnemyAI> OutsideSpawnedEnemies = new List<EnemyAI>();
        private static readonly List<EnemyAI> InsideSpawnedEnemies = new List<EnemyAI>();
        /// <summary>
        /// Case-insensitive lookup filled by EnsureEnemyCache; the first registration of a name
        /// wins and later sources never overwrite it.
        /// </summary>
        private static readonly Dictionary<string, EnemyType> EnemyTypesByName = new Dictionary<string, EnemyType>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Refilled every tick instead of allocating a new list per frame.
        /// </summary>
        private static readonly List<PlayerControllerB> ActiveCarriersBuffer = new List<PlayerControllerB>();

        /// <summary>
        /// Repeats set how often each type comes up: Crawler fills 7 of 14 slots, Hoarding bug 4
        /// and Bunker Spider 3. Names that are unresolved or excluded are dropped when the rotation
        /// is built.
        /// </summary>
        private static readonly string[] InsideRotationNames = new[]
        {
            "Crawler", "Crawler", "Hoarding bug", "Bunker Spider",
            "Crawler", "Hoarding bug", "Bunker Spider",
            "Crawler", "Crawler", "Hoarding bug", "Bunker Spider",
            "Crawler", "Hoarding bug", "Crawler"
        };

        /// <summary>
        /// MouthDog fills 7 of 11 slots and Baboon hawk 4.
        /// </summary>
        private static readonly string[] OutsideRotationNames = new[]
        {
            "MouthDog",
            "Baboon hawk", "Baboon hawk", "Baboon hawk", "Baboon hawk",
            "MouthDog", "MouthDog", "MouthDog", "MouthDog", "MouthDog", "MouthDog"
        };

        /// <summary>
        /// Null until EnsureEnemyCache builds both rotations, and Reset does not clear them, so
        /// exclusion changes made after the build are caught only by the per-spawn IsEnemyExcluded
        /// check.
        /// </summary>
        private static List<EnemyType> _spawnInsideRotation;
        private static List<EnemyType> _spawnOutsideRotation;
        /// <summary>
        /// Index into the rotation, wrapped modulo its count after each spawn attempt.
        /// </summary>
        private static int _currentInsideSpawnPos;
        private static int _currentOutsideSpawnPos;
        /// <summary>
        /// Seconds left until the next wave; Reset sets it to 0, so the first server tick with a
        /// carrier spawns at once.
        /// </summary>
        private static float _spawnTimer;
        /// <summary>
        /// Last raw exclusion string parsed, compared on each call to skip reparsing.
        /// </summary>
        private static string _cachedExcludedRaw;
        private static HashSet<string> _excludedNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -1 so the first TickPerFrame call is never mistaken for a repeat in the same
        /// frame.
        /// </summary>
        private static int _lastTickFrame = -1;

        /// <summary>
        /// Clears tracking and timing state only; the name cache, the rotations and the exclusion
        /// set survive.
        /// </summary>
        public static void Reset()
        {
            OutsideSpawnedEnemies.Clear();
            InsideSpawnedEnemies.Clear();
            ActiveCarriersBuffer.Clear();
            _currentInsideSpawnPos = 0;
            _currentOutsideSpawnPos = 0;
            _spawnTimer = 0f;
            _lastTickFrame = -1;
        }

        /// <summary>
        /// Reconstruit le cache nameToEnemyType une fois par session.
        /// Sources : tous les SelectableLevel (StartOfRound.levels, quickmenu test level,
        /// tous les EnemyType chargés en mémoire).
        /// Si les rotations sont déjà construites, on sort immédiatement (coût nul sur les frames suivantes).
        /// </summary>
        private static void EnsureEnemyCache()
        {
            // Once both rotations exist the cache is never rebuilt, so levels loaded later are not
            // scanned.
            if (_spawnInsideRotation != null && _spawnOutsideRotation != null) return;
            EnemyTypesByName.Clear();

            void RegisterLevel(SelectableLevel level)
            {
                if (level == null) return;
                RegisterList(level.Enemies);
                RegisterList(level.OutsideEnemies);
                RegisterList(level.DaytimeEnemies);
            }
            void RegisterList(List<SpawnableEnemyWithRarity> list)
            {
                if (list == null) return;
                foreach (var entry in list)
                {
                    // The ContainsKey check keeps the first entry for a name, so level order
                    // decides which EnemyType object is used.
                    if (entry?.enemyType != null && !string.IsNullOrEmpty(entry.enemyType.enemyName) && !EnemyTypesByName.ContainsKey(entry.enemyType.enemyName))
                        EnemyTypesByName[entry.enemyType.enemyName] = entry.enemyType;
                }
            }

            // 1. Tous les niveaux configurés dans la partie
            if (StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
                foreach (var level in StartOfRound.Instance.levels) RegisterLevel(level);
            // 2. Niveau "test all enemies" du menu QuickMenuManager
            var quickMenu = Object.FindObjectOfType<QuickMenuManager>();
            if (quickMenu != null && quickMenu.testAllEnemiesLevel != null) RegisterLevel(quickMenu.testAllEnemiesLevel);

            // 3. Balayage direct des EnemyType chargés en mémoire (filet de sécurité : capture tout ce
            //    qui a un prefab disponible, y compris ennemis absents des listes standard des SelectableLevel)
            foreach (var et in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                // Unlike the level lists, this scan only accepts types that have a prefab.
                if (et != null && !string.IsNullOrEmpty(et.enemyName) && et.enemyPrefab != null && !EnemyTypesByName.ContainsKey(et.enemyName))
                    EnemyTypesByName[et.enemyName] = et;
            }

            // Built only after all three sources are registered, so any of them can satisfy a
            // rotation name.
            _spawnInsideRotation  = BuildRotation(InsideRotationNames);
            _spawnOutsideRotation = BuildRotation(OutsideRotationNames);
            Plugin.Log.LogInfo($"DoomEnemySpawner initialized: {EnemyTypesByName.Count} enemy types found, " +
                               $"inside rotation={_spawnInsideRotation.Count}, outside rotation={_spawnOutsideRotation.Count}");
        }

        /// <summary>Met à jour le HashSet d'ennemis exclus si la config a changé (comparaison string O(n)).</summary>
        private static void EnsureExcludedFilterUpdated()
        {
            string raw = ModConfig.ActiveExcludedEnemies;
            // An unchanged string returns early; with a null config value on the first call, the
            // set stays empty.
            if (raw == _cachedExcludedRaw) return;
            _cachedExcludedRaw = raw;
            // A new set replaces the old one rather than clearing it.
            _excludedNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(raw))
                foreach (string s in raw.Split(','))
                {
                    // For example " Crawler , ,MouthDog" yields Crawler and MouthDog, with the
                    // empty piece dropped.
                    string trimmed = s.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) _excludedNames.Add(trimmed);
                }
        }

        /// <summary>
        /// Matches trimmed config entries, ignoring case, against the enemy name, then the asset
        /// name, then the runtime class name of the given instance. An empty exclusion set returns
        /// false before any lookup.
        /// </summary>
        public static bool IsEnemyExcluded(EnemyType enemyType, EnemyAI enemy = null)
        {
            EnsureExcludedFilterUpdated();
            if (_excludedNames.Count == 0) return false;
            if (enemyType != null)
            {
                if (!string.IsNullOrEmpty(enemyType.enemyName) && _excludedNames.Contains(enemyType.enemyName.Trim())) return true;
                // Fallback : nom de l'asset Unity (utile pour les ennemis modded)
                if (!string.IsNullOrEmpty(enemyType.name) && _excludedNames.Contains(enemyType.name.Trim())) return true;
            }
            // Fallback : nom du type C# de la classe (ex. "SandSpiderAI", "FlowerSnakeEnemy", "CentipedeAI")
            // Permet d'exclure des ennemis dont enemyName ou EnemyType.name est un simple préfixe internal.
            if (enemy != null && _excludedNames.Contains(enemy.GetType().Name)) return true;
            return false;
        }

        /// <summary>
        /// Keeps the order of the names, so a skipped name shifts later entries up and shortens the
        /// cycle.
        /// </summary>
        private static List<EnemyType> BuildRotation(string[] names)
        {
            var result = new List<EnemyType>();
            foreach (string name in names)
                if (EnemyTypesByName.TryGetValue(name, out EnemyType et) && et.enemyPrefab != null && !IsEnemyExcluded(et))
                    result.Add(et);
            return result;
        }

        /// <summary>
        /// Point d'entrée par frame, exécuté au plus une fois par frame.
        /// Sur le serveur, spawn les vagues d'ennemis (NetworkObject.Spawn réplique sur tous les clients) ;
        /// ensuite, les ennemis possédés localement sont dirigés vers le porteur le plus proche.
        /// </summary>
        public static void TickPerFrame()
        {
            // More than one caller per frame is harmless: only the first call does any work.
            if (_lastTickFrame == Time.frameCount) return;
            _lastTickFrame = Time.frameCount;
            if (RoundManager.Instance == null) return;
            DoomShotgunState.FillActiveCursedCarriers(ActiveCarriersBuffer);
            // With no carriers, neither spawning nor aggro runs, and the spawn timer stays frozen.
            if (ActiveCarriersBuffer.Count == 0) return;
            // Only the server spawns; clients still fall through to aggro for the enemies they
            // own.
            if (ModConfig.EnableEnemyWaves.Value && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                EnsureEnemyCache();
                _spawnTimer -= Time.deltaTime;
                if (_spawnTimer <= 0f)
                {
                    // Pruning before the cap checks lets dead enemies free their slots in this
                    // wave.
                    PruneDead(InsideSpawnedEnemies);
                    PruneDead(OutsideSpawnedEnemies);
                    int maxInside  = ModConfig.MaxInsideEnemies.Value;
                    int maxOutside = ModConfig.MaxOutsideEnemies.Value;
                    // One spawn attempt per carrier, and the cap is rechecked each time. With
                    // three carriers inside, maxInside 5 and 4 alive, the first spawn reaches 5
                    // and the other two are skipped.
                    for (int j = 0; j < ActiveCarriersBuffer.Count; j++)
                    {
                        if (ActiveCarriersBuffer[j].isInsideFactory)
                        { if (InsideSpawnedEnemies.Count < maxInside && _spawnInsideRotation.Count > 0) TrySpawnInside(); }
                        else
                        { if (OutsideSpawnedEnemies.Count < maxOutside && _spawnOutsideRotation.Count > 0) TrySpawnOutside(); }
                    }
                    // The timer is reset to the full interval even if no enemy was spawned;
                    // leftover negative time is not carried over.
                    _spawnTimer = ModConfig.WaveSpawnInterval.Value;
                }
            }
            // Aggro s'exécute après le spawn pour qu'un ennemi fraîchement spawné soit immédiatement pris en compte.
            AggroEnemiesToNearestCarrier(ActiveCarriersBuffer);
        }

        private static void TrySpawnOutside()
        {
            var nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");   // alloue, exécuté seulement lors d'un spawn
            // Returns before the rotation advances, so no slot is consumed.
            if (nodes == null || nodes.Length == 0 || RoundManager.Instance.AnomalyRandom == null) return;
            int idx = RoundManager.Instance.AnomalyRandom.Next(0, nodes.Length);
            Vector3 pos = nodes[idx].transform.position;
            // Snaps to a navmesh point within 4 units of the chosen node.
            pos = RoundManager.Instance.GetRandomNavMeshPositionInRadius(pos, 4f);
            var denials = RoundManager.Instance.spawnDenialPoints;
            if (denials != null && denials.Length > 0)
            {
                // Steps through up to nodes.Length-1 following nodes while the position is within
                // 16 units of a denial point. The position from the final step is used without a
                // further check.
                for (int tries = 0; tries < nodes.Length - 1; tries++)
                {
                    bool blocked = false;
                    for (int d = 0; d < denials.Length && !blocked; d++)
                        if (denials[d] != null && Vector3.Distance(pos, denials[d].transform.position) < 16f) blocked = true;
                    if (!blocked) break;
                    idx = (idx + 1) % nodes.Length;
                    pos = RoundManager.Instance.GetRandomNavMeshPositionInRadius(nodes[idx].transform.position, 4f);
                }
            }
            // The rotation advances before the exclusion check, so an excluded type still uses up
            // its slot. With a count of 11, position 10 wraps to 0.
            EnemyType et = _spawnOutsideRotation[_currentOutsideSpawnPos];
            _currentOutsideSpawnPos = (_currentOutsideSpawnPos + 1) % _spawnOutsideRotation.Count;
            if (IsEnemyExcluded(et)) return;
            var go = Object.Instantiate(et.enemyPrefab, pos, Quaternion.identity);
            var no = go.GetComponentInChildren<NetworkObject>();
            if (no != null) no.Spawn(true);
            // The EnemyAI may sit on the root or on a child of the prefab.
            var ai = go.GetComponent<EnemyAI>() ?? go.GetComponentInChildren<EnemyAI>();
            // Adding it to the game's SpawnedEnemies list is what makes the aggro pass see it.
            if (ai != null) { RoundManager.Instance.SpawnedEnemies.Add(ai); OutsideSpawnedEnemies.Add(ai); }
        }

        private static void TrySpawnInside()
        {
            var vents = RoundManager.Instance.allEnemyVents;
            if (vents == null || vents.Length == 0 || RoundManager.Instance.AnomalyRandom == null) return;
            // Picks a vent uniformly from the round's anomaly random.
            EnemyVent vent = vents[RoundManager.Instance.AnomalyRandom.Next(0, vents.Length)];
            // A vent with no floor node aborts before the rotation advances.
            if (vent == null || vent.floorNode == null) return;
            EnemyType et = _spawnInsideRotation[_currentInsideSpawnPos];
            _currentInsideSpawnPos = (_currentInsideSpawnPos + 1) % _spawnInsideRotation.Count;
            if (IsEnemyExcluded(et)) return;
            var go = Object.Instantiate(et.enemyPrefab, vent.floorNode.position, Quaternion.identity);
            var no = go.GetComponentInChildren<NetworkObject>();
            if (no != null) no.Spawn(true);
            var ai = go.GetComponent<EnemyAI>() ?? go.GetComponentInChildren<EnemyAI>();
            if (ai != null) { InsideSpawnedEnemies.Add(ai); RoundManager.Instance.SpawnedEnemies.Add(ai); }
        }

        /// <summary>
        /// For each live enemy this instance owns and that is not excluded, sets as target the
        /// nearest carrier in the same area, measured by squared distance. This runs every frame,
        /// so it overrides whatever target the enemy chose itself.
        /// </summary>
        private static void AggroEnemiesToNearestCarrier(List<PlayerControllerB> carriers)
        {
            if (carriers == null || carriers.Count == 0 || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null) return;
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead || !enemy.IsOwner || IsEnemyExcluded(enemy.enemyType, enemy)) continue;
                PlayerControllerB target = null;
                float bestSqrDist = float.MaxValue;
                Vector3 epos = enemy.transform.position;
                for (int j = 0; j < carriers.Count; j++)
                {
                    var pc = carriers[j];
                    // The values are equal only when the areas differ: an outside enemy with a
                    // player inside, or an inside enemy with a player outside.
                    if (pc == null || enemy.isOutside == pc.isInsideFactory) continue;
                    float sqrDist = (epos - pc.transform.position).sqrMagnitude;   // squared distance, no Sqrt
                    if (sqrDist < bestSqrDist) { bestSqrDist = sqrDist; target = pc; }
                }
                if (target != null)
                {
                    // A running search is stopped so it does not pull the enemy away from the
                    // chase.
                    if (enemy.currentSearch != null && enemy.currentSearch.inProgress) enemy.StopSearch(enemy.currentSearch, true);
                    enemy.movingTowardsTargetPlayer = true;
                    enemy.targetPlayer = target;
                }
            }
        }

        /// <summary>
        /// The lists still hold each enemy while KillEnemy runs, so tracked enemies skip the
        /// power-level step. Sandworms are dropped from tracking even though they survive.
        /// </summary>
        public static void KillCurseEnemies()
        {
            for (int i = InsideSpawnedEnemies.Count - 1; i >= 0; i--) KillEnemy(InsideSpawnedEnemies[i]);
            InsideSpawnedEnemies.Clear();
            for (int i = OutsideSpawnedEnemies.Count - 1; i >= 0; i--) KillEnemy(OutsideSpawnedEnemies[i]);
            OutsideSpawnedEnemies.Clear();
        }

        /// <summary>
        /// Returns false only for a sandworm; null or already dead enemies count as success.
        /// </summary>
        public static bool KillEnemy(EnemyAI enemy)
        {
            if (enemy == null || enemy.isEnemyDead) return true;
            if (enemy is SandWormAI) return false;   // Sandworms are never killed
            enemy.CancelSpecialAnimationWithPlayer();
            // The power level is subtracted only for enemies that are in neither tracked list.
            if (!OutsideSpawnedEnemies.Contains(enemy) && !InsideSpawnedEnemies.Contains(enemy))
                SubtractFromPowerLevelMethod?.Invoke(enemy, null);
            // Types that can die get the client RPC; the rest go through KillEnemy(true).
            if (enemy.enemyType != null && enemy.enemyType.canDie) enemy.KillEnemyClientRpc(false);
            else enemy.KillEnemy(true);
            return true;
        }

        private static void PruneDead(List<EnemyAI> list)
        {
            // Iterating backward keeps RemoveAt from skipping the element after a removed one.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i] == null || list[i].isEnemyDead) list.RemoveAt(i);
        }
    }
}
