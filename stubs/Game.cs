// Stand-in for the game that loads the plug-in: the enemy base class and the players, bodies and
// round singletons that the plug-in calls, each doing only the plain work its callers need.
using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType
{
    public string enemyName = "";
    public bool canDie = true;
}

public class AISearchRoutine
{
    public bool inProgress;
    internal Vector3 center;
}

public enum CauseOfDeath
{
    Unknown,
    Crushing,
    Stabbing
}

/// <summary>
/// The game's enemy: the owner runs DoAIInterval every AIIntervalTime, and the agent walks straight
/// toward its destination on whatever ground lies under it.
/// </summary>
public class EnemyAI : NetworkBehaviour
{
    private const float SearchRadius = 8f;

    public EnemyType enemyType;
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;
    public System.Random enemyRandom;
    public AISearchRoutine currentSearch = new();
    public int enemyHP = 3;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public float AIIntervalTime = 0.2f;
    private float updateDestinationInterval;
    private readonly RaycastHit[] groundHits = new RaycastHit[8];

    public virtual void Start()
    {
        RoundManager.Instance.SpawnedEnemies.Add(this);
        enemyRandom = new System.Random(RoundManager.Instance.SpawnedEnemies.Count);
    }

    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }
        if (IsOwner && (updateDestinationInterval -= Time.deltaTime) <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
        // Walks straight at the destination and snaps to the ground under it, whereas the game's
        // EnemyAI leaves the movement to the NavMeshAgent's pathfinding.
        Vector3 offset = agent.destination - transform.position;
        offset.y = 0f;
        if (currentSearch.inProgress && offset.magnitude < 0.5f)
        {
            NextSearchPoint();
        }
        float step = agent.speed * Time.deltaTime;
        if (step <= 0f || offset.magnitude < 0.05f)
        {
            return;
        }
        Quaternion heading = Quaternion.Euler(0f, Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 0f);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, heading, agent.angularSpeed * Time.deltaTime);
        Vector3 position = transform.position + Vector3.ClampMagnitude(offset, step);
        int hits = Physics.RaycastNonAlloc(position + Vector3.up * 2f, Vector3.down, groundHits, 4f, ~(1 << LayerMask.NameToLayer("Players")), QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < hits; i++)
        {
            if (groundHits[i].distance < nearest && !groundHits[i].collider.transform.IsChildOf(transform))
            {
                nearest = groundHits[i].distance;
                position.y = groundHits[i].point.y;
            }
        }
        transform.position = position;
    }

    public virtual void DoAIInterval()
    {
    }

    /// <summary>
    /// Only sets the index; the game's version also syncs the switch to other clients through RPCs.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void SetDestinationToPosition(Vector3 position) => agent.destination = position;

    public void StartSearch(Vector3 startOfSearch)
    {
        currentSearch.inProgress = true;
        currentSearch.center = startOfSearch;
        NextSearchPoint();
    }

    public void StopSearch(AISearchRoutine search) => search.inProgress = false;

    private void NextSearchPoint()
    {
        float angle = (float)enemyRandom.NextDouble() * 360f;
        float distance = (float)enemyRandom.NextDouble() * SearchRadius;
        agent.destination = currentSearch.center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
    }

    public void HitEnemyOnLocalClient(int force = 1, PlayerControllerB playerWhoHit = null) => HitEnemy(force, playerWhoHit);

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        StopSearch(currentSearch);
    }

    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
    {
    }

    /// <summary>
    /// The local player, when the collider is theirs and they are alive; else null.
    /// </summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        // Checks only that the collider belongs to the living local player; the game's version
        // also refuses when the enemy itself is dead, among other checks.
        return player != null && player == GameNetworkManager.Instance.localPlayerController && !player.isPlayerDead ? player : null;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public EnemyAI inAnimationWithEnemy;
        public int bloodDrops;

        /// <summary>
        /// Only sets the death fields and spawns a bare body, whereas the game's KillPlayer also
        /// syncs the death over the network.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead)
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            if (spawnBody)
            {
                deadBody = new GameObject(name + "'s body").AddComponent<DeadBodyInfo>();
                deadBody.transform.position = transform.position;
                deadBody.deathAnimation = deathAnimation;
            }
        }

        /// <summary>
        /// Only counts drops, whereas the game places blood decals.
        /// </summary>
        public void DropBlood(Vector3 direction) => bloodDrops++;
    }
}

/// <summary>
/// A player's corpse: six body parts, and while attached, it follows what it is attached to.
/// </summary>
public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;
    public bool canBeGrabbedBackByPlayers;
    public bool detachedHead;
    public Transform detachedHeadObject;
    public bool bodyBloodied;
    public int deathAnimation;

    private void Awake()
    {
        bodyParts = new Rigidbody[6];
        for (int i = 0; i < bodyParts.Length; i++)
        {
            bodyParts[i] = new GameObject("part " + i).AddComponent<Rigidbody>();
            bodyParts[i].transform.SetParent(transform, false);
        }
    }

    private void LateUpdate()
    {
        if (attachedTo != null)
        {
            transform.position = attachedTo.position;
        }
    }

    public void MakeCorpseBloody() => bodyBloodied = true;
}

public class RoundManager
{
    public static RoundManager Instance { get; set; } = new();
    public List<EnemyAI> SpawnedEnemies { get; } = [];
    public GameObject mapPropsContainer;

    /// <summary>
    /// Casts rays in `resolution` directions around the position and gives the yaw of the one that
    /// runs farthest before it hits something.
    /// </summary>
    public float YRotationThatFacesTheFarthestFromPosition(Vector3 pos, float maxDistance = 25f, int resolution = 6)
    {
        RaycastHit[] hits = new RaycastHit[16];
        float farthestYaw = 0f;
        float farthest = -1f;
        for (int i = 0; i < resolution; i++)
        {
            float yaw = 360f / resolution * i;
            int count = Physics.RaycastNonAlloc(pos, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, hits, maxDistance, ~0, QueryTriggerInteraction.Ignore);
            float free = maxDistance;
            for (int hit = 0; hit < count; hit++)
            {
                free = Mathf.Min(free, hits[hit].distance);
            }
            if (free > farthest)
            {
                farthest = free;
                farthestYaw = yaw;
            }
        }
        return farthestYaw;
    }
}

public class StartOfRound
{
    public static StartOfRound Instance { get; set; } = new();
    public PlayerControllerB[] allPlayerScripts = [];
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance { get; set; } = new();
    public PlayerControllerB localPlayerController;
}
