// Stand-in game's host-side entry (STRAFTAT's lobby, map loading and the players' actions): what the example program and the tests call to play the game's events.
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using MyceliumNetworking;
using Steamworks;
using UnityEngine;

public static class Lobby
{
    private static bool _asHost;
    private static int _nextId;
    private static CSteamID _host;
    private static CSteamID _self;
    private static GameObject _character;
    private static readonly List<CSteamID> _waiting = new List<CSteamID>();

    // A fresh world (call before loading the plug-in): this peer is the lobby host (or a client), with the game's persistent managers.
    public static void Open(bool asHost = true)
    {
        Host.Reset();
        MyceliumNetwork.Reset();
        ClientInstance.playerInstances.Clear();
        ClientInstance.Instance = null;
        SpawnerManager.NameToWeaponDict.Clear();
        _asHost = asHost;
        _nextId = 0;
        _host = CSteamID.Nil;
        _self = CSteamID.Nil;
        _waiting.Clear();
        NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.IsServer = asHost;
        network.IsClient = true;
        GameObject systems = new GameObject("GameSystems");
        Object.DontDestroyOnLoad(systems);
        systems.AddComponent<Settings>();
        systems.AddComponent<CosmeticsManager>();
        systems.AddComponent<PauseManager>();
        systems.AddComponent<SpawnerManager>();
        systems.AddComponent<RoundManager>();
        systems.AddComponent<ScoreManager>();
        systems.AddComponent<SceneMotor>();
        SoundManager sound = systems.AddComponent<SoundManager>();
        sound._effectsSource = systems.AddComponent<AudioSource>();
        sound._effectsSource.volume = 0.8f;
        MatchLogs logs = systems.AddComponent<MatchLogs>();
        logs.chatLinePrefab = new GameObject("ChatLine");
        Part(logs.chatLinePrefab, "Text", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        Host.MarkAsset(logs.chatLinePrefab);
        SpawnerManager.PopulateAllWeapons();
        _character = BuildCharacter();
    }

    // A player joins the lobby with its Steam id. The own player is this peer's; on a client, the first other player to join is the lobby host.
    public static ClientInstance Join(string name, ulong steamId, bool own)
    {
        GameObject go = new GameObject("ClientInstance " + name);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<NetworkObject>();
        ClientInstance client = go.AddComponent<ClientInstance>();
        client.PlayerId = _nextId++;
        client.PlayerName = name;
        client.PlayerNameTag = name;
        client.PlayerSteamID = steamId;
        go.AddComponent<PlayerManager>().characterPrefab = _character;
        NetworkConnection connection = new NetworkConnection(client.PlayerId);
        if (own)
        {
            InstanceFinder.ClientManager.Connection = connection;
        }
        InstanceFinder.ServerManager.Spawn(go, connection);
        // FishNet calls OnStartClient itself when a spawned object starts on a client; this stub's
        // Spawn does not, so the call is made here.
        client.OnStartClient();

        CSteamID id = new CSteamID(steamId);
        if (own)
        {
            _self = id;
        }
        if (_host == CSteamID.Nil && own == _asHost)
        {
            _host = id;
        }
        if (MyceliumNetwork.InLobby)
        {
            MyceliumNetwork.AddPlayer(id);
        }
        else if (_self != CSteamID.Nil && _host != CSteamID.Nil)
        {
            MyceliumNetwork.JoinLobby(_self, _host);
            foreach (CSteamID other in _waiting)
            {
                if (other != _host && other != _self)
                {
                    MyceliumNetwork.AddPlayer(other);
                }
            }
            _waiting.Clear();
        }
        else
        {
            _waiting.Add(id);
        }
        return client;
    }

    // A player leaves: its body and its client object go.
    public static void Leave(string name)
    {
        ClientInstance client = Player(name);
        if (client == null)
        {
            return;
        }
        Despawn(Body(name));
        ClientInstance.playerInstances.Remove(client.PlayerId);
        Despawn(client.gameObject);
    }

    public static ClientInstance Player(string name)
    {
        foreach (ClientInstance client in ClientInstance.playerInstances.Values)
        {
            if (client != null && string.Equals(client.PlayerName, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return client;
            }
        }
        return null;
    }

    // The player's current body (alive or dead), or null.
    public static GameObject Body(string name)
    {
        ClientInstance client = Player(name);
        PlayerManager manager = client != null ? client.GetComponent<PlayerManager>() : null;
        return manager != null && manager.player != null ? manager.player.gameObject : null;
    }

    // Loads a map scene (through FishNet) and builds it: floor, walls, 8 spawn points, a damage zone, GameManager and KillCam.
    public static void LoadMap(string name)
    {
        if (InstanceFinder.SceneManager != null)
        {
            InstanceFinder.SceneManager.LoadGlobalScene(name);
        }
        else
        {
            Host.LoadScene(name);
        }
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("KillCam").AddComponent<KillCam>();
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        Box("Outer Wall N", new Vector3(0f, 2f, 20f), new Vector3(40f, 4f, 0.5f));
        Box("Outer Wall S", new Vector3(0f, 2f, -20f), new Vector3(40f, 4f, 0.5f));
        Box("Outer Wall E", new Vector3(20f, 2f, 0f), new Vector3(0.5f, 4f, 40f));
        Box("Outer Wall W", new Vector3(-20f, 2f, 0f), new Vector3(0.5f, 4f, 40f));
        // A plus of walls splits the arena into four rooms that meet in a 4 m gap at the centre.
        Box("Wall East", new Vector3(10f, 2f, 0f), new Vector3(16f, 4f, 0.5f));
        Box("Wall West", new Vector3(-10f, 2f, 0f), new Vector3(16f, 4f, 0.5f));
        Box("Wall North", new Vector3(0f, 2f, 10f), new Vector3(0.5f, 4f, 16f));
        Box("Wall South", new Vector3(0f, 2f, -10f), new Vector3(0.5f, 4f, 16f));
        int n = 0;
        foreach (Vector3 at in new[] { new Vector3(8f, 0f, 14f), new Vector3(14f, 0f, 6f), new Vector3(-8f, 0f, 14f), new Vector3(-14f, 0f, 6f),
            new Vector3(-8f, 0f, -14f), new Vector3(-14f, 0f, -6f), new Vector3(8f, 0f, -14f), new Vector3(14f, 0f, -6f) })
        {
            GameObject point = new GameObject("SpawnPoint " + ++n);
            point.transform.position = at;
            point.transform.rotation = Quaternion.LookRotation(new Vector3(-at.x, 0f, -at.z));
            point.AddComponent<SpawnPoint>().Radius = 2f;
        }
        // Built inactive so that its fields are set when it enables.
        GameObject zone = new GameObject("DamageZone");
        zone.SetActive(false);
        zone.tag = "DamageZone";
        zone.transform.position = new Vector3(15f, 0.5f, 15f);
        BoxCollider trigger = zone.AddComponent<BoxCollider>();
        trigger.size = new Vector3(4f, 1f, 4f);
        trigger.isTrigger = true;
        GameObject pool = new GameObject("Acid Pool");
        pool.transform.position = zone.transform.position;
        zone.AddComponent<DamageZone>().toDestroy = pool;
        zone.SetActive(true);
    }

    // The round starts as the game starts it: a new take, the start time issued, every player ready and spawned.
    public static void StartRound()
    {
        GameManager game = GameManager.Instance;
        if (game == null)
        {
            return;
        }
        game.currentTakeGeneration++;
        game.alivePlayers.Clear();
        game.alivePlayers.UnionWith(ClientInstance.playerInstances.Keys);
        game.RpcLogic___SetStartTime_431000436(GameManager.RoundStartSeconds);
        if (PauseManager.Instance != null)
        {
            PauseManager.Instance.StartRoundDelay();
        }
        CosmeticsManager cosmetics = CosmeticsManager.Instance;
        foreach (ClientInstance client in new List<ClientInstance>(ClientInstance.playerInstances.Values))
        {
            PlayerManager manager = client.GetComponent<PlayerManager>();
            manager.IncrementReadyPlayers();
            manager.SpawnPlayer(cosmetics.currentsuitIndex, cosmetics.currentcigIndex);
        }
    }

    // A's weapon (or fist) hits B for hp points: B's killer is written, then B's health.
    public static void Hit(string attacker, string victim, float hp)
    {
        GameObject from = Body(attacker);
        PlayerHealth target = Health(victim);
        if (target != null)
        {
            target.Damage(hp / 25f, from != null ? from.transform : null);
        }
    }

    public static void Push(string attacker, string victim, float force = 2f)
    {
        GameObject from = Body(attacker);
        PlayerHealth target = Health(victim);
        if (from != null && target != null)
        {
            from.GetComponent<PlayerPickup>().RpcLogic___BumpPlayerServer_1076951378(target.transform.position - from.transform.position, force, target);
        }
    }

    // Falling out of the map: a lethal health write with no killer.
    public static void Fall(string victim)
    {
        PlayerHealth target = Health(victim);
        if (target != null)
        {
            target.sync___set_value_health(0f, true);
        }
    }

    // Places a mine (or a claymore facing the way the player faces) where the player stands.
    public static GameObject PlaceMine(string owner, bool claymore = false)
    {
        GameObject body = Body(owner);
        if (body == null)
        {
            return null;
        }
        GameObject go = new GameObject(claymore ? "Claymore" : "Proximity Mine");
        go.transform.position = body.transform.position;
        go.transform.rotation = body.transform.rotation;
        go.AddComponent<NetworkObject>();
        if (claymore)
        {
            go.AddComponent<Claymore>().sync___set_value__rootObject(body, true);
        }
        else
        {
            go.AddComponent<ProximityMine>().sync___set_value__rootObject(body, true);
        }
        InstanceFinder.ServerManager.Spawn(go, Player(owner).Owner);
        return go;
    }

    // A weapon by prefab name is spawned before the player, who picks it up with RightHandPickup or LeftHandPickup.
    public static GameObject PickUp(string player, string weapon, bool left = false)
    {
        GameObject body = Body(player);
        SpawnerManager.PopulateAllWeapons();
        if (body == null || !SpawnerManager.NameToWeaponDict.TryGetValue(weapon, out GameObject prefab))
        {
            return null;
        }
        GameObject item = Object.Instantiate(prefab, body.transform.position + body.transform.forward * 0.6f + Vector3.up, body.transform.rotation);
        InstanceFinder.ServerManager.Spawn(item);
        PlayerPickup pickup = body.GetComponent<PlayerPickup>();
        pickup.objectToPickup = item;
        if (left)
        {
            pickup.LeftHandPickup();
        }
        else
        {
            pickup.RightHandPickup();
        }
        return item;
    }

    // Fires the weapon in that hand, aimed or from the hip; true when a round went off.
    public static bool Fire(string player, bool aimed, bool left = false)
    {
        GameObject body = Body(player);
        PlayerPickup pickup = body != null ? body.GetComponent<PlayerPickup>() : null;
        GameObject held = pickup == null ? null : left ? pickup.objInLeftHand : pickup.objInHand;
        Weapon weapon = held != null ? held.GetComponent<Weapon>() : null;
        if (weapon == null)
        {
            return false;
        }
        int before = weapon.ShotsFired;
        weapon.Fire(aimed);
        return weapon.ShotsFired > before;
    }

    public static void MoveTo(string player, Vector3 position)
    {
        GameObject body = Body(player);
        if (body != null)
        {
            body.transform.position = position;
        }
    }

    // Turns the player to face another.
    public static void Face(string player, string target)
    {
        GameObject body = Body(player), other = Body(target);
        if (body != null && other != null)
        {
            Vector3 look = other.transform.position - body.transform.position;
            look.y = 0f;
            body.transform.rotation = Quaternion.LookRotation(look);
        }
    }

    private static PlayerHealth Health(string name)
    {
        GameObject body = Body(name);
        return body != null ? body.GetComponent<PlayerHealth>() : null;
    }

    private static void Despawn(GameObject go)
    {
        NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
        if (nob != null && nob.IsSpawned)
        {
            InstanceFinder.ServerManager.Despawn(nob);
        }
        else if (go != null)
        {
            Object.Destroy(go);
        }
    }

    private static void Box(string name, Vector3 center, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    private static GameObject Part(GameObject parent, string name, Vector3 local)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    // The character prefab every body is instantiated from (an asset).
    private static GameObject BuildCharacter()
    {
        GameObject root = new GameObject("Player");
        root.AddComponent<NetworkObject>();
        CharacterController controller = root.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 1f, 0f);
        controller.radius = 0.4f;
        controller.height = 2f;
        PlayerValues values = root.AddComponent<PlayerValues>();
        root.AddComponent<PlayerHealth>().playerValues = values;
        PlayerSetup setup = root.AddComponent<PlayerSetup>();
        root.AddComponent<Suppression>();
        FirstPersonController person = root.AddComponent<FirstPersonController>();
        person.setupScript = setup;
        PlayerPickup pickup = root.AddComponent<PlayerPickup>();
        pickup.playerValues = values;
        pickup.RigBuilder = root.AddComponent<RigBuilder>();
        pickup.pickupClip = AudioClip.Create("Pickup", 2205, 1, 44100, stream: false);

        Material skin = new Material(Shader.Find("ASE/Outline Character"));
        skin.SetFloat("_ASEOutlineWidth", 0f);
        setup.gameObjectsToDisableForMe = new[]
        {
            Model(Part(root, "Body", new Vector3(0f, 0.8f, 0f)), new Vector3(0.35f, 0.8f, 0.25f), skin),
            Model(Part(root, "Head", new Vector3(0f, 1.75f, 0f)), new Vector3(0.2f, 0.2f, 0.2f), skin),
        };
        // The game's head mesh asset keeps its own name.
        setup.gameObjectsToDisableForMe[1].GetComponent<MeshFilter>().sharedMesh.name = "SM_Aboubi_Head00";
        GameObject hitboxes = Part(root, "Hitboxes", Vector3.zero);
        GameObject torso = Part(hitboxes, "Torso", new Vector3(0f, 0.9f, 0f));
        torso.layer = 11;
        torso.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.3f, 0.4f);
        GameObject head = Part(hitboxes, "HeadHitbox", new Vector3(0f, 1.75f, 0f));
        head.layer = 11;
        head.AddComponent<SphereCollider>().radius = 0.2f;

        GameObject eyes = Part(root, "Camera", new Vector3(0f, 1.6f, 0f));
        Camera camera = eyes.AddComponent<Camera>();
        camera.enabled = false;
        person.playerCamera = camera;
        pickup.cam = camera;
        pickup.pickupPositionRightHand = new[] { Part(eyes, "RightHandPosition", new Vector3(0.3f, -0.3f, 0.5f)).transform };
        pickup.pickupPositionLeftHand = new[] { Part(eyes, "LeftHandPosition", new Vector3(-0.3f, -0.3f, 0.5f)).transform };
        pickup.pickupPositionBothHand = new[] { Part(eyes, "BothHandPosition", new Vector3(0f, -0.3f, 0.5f)).transform };
        Host.MarkAsset(root);
        return root;
    }

    private static GameObject Model(GameObject go, Vector3 extents, Material material)
    {
        Mesh mesh = new Mesh { name = go.name, vertices = new[] { -extents, extents } };
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }
}
