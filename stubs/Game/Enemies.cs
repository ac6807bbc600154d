// Stand-in for the game's enemies: their types, vents, and the AI members the mod reaches.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public interface IVisibleThreat
{
    Vector3 GetThreatVelocity();
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true;
    public float PowerLevel = 1f;
}

public class EnemyVent : MonoBehaviour
{
    public Transform floorNode;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public AISearchRoutine currentSearch;
    public NavMeshAgent agent;
    public int currentBehaviourStateIndex;
    public PlayerControllerB inSpecialAnimationWithPlayer;

    /// <summary>The facility lies far below the surface, so depth tells inside from outside.</summary>
    public virtual void Start()
    {
        isOutside = transform.position.y > -80f;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        search.inProgress = false;
        if (clear && currentSearch == search) currentSearch = null;
    }

    /// <summary>Marks the enemy dead; with destroy it is also despawned.</summary>
    public void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) NetworkObject.Despawn();
    }

    public void KillEnemyClientRpc(bool destroy)
    {
        KillEnemy(destroy);
    }

    public void CancelSpecialAnimationWithPlayer()
    {
        inSpecialAnimationWithPlayer = null;
    }

    private void SubtractFromPowerLevel()
    {
        if (isOutside) RoundManager.Instance.currentOutsideEnemyPower -= enemyType.PowerLevel;
        else RoundManager.Instance.currentEnemyPower -= enemyType.PowerLevel;
    }

    /// <summary>The living player behind the collider, when this enemy can touch it.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation) return null;
        var player = other.GetComponentInParent<PlayerControllerB>();
        if (player == null || player.isPlayerDead) return null;
        if (!overrideIsInsideFactoryCheck && player.isInsideFactory == isOutside) return null;
        return player;
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }
}

public class MouthDogAI : EnemyAI, IVisibleThreat
{
    private bool inKillAnimation;

    /// <summary>In state 3, the leap, a touch kills the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other, inKillAnimation);
        if (player == null || currentBehaviourStateIndex != 3) return;
        inKillAnimation = true;
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        inKillAnimation = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    Vector3 IVisibleThreat.GetThreatVelocity() => agent.velocity;
}

public class ForestGiantAI : EnemyAI, IVisibleThreat
{
    /// <summary>The giant grabs and eats the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerServerRpc(int playerId)
    {
        // In the game, the giant's grab starts an eating animation and the kill comes when it
        // ends; this stub kills the player at once.
        StartOfRound.Instance.allPlayerScripts[playerId].KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    Vector3 IVisibleThreat.GetThreatVelocity() => agent.velocity;
}

public class SandWormAI : EnemyAI
{
}
