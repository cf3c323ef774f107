// Stand-in for STRAFTAT's weapons and explosives (Assembly-CSharp): Weapon and its classes, SpawnerManager's weapon prefabs, pushes, mines and claymores.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using UnityEngine;

public class Weapon : NetworkBehaviour
{
    public bool requireBothHands;
    public bool needsAmmo = true;
    public int currentAmmo;
    public int maxAmmo;
    public float damage = 1f;
    public int ShotsFired;

    // Vanilla: teammates are spared.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FriendlyFireCheck()
    {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Fire(bool aimed)
    {
        if (Shoot())
        {
            EmptyCheck(0);
        }
    }

    // The game's way with an empty weapon: it leaves the hand and is despawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnEmpty()
    {
        ItemBehaviour item = GetComponent<ItemBehaviour>();
        PlayerPickup holder = item != null ? item.playerPickup : null;
        if (holder != null && holder.objInHand == gameObject)
        {
            holder.sync___set_value_objInHand(null, true);
            holder.sync___set_value_hasObjectInHand(false, true);
        }
        if (holder != null && holder.objInLeftHand == gameObject)
        {
            holder.sync___set_value_objInLeftHand(null, true);
            holder.sync___set_value_hasObjectInLeftHand(false, true);
        }
        NetworkObject nob = GetComponent<NetworkObject>();
        if (nob != null && nob.IsSpawned && InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.Despawn(nob);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    // One round: spent, counted, and traced from the holder's eyes along its facing.
    protected bool Shoot()
    {
        if (needsAmmo && currentAmmo <= 0)
        {
            return false;
        }
        if (needsAmmo)
        {
            currentAmmo--;
        }
        ShotsFired++;
        PlayerHealth target = Trace(out Vector3 direction);
        if (target != null)
        {
            Hit(target, direction);
        }
        return true;
    }

    protected virtual void Hit(PlayerHealth target, Vector3 direction)
    {
        if (FriendlyFireCheck() && ScoreManager.Instance != null && Holder() != null
            && ScoreManager.Instance.GetTeamId(target.PlayerId()) == ScoreManager.Instance.GetTeamId(Holder().PlayerId()))
        {
            return;
        }
        target.Damage(damage, Holder() != null ? Holder().transform : transform);
    }

    protected void EmptyCheck(int reserve)
    {
        if (needsAmmo && currentAmmo <= 0 && reserve <= 0)
        {
            DespawnEmpty();
        }
    }

    protected PlayerHealth Holder()
    {
        ItemBehaviour item = GetComponent<ItemBehaviour>();
        return item != null && item.rootObject != null ? item.rootObject.GetComponent<PlayerHealth>() : null;
    }

    // The first thing in the line of fire, when it is a living player other than the holder.
    private PlayerHealth Trace(out Vector3 direction)
    {
        PlayerHealth self = Holder();
        Transform from = self != null ? self.transform : transform;
        direction = from.forward;
        Vector3 eye = from.position + Vector3.up * 1.6f;
        RaycastHit[] hits = Physics.RaycastAll(eye, direction, 200f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            PlayerHealth health = hit.collider.GetComponentInParent<PlayerHealth>();
            if (health != null && health == self)
            {
                continue;
            }
            return health != null && !health.isKilled ? health : null;
        }
        return null;
    }

    protected void BeginReload(ref float fireTimer, ref bool reloading, float reloadTime, AudioClip clip, int reserve)
    {
        if (reloading || currentAmmo >= maxAmmo || reserve <= 0)
        {
            return;
        }
        reloading = true;
        fireTimer = reloadTime;
        if (SoundManager.Instance != null)
        {
            SoundManager.Instance.PlaySound(clip);
        }
    }

    // Counts fireTimer down; a finished reload refills the magazine from the reserve.
    protected void TickReload(ref float fireTimer, ref bool reloading, ref int reserve)
    {
        if (fireTimer <= 0f)
        {
            return;
        }
        fireTimer -= Time.deltaTime;
        if (fireTimer > 0f)
        {
            return;
        }
        fireTimer = 0f;
        if (reloading)
        {
            reloading = false;
            int taken = System.Math.Min(maxAmmo - currentAmmo, reserve);
            currentAmmo += taken;
            reserve -= taken;
        }
    }

    // Vanilla-reload weapons (those with a reserve) reload when their owner presses R.
    protected bool ReloadKey(int reserve)
    {
        return reserve > 0 && IsOwner && Input.GetKeyDown(KeyCode.R);
    }
}

// Pistols and rifles; Webley and G11 fire a 3-round burst when aimed.
public class Gun : Weapon
{
    public float reloadTime = 1.5f;
    public AudioClip reloadClip;
    public float fireTimer;
    public int reserveAmmo;
    public bool isBursting;
    public bool burst;
    public bool isReloading;
    public int burstLeft;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reload()
    {
        BeginReload(ref fireTimer, ref isReloading, reloadTime, reloadClip, reserveAmmo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire(bool aimed)
    {
        if (fireTimer > 0f || isBursting)
        {
            return;
        }
        if (burst && aimed)
        {
            isBursting = true;
            burstLeft = 3;
            BurstShot();
        }
        else if (Shoot())
        {
            EmptyCheck(reserveAmmo);
        }
    }

    private void BurstShot()
    {
        if (!Shoot() || --burstLeft <= 0 || (needsAmmo && currentAmmo <= 0))
        {
            isBursting = false;
            EmptyCheck(reserveAmmo);
        }
    }

    private void Update()
    {
        if (isBursting)
        {
            BurstShot();
        }
        TickReload(ref fireTimer, ref isReloading, ref reserveAmmo);
        if (ReloadKey(reserveAmmo))
        {
            Reload();
        }
    }
}

public class Shotgun : Weapon
{
    public float reloadTime = 2f;
    public AudioClip reloadClip;
    public float fireTimer;
    public int reserveAmmo;
    public bool isReloading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reload()
    {
        BeginReload(ref fireTimer, ref isReloading, reloadTime, reloadClip, reserveAmmo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire(bool aimed)
    {
        if (fireTimer <= 0f && Shoot())
        {
            EmptyCheck(reserveAmmo);
        }
    }

    protected override void Hit(PlayerHealth target, Vector3 direction)
    {
        RpcLogic___SuppressionTarget_3068987916(target.transform);
        base.Hit(target, direction);
    }

    // The player shot at gets suppressed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___SuppressionTarget_3068987916(Transform target)
    {
        target.GetComponent<Suppression>().Suppress(1f);
    }

    private void Update()
    {
        TickReload(ref fireTimer, ref isReloading, ref reserveAmmo);
        if (ReloadKey(reserveAmmo))
        {
            Reload();
        }
    }
}

public class LargeRaycastGun : Weapon
{
    public float reloadTime = 2.5f;
    public AudioClip reloadClip;
    public float fireTimer;
    public int reserveAmmo;
    public bool isReloading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reload()
    {
        BeginReload(ref fireTimer, ref isReloading, reloadTime, reloadClip, reserveAmmo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire(bool aimed)
    {
        if (fireTimer <= 0f && Shoot())
        {
            EmptyCheck(reserveAmmo);
        }
    }

    protected override void Hit(PlayerHealth target, Vector3 direction)
    {
        RpcLogic___SuppressionTarget_3068987916(target.transform);
        base.Hit(target, direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___SuppressionTarget_3068987916(Transform target)
    {
        target.GetComponent<Suppression>().Suppress(1f);
    }

    private void Update()
    {
        TickReload(ref fireTimer, ref isReloading, ref reserveAmmo);
        if (ReloadKey(reserveAmmo))
        {
            Reload();
        }
    }
}

// Grenades and launchers.
public class DualLauncher : Weapon
{
}

// Pushes whoever it hits instead of hurting them.
public class RepulsiveGun : Weapon
{
    public float force = 3f;

    protected override void Hit(PlayerHealth target, Vector3 direction)
    {
        RpcLogic___BumpPlayerServer_1076951378(direction, force, target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___BumpPlayerServer_1076951378(Vector3 direction, float force, PlayerHealth target)
    {
        FirstPersonController body = target != null ? target.GetComponent<FirstPersonController>() : null;
        if (body != null)
        {
            body.Bump(direction, force);
        }
    }
}

// A thrown or grabbed prop that knocks players back.
public class PhysicsProp : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___BumpPlayerServer_1076951378(Vector3 direction, float force, PlayerHealth target)
    {
        FirstPersonController body = target != null ? target.GetComponent<FirstPersonController>() : null;
        if (body != null)
        {
            body.Bump(direction, force);
        }
    }
}

// A placed mine: armed after a second, it goes off when another player comes near and kills everyone but its owner in its blast.
public class ProximityMine : NetworkBehaviour
{
    public GameObject _rootObject;
    public float triggerRadius = 1.5f;
    public float blastRadius = 3f;
    public float armTime;

    public GameObject sync___get_value__rootObject() { return _rootObject; }
    /// <summary>
    /// This setter only assigns _rootObject and ignores asServer, so the owner is never sent to
    /// other machines. In FishNet, a generated SyncVar setter passes the value through the SyncVar,
    /// which replicates it to clients.
    /// </summary>
    public void sync___set_value__rootObject(GameObject value, bool asServer) { _rootObject = value; }

    private void Update()
    {
        armTime += Time.deltaTime;
        if (IsServer && armTime >= 1f && Explosive.Triggered(transform, triggerRadius, _rootObject, false))
        {
            KillShockWave(_rootObject);
            Explosive.Remove(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillShockWave(GameObject spared)
    {
        Explosive.Blast(transform, blastRadius, spared);
    }
}

// A claymore: like a mine, but only fires at players in front of it.
public class Claymore : NetworkBehaviour
{
    public GameObject _rootObject;
    public float triggerRadius = 2.5f;
    public float blastRadius = 3.5f;
    public float armTime;

    public GameObject sync___get_value__rootObject() { return _rootObject; }
    public void sync___set_value__rootObject(GameObject value, bool asServer) { _rootObject = value; }

    private void Update()
    {
        armTime += Time.deltaTime;
        if (IsServer && armTime >= 1f && Explosive.Triggered(transform, triggerRadius, _rootObject, true))
        {
            KillShockWave(_rootObject);
            Explosive.Remove(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillShockWave(GameObject spared)
    {
        Explosive.Blast(transform, blastRadius, spared);
    }
}

public static class Explosive
{
    public static bool Triggered(Transform source, float radius, GameObject owner, bool frontOnly)
    {
        foreach (PlayerHealth health in Object.FindObjectsOfType<PlayerHealth>())
        {
            Vector3 offset = health.transform.position - source.position;
            if (health.gameObject != owner && !health.isKilled && offset.magnitude <= radius
                && (!frontOnly || Vector3.Dot(offset, source.forward) > 0f))
            {
                return true;
            }
        }
        return false;
    }

    // Everyone alive in the radius but its owner dies; the explosive is written as the killer.
    public static void Blast(Transform source, float radius, GameObject spared)
    {
        foreach (PlayerHealth health in Object.FindObjectsOfType<PlayerHealth>())
        {
            if (!health.isKilled && health.gameObject != spared && Vector3.Distance(health.transform.position, source.position) <= radius)
            {
                health.Damage(99f, source);
            }
        }
    }

    public static void Remove(GameObject go)
    {
        NetworkObject nob = go.GetComponent<NetworkObject>();
        if (nob != null && nob.IsSpawned && InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.Despawn(nob);
        }
        else
        {
            Object.Destroy(go);
        }
    }
}

// The weapon prefabs (assets), by prefab name.
public class SpawnerManager : MonoBehaviour
{
    public static Dictionary<string, GameObject> NameToWeaponDict = new Dictionary<string, GameObject>();

    // name, class, magazine, reserve, damage (health units), two-handed, burst
    private static readonly (string Name, System.Type Class, int Magazine, int Reserve, float Damage, bool BothHands, bool Burst)[] Table =
    {
        ("Gun", typeof(Gun), 8, 0, 1f, false, false),
        ("Glock", typeof(Gun), 17, 0, 1f, false, false),
        ("Revolver", typeof(Gun), 6, 0, 2f, false, false),
        ("AK-K", typeof(Gun), 30, 0, 1f, false, false),
        ("Webley", typeof(Gun), 6, 0, 1f, false, true),
        ("G11", typeof(Gun), 45, 0, 1f, false, true),
        ("Blank State", typeof(Gun), 12, 24, 1f, false, false),
        ("Shotgun", typeof(Shotgun), 2, 0, 2f, false, false),
        ("Bayshore", typeof(Shotgun), 4, 8, 2f, false, false),
        ("Sniper", typeof(LargeRaycastGun), 5, 0, 4f, false, false),
        ("Elephant", typeof(LargeRaycastGun), 2, 6, 4f, false, false),
        ("Minigun", typeof(LargeRaycastGun), 100, 0, 1f, true, false),
        ("Grenade", typeof(DualLauncher), 1, 0, 4f, false, false),
        ("Rocket Launcher", typeof(DualLauncher), 1, 0, 4f, true, false),
        ("Repulsive Gun", typeof(RepulsiveGun), 10, 0, 0f, false, false),
    };

    public static void PopulateAllWeapons()
    {
        bool whole = NameToWeaponDict.Count == Table.Length;
        foreach (GameObject prefab in NameToWeaponDict.Values)
        {
            whole &= prefab != null;
        }
        if (whole)
        {
            return;
        }
        NameToWeaponDict.Clear();
        foreach (var row in Table)
        {
            NameToWeaponDict[row.Name] = MakePrefab(row.Name, row.Class, row.Magazine, row.Reserve, row.Damage, row.BothHands, row.Burst);
        }
    }

    private static GameObject MakePrefab(string name, System.Type type, int magazine, int reserve, float damage, bool bothHands, bool burst)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        ItemBehaviour item = go.AddComponent<ItemBehaviour>();
        Weapon weapon = (Weapon)go.AddComponent(type);
        weapon.maxAmmo = weapon.currentAmmo = magazine;
        weapon.damage = damage;
        weapon.requireBothHands = bothHands;
        if (weapon is Gun gun)
        {
            gun.reserveAmmo = reserve;
            gun.burst = burst;
            gun.reloadClip = Clip(go.name);
        }
        else if (weapon is Shotgun shotgun)
        {
            shotgun.reserveAmmo = reserve;
            shotgun.reloadClip = Clip(go.name);
        }
        else if (weapon is LargeRaycastGun large)
        {
            large.reserveAmmo = reserve;
            large.reloadClip = Clip(go.name);
        }
        go.AddComponent<Rigidbody>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.15f, 0.2f, 0.6f);
        item.gripRight = Child(go, "GripRight", new Vector3(0f, -0.05f, -0.1f));
        item.gripLeft = Child(go, "GripLeft", new Vector3(0f, -0.05f, 0.15f));
        Host.MarkAsset(go);
        return go;
    }

    private static AudioClip Clip(string weapon)
    {
        return AudioClip.Create(weapon + " reload", 4410, 1, 44100, stream: false);
    }

    private static Transform Child(GameObject parent, string name, Vector3 local)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = local;
        return child.transform;
    }
}
