// Stand-in for STRAFTAT's player classes (Assembly-CSharp): ClientInstance, PlayerManager, the body (PlayerHealth, PlayerValues, PlayerSetup, FirstPersonController) and its ragdoll.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using UnityEngine;

// One per lobby player, kept across maps (DontDestroyOnLoad), on the same object as its PlayerManager.
public class ClientInstance : NetworkBehaviour
{
    public static ClientInstance Instance;
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public int PlayerId = -1;
    public string PlayerName;
    public string PlayerNameTag;
    public ulong PlayerSteamID;

    public override void OnStartClient()
    {
        playerInstances[PlayerId] = this;
        if (IsOwner)
        {
            Instance = this;
        }
    }

    private void OnDestroy()
    {
        if (playerInstances.TryGetValue(PlayerId, out ClientInstance known) && ReferenceEquals(known, this))
        {
            playerInstances.Remove(PlayerId);
        }
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }
}

// Spawns this player's bodies (server) from characterPrefab and holds the round-start wait.
public class PlayerManager : NetworkBehaviour
{
    public GameObject characterPrefab;
    public GameObject SpawnedObject;
    public FirstPersonController player;
    public Coroutine waitForRoundStartCoroutine;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform ReturnSpawnPoint()
    {
        List<Transform> free = new List<Transform>(), all = new List<Transform>();
        foreach (SpawnPoint point in Object.FindObjectsOfType<SpawnPoint>())
        {
            all.Add(point.transform);
            bool taken = false;
            foreach (PlayerHealth body in Object.FindObjectsOfType<PlayerHealth>())
            {
                taken |= Vector3.Distance(body.transform.position, point.transform.position) < 1.5f;
            }
            if (!taken)
            {
                free.Add(point.transform);
            }
        }
        List<Transform> pool = free.Count > 0 ? free : all;
        return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayer(int suit, int cig)
    {
        Transform point = ReturnSpawnPoint();
        SpawnPlayer(suit, cig, point != null ? point.position : Vector3.zero, point != null ? point.rotation : Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayer(int suit, int cig, Vector3 position, Quaternion rotation)
    {
        NetworkObject old = SpawnedObject != null ? SpawnedObject.GetComponent<NetworkObject>() : null;
        if (old != null && old.IsSpawned)
        {
            InstanceFinder.ServerManager.Despawn(old);
        }
        GameObject body = Object.Instantiate(characterPrefab, position, rotation);
        body.name = "Player " + GetComponent<ClientInstance>().PlayerName;
        InstanceFinder.ServerManager.Spawn(body, Owner);
        SpawnedObject = body;
        player = body.GetComponent<FirstPersonController>();
        PlayerSetup setup = body.GetComponent<PlayerSetup>();
        setup.sync___set_value_mat(suit, true);
        setup.sync___set_value_cig(cig, true);
        body.GetComponent<PlayerHealth>().spawnGeneration = GameManager.Instance != null ? GameManager.Instance.currentTakeGeneration : 0u;
        body.GetComponent<PlayerValues>().sync___set_value_playerClient(GetComponent<ClientInstance>(), true);
        setup.OnStartClient();
        body.GetComponent<PlayerPickup>().OnStartClient();
        if (waitForRoundStartCoroutine != null)
        {
            StopCoroutine(waitForRoundStartCoroutine);
        }
        waitForRoundStartCoroutine = StartCoroutine(WaitForRoundStart());
    }

    // Vanilla: every new body waits out the round-start countdown, checked each frame, before it may move.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitForRoundStart()
    {
        SetPlayerMove(false);
        if (player != null)
        {
            player.startOfRound = true;
        }
        if (PauseManager.Instance != null && IsOwner)
        {
            PauseManager.Instance.startRound = true;
        }
        float start = Time.time + GameManager.RoundStartSeconds;
        while (Time.time < start)
        {
            yield return null;
        }
        SetPlayerMove(true);
        if (player != null)
        {
            player.startOfRound = false;
            player.roundHasStarted = true;
        }
        if (PauseManager.Instance != null && IsOwner)
        {
            PauseManager.Instance.startRound = false;
        }
        waitForRoundStartCoroutine = null;
    }

    public void SetPlayerMove(bool canMove)
    {
        if (player != null)
        {
            player.sync___set_value_canMove(canMove, true);
        }
    }

    // The owner reports its map as loaded (ServerRpc): the call reaches the server's RPC logic a frame later.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementReadyPlayers()
    {
        StartCoroutine(SendIncrementReadyPlayers(Owner));
    }

    private IEnumerator SendIncrementReadyPlayers(FishNet.Connection.NetworkConnection conn)
    {
        yield return null;
        RpcLogic___IncrementReadyPlayers_328543758(conn);
    }

    public void RpcLogic___IncrementReadyPlayers_328543758(FishNet.Connection.NetworkConnection conn)
    {
        if (GameManager.Instance != null)
        {
            GameManager.Instance.readyPlayers++;
        }
    }

    // The game's own respawn request (server side): a new body at ReturnSpawnPoint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___CmdRespawn_2166136261()
    {
        CosmeticsManager cosmetics = CosmeticsManager.Instance;
        SpawnPlayer(cosmetics != null ? cosmetics.currentsuitIndex : 0, cosmetics != null ? cosmetics.currentcigIndex : 0);
    }
}

// Health runs 0..4 (1 = 25 HP). A lethal write kills the body.
public class PlayerHealth : NetworkBehaviour
{
    public float health = 4f;
    public bool isKilled;
    public Transform killer;
    public PlayerValues playerValues;
    public uint spawnGeneration;

    public float sync___get_value_health() { return health; }
    public bool sync___get_value_isKilled() { return isKilled; }
    public Transform sync___get_value_killer() { return killer; }
    public uint sync___get_value_spawnGeneration() { return spawnGeneration; }

    public PlayerValues sync___get_value_playerValues()
    {
        return playerValues != null ? playerValues : GetComponent<PlayerValues>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sync___set_value_killer(Transform value, bool asServer)
    {
        killer = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sync___set_value_health(float value, bool asServer)
    {
        bool wasAlive = !isKilled && health > 0f;
        health = value;
        if (wasAlive && value <= 0f)
        {
            Die();
        }
    }

    // A hit the game's way: the killer is written first, then the health.
    public void Damage(float amount, Transform attacker)
    {
        if (isKilled || health <= 0f)
        {
            return;
        }
        sync___set_value_killer(attacker, true);
        RpcLogic___RemoveHealth_431000436(amount);
    }

    public void RpcLogic___RemoveHealth_431000436(float damage)
    {
        sync___set_value_health(Mathf.Max(0f, health - damage), true);
    }

    private void Die()
    {
        isKilled = true;
        PlayerPickup pickup = GetComponent<PlayerPickup>();
        if (pickup != null)
        {
            pickup.RightHandDrop();
            pickup.LeftHandDrop();
        }
        RpcLogic___ExplodeForAll_576886416(Vector3.up);
        gameObject.SetActive(false);
        if (IsServer && GameManager.Instance != null)
        {
            GameManager.Instance.RpcLogic___PlayerDied_3140630784(PlayerId(), spawnGeneration);
        }
    }

    public int PlayerId()
    {
        PlayerValues values = sync___get_value_playerValues();
        ClientInstance client = values != null ? values.sync___get_value_playerClient() : null;
        return client != null ? client.PlayerId : -1;
    }

    // The body bursts into a dressed ragdoll and its hat flies off loose.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___ExplodeForAll_576886416(Vector3 force)
    {
        GameObject ragdoll = new GameObject("Ragdoll " + name);
        ragdoll.transform.position = transform.position;
        RagdollDress dress = ragdoll.AddComponent<RagdollDress>();
        PlayerSetup setup = GetComponent<PlayerSetup>();
        dress.suit = setup != null ? setup.sync___get_value_mat() : 0;
        GameObject hat = new GameObject("Hat");
        hat.transform.position = transform.position + Vector3.up * 1.9f + force * 0.5f;
        hat.AddComponent<HatPosition>();
    }

    // The owner asks the server to remove its dead body.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___DespawnObject_2166136261()
    {
        NetworkObject nob = GetComponent<NetworkObject>();
        if (nob != null && nob.IsSpawned && InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.Despawn(nob);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        StopAllCoroutines();
    }
}

public class PlayerValues : NetworkBehaviour
{
    public ClientInstance playerClient;

    public ClientInstance sync___get_value_playerClient() { return playerClient; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sync___set_value_playerClient(ClientInstance value, bool asServer)
    {
        playerClient = value;
    }
}

public class PlayerSetup : NetworkBehaviour
{
    public GameObject[] gameObjectsToDisableForMe;
    public int mat;
    public int cig;
    public bool taserEffect;

    public int sync___get_value_mat() { return mat; }
    public int sync___get_value_cig() { return cig; }
    /// <summary>
    /// Both setters only assign the field and ignore asServer, so nothing is sent to other
    /// machines. In FishNet, a generated SyncVar setter instead passes the value through the
    /// SyncVar, which replicates it to clients.
    /// </summary>
    public void sync___set_value_mat(int value, bool asServer) { mat = value; }
    public void sync___set_value_cig(int value, bool asServer) { cig = value; }

    public void EnableTaserEffectServer()
    {
        taserEffect = true;
    }

    // The owner's body: its camera goes live, its own meshes are hidden and it becomes Settings.localPlayer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        if (!IsOwner)
        {
            return;
        }
        FirstPersonController controller = GetComponent<FirstPersonController>();
        if (controller.playerCamera != null)
        {
            controller.playerCamera.enabled = true;
            controller.playerCamera.gameObject.tag = "MainCamera";
        }
        foreach (GameObject part in gameObjectsToDisableForMe)
        {
            if (part != null)
            {
                part.SetActive(false);
            }
        }
        if (Settings.Instance != null)
        {
            Settings.Instance.localPlayer = controller;
        }
    }

    // Vanilla: a body going away takes the local player's view state with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        if (Settings.Instance != null)
        {
            Settings.Instance.localPlayer = null;
        }
    }
}

public class FirstPersonController : NetworkBehaviour
{
    public Camera playerCamera;
    public PlayerSetup setupScript;
    public float speed = 6f;
    public float movementFactor = 1f;
    public bool startOfRound;
    public bool roundHasStarted;
    public bool canMove = true;
    public Vector3 moveInput;

    public bool sync___get_value_canMove() { return canMove; }
    public void sync___set_value_canMove(bool value, bool asServer) { canMove = value; }

    private void Update()
    {
        if (IsOwner && canMove && moveInput.sqrMagnitude > 0f)
        {
            HandleMovementInput();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleMovementInput()
    {
        Vector3 step = transform.rotation * moveInput.normalized;
        transform.position += step * (speed * movementFactor * Time.deltaTime);
    }

    // Pushes move the body.
    public void Bump(Vector3 direction, float force)
    {
        direction.y = 0f;
        transform.position += direction.normalized * force;
    }

    // Standing in a damage zone hurts (server).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider col)
    {
        if (!IsServer || col == null || !col.CompareTag("DamageZone"))
        {
            return;
        }
        DamageZone zone = col.GetComponentInParent<DamageZone>();
        PlayerHealth health = GetComponent<PlayerHealth>();
        if (zone != null && health != null && !health.isKilled)
        {
            health.RpcLogic___RemoveHealth_431000436(zone.damagePerSecond * Time.deltaTime);
        }
    }
}

public class Suppression : MonoBehaviour
{
    public float amount;

    public void Suppress(float value)
    {
        amount = value;
    }
}

public class RagdollDress : MonoBehaviour
{
    public int suit;
}

public class HatPosition : MonoBehaviour
{
}

public class SpawnPoint : MonoBehaviour
{
    public float Radius = 2f;
}

public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public FirstPersonController localPlayer;

    private void Awake()
    {
        Instance = this;
    }
}

public class CosmeticsManager : MonoBehaviour
{
    public static CosmeticsManager Instance;
    public int currentsuitIndex;
    public int currentcigIndex;

    private void Awake()
    {
        Instance = this;
    }
}
