// Stand-in for the game: the round, its level data, the HUD manager and the other scene parts the
// mod reaches. Patched methods are kept out of inlining so the patches always take effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public AllItemsList allItemsList;
    public SelectableLevel[] levels;
    public int collidersAndRoomMaskAndDefault;
    public bool shipIsLeaving;
    public bool inShipPhase;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The round is over and the ship is back in orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGame()
    {
        shipIsLeaving = false;
        inShipPhase = true;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public System.Random AnomalyRandom;
    public GameObject[] spawnDenialPoints;
    public EnemyVent[] allEnemyVents;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public float currentEnemyPower;
    public float currentOutsideEnemyPower;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Picks items of the level's scrap list by rarity weight, spawns each near this object and
    /// syncs their values.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var scrap = currentLevel.spawnableScrap.Where(s => s.rarity > 0).ToList();
        int totalWeight = scrap.Sum(s => s.rarity);
        int count = AnomalyRandom.Next(currentLevel.minScrap, currentLevel.maxScrap + 1);
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        for (int i = 0; i < count && totalWeight > 0; i++)
        {
            int roll = AnomalyRandom.Next(0, totalWeight);
            var pick = scrap.First(s => (roll -= s.rarity) < 0).spawnableItem;
            Vector3 position = GetRandomNavMeshPositionInRadius(transform.position, 1f);
            var go = Instantiate(pick.spawnPrefab, position, Quaternion.identity);
            var networkObject = go.GetComponent<NetworkObject>();
            networkObject.Spawn();
            refs.Add(networkObject);
            values.Add((int)(AnomalyRandom.Next(pick.minValue, pick.maxValue) * 0.4f));
        }
        SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
    }

    /// <summary>
    /// Here this is a plain call that runs only on the instance that makes it. As a Netcode client
    /// RPC in the game, a call on the server runs the method on every connected client.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out var networkObject))
                networkObject.GetComponent<GrabbableObject>()?.SetScrapValue(allScrapValue[i]);
        }
    }

    /// <summary>A random point on the ground within the radius (the whole plane is walkable).</summary>
    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f)
    {
        double angle = AnomalyRandom.NextDouble() * 2 * System.Math.PI;
        float distance = radius * (float)AnomalyRandom.NextDouble();
        return pos + new Vector3((float)System.Math.Cos(angle) * distance, 0f, (float)System.Math.Sin(angle) * distance);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public Animator HUDAnimator;
    public bool clockVisible = true;

    private void Awake()
    {
        Instance = this;
    }

    public void SetClockVisible(bool visible)
    {
        clockVisible = visible;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void RefreshClockUI()
    {
        // The clock is not drawn here.
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public SelectableLevel testAllEnemiesLevel;
}

public class InteractTrigger : NetworkBehaviour
{
    private PlayerControllerB playerScriptInSpecialAnimation;

    /// <summary>Starts climbing a ladder: the player's held item is put out of sight.</summary>
    public void Interact(Transform playerTransform)
    {
        playerScriptInSpecialAnimation = playerTransform.GetComponent<PlayerControllerB>();
        playerScriptInSpecialAnimation.currentlyHeldObjectServer?.EnableItemMeshes(false);
    }

    /// <summary>Leaves the ladder and shows the held item again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelLadderAnimation()
    {
        if (playerScriptInSpecialAnimation == null) return;
        playerScriptInSpecialAnimation.currentlyHeldObjectServer?.EnableItemMeshes(true);
    }
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int minScrap = 1;
    public int maxScrap = 1;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity(Item spawnableItem, int rarity)
    {
        this.spawnableItem = spawnableItem;
        this.rarity = rarity;
    }
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public GameObject spawnPrefab;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public int minValue;
    public int maxValue;
}

public class ItemGroup : ScriptableObject
{
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
