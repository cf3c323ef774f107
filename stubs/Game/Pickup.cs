// Stand-in for STRAFTAT's item handling (Assembly-CSharp): PlayerPickup (the body's hands), ItemBehaviour (a pickable item) and the hands' rig.
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

// Stand-in for UnityEngine.Animations.Rigging.RigBuilder: rebuilds the hand IK rig.
public class RigBuilder : MonoBehaviour
{
    public int builds;

    /// <summary>
    /// This only counts calls in builds and returns nothing, whereas the Animation Rigging
    /// RigBuilder.Build rebuilds the rig's playable graph and returns whether that succeeded.
    /// </summary>
    public void Build()
    {
        builds++;
    }
}

public class ItemBehaviour : NetworkBehaviour
{
    public GameObject rootObject;
    public PlayerPickup playerPickup;
    public Transform gripRight;
    public Transform gripLeft;
    public int camChildIndex;
    public int camChildIndexLeftHand;
    public bool dispenserStart;
    public bool isTaken;
}

public class PlayerPickup : NetworkBehaviour
{
    public PlayerValues playerValues;
    public Camera cam;
    public RigBuilder RigBuilder;
    public AudioClip pickupClip;
    public Transform[] pickupPositionRightHand;
    public Transform[] pickupPositionLeftHand;
    public Transform[] pickupPositionBothHand;
    public GameObject objectToPickup;   // the item the player is looking at
    public Transform rightHandTarget;
    public Transform leftHandTarget;
    public bool hasObjectInHand;
    public bool hasObjectInLeftHand;
    public GameObject objInHand;
    public GameObject objInLeftHand;

    public bool sync___get_value_hasObjectInHand() { return hasObjectInHand; }
    public bool sync___get_value_hasObjectInLeftHand() { return hasObjectInLeftHand; }
    public GameObject sync___get_value_objInHand() { return objInHand; }
    public GameObject sync___get_value_objInLeftHand() { return objInLeftHand; }
    public void sync___set_value_hasObjectInHand(bool value, bool asServer) { hasObjectInHand = value; }
    public void sync___set_value_hasObjectInLeftHand(bool value, bool asServer) { hasObjectInLeftHand = value; }
    public void sync___set_value_objInHand(GameObject value, bool asServer) { objInHand = value; }
    public void sync___set_value_objInLeftHand(GameObject value, bool asServer) { objInLeftHand = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        if (IsOwner && RigBuilder != null)
        {
            RigBuilder.Build();
        }
    }

    // Picks up the item looked at (objectToPickup) into the right hand; a held one is dropped first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RightHandPickup()
    {
        ItemBehaviour item = Takeable();
        if (item == null)
        {
            return;
        }
        Weapon weapon = item.GetComponent<Weapon>();
        bool both = weapon != null && weapon.requireBothHands;
        if (hasObjectInHand)
        {
            RightHandDrop();
        }
        if (both && hasObjectInLeftHand)
        {
            LeftHandDrop();
        }
        Transform slot = Slot(both ? pickupPositionBothHand : pickupPositionRightHand, item.camChildIndex);
        PlayPickupClip();
        sync___set_value_objInHand(item.gameObject, true);
        sync___set_value_hasObjectInHand(true, true);
        SetObjectInHandServer(item.gameObject, slot.position, slot.rotation, cam.gameObject, true);
        SetRightIKTarget(item.gripRight);
        if (both)
        {
            SetLeftIKTarget(item.gripLeft);
        }
        objectToPickup = null;
    }

    // Left hand: not beside a two-handed weapon, and a two-handed item cannot go there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeftHandPickup()
    {
        ItemBehaviour item = Takeable();
        if (item == null || TwoHanded(item.gameObject) || (hasObjectInHand && TwoHanded(objInHand)))
        {
            return;
        }
        if (hasObjectInLeftHand)
        {
            LeftHandDrop();
        }
        Transform slot = Slot(pickupPositionLeftHand, item.camChildIndexLeftHand);
        PlayPickupClip();
        SetObjectInHandServer(item.gameObject, slot.position, slot.rotation, cam.gameObject, false);
        sync___set_value_objInLeftHand(item.gameObject, true);
        sync___set_value_hasObjectInLeftHand(true, true);
        SetLeftIKTarget(item.gripLeft);
        objectToPickup = null;
    }

    // Swaps what the two hands hold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchWeapons()
    {
        GameObject right = hasObjectInHand ? objInHand : null;
        GameObject left = hasObjectInLeftHand ? objInLeftHand : null;
        if ((right == null && left == null) || TwoHanded(right))
        {
            return;
        }
        sync___set_value_objInHand(left, true);
        sync___set_value_hasObjectInHand(left != null, true);
        sync___set_value_objInLeftHand(right, true);
        sync___set_value_hasObjectInLeftHand(right != null, true);
        if (left != null)
        {
            ItemBehaviour item = left.GetComponent<ItemBehaviour>();
            Transform slot = Slot(pickupPositionRightHand, item.camChildIndex);
            SetObjectInHandServer(left, slot.position, slot.rotation, cam.gameObject, true);
            SetRightIKTarget(item.gripRight);
        }
        if (right != null)
        {
            ItemBehaviour item = right.GetComponent<ItemBehaviour>();
            Transform slot = Slot(pickupPositionLeftHand, item.camChildIndexLeftHand);
            SetObjectInHandServer(right, slot.position, slot.rotation, cam.gameObject, false);
            SetLeftIKTarget(item.gripLeft);
        }
    }

    // Server: the item is parented to the camera at the slot, taken, owned by this player and kept out of physics.
    public void SetObjectInHandServer(GameObject obj, Vector3 position, Quaternion rotation, GameObject camObject, bool rightHand)
    {
        obj.transform.SetParent(camObject.transform, true);
        obj.transform.position = position;
        obj.transform.rotation = rotation;
        obj.layer = 8;
        ItemBehaviour item = obj.GetComponent<ItemBehaviour>();
        if (item != null)
        {
            item.isTaken = true;
            item.playerPickup = this;
            item.rootObject = gameObject;
        }
        NetworkObject nob = obj.GetComponent<NetworkObject>();
        if (nob != null)
        {
            nob.Owner = Owner;
        }
        Physical(obj, false);
    }

    public void SetRightIKTarget(Transform target)
    {
        rightHandTarget = target;
    }

    public void SetLeftIKTarget(Transform target)
    {
        leftHandTarget = target;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RightHandDrop()
    {
        if (hasObjectInHand)
        {
            RpcLogic___DropObjectServer_2127535046(objInHand, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeftHandDrop()
    {
        if (hasObjectInLeftHand)
        {
            RpcLogic___DropObjectServer_2127535046(objInLeftHand, false);
        }
    }

    // Server half of a drop: the hand empties, then every observer lets go of the object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___DropObjectServer_2127535046(GameObject obj, bool rightHand)
    {
        if (rightHand)
        {
            sync___set_value_hasObjectInHand(false, true);
            sync___set_value_objInHand(null, true);
            rightHandTarget = null;
        }
        else
        {
            sync___set_value_hasObjectInLeftHand(false, true);
            sync___set_value_objInLeftHand(null, true);
            leftHandTarget = null;
        }
        RpcLogic___DropObjectObserver_2127535046(obj, rightHand);
    }

    // Observer half: the object falls to the floor in front of the body and can be taken again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___DropObjectObserver_2127535046(GameObject obj, bool rightHand)
    {
        if (obj == null)
        {
            return;
        }
        obj.transform.SetParent(null, true);
        obj.transform.position = transform.position + transform.forward * 0.8f + Vector3.up * 0.1f;
        obj.layer = 0;
        ItemBehaviour item = obj.GetComponent<ItemBehaviour>();
        if (item != null)
        {
            item.isTaken = false;
            item.playerPickup = null;
            item.rootObject = null;
        }
        NetworkObject nob = obj.GetComponent<NetworkObject>();
        if (nob != null)
        {
            nob.Owner = null;
        }
        Physical(obj, true);
    }

    // Melee push (server).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___BumpPlayerServer_1076951378(Vector3 direction, float force, PlayerHealth target)
    {
        FirstPersonController body = target != null ? target.GetComponent<FirstPersonController>() : null;
        if (body != null)
        {
            body.Bump(direction, force);
        }
    }

    private ItemBehaviour Takeable()
    {
        ItemBehaviour item = objectToPickup != null ? objectToPickup.GetComponent<ItemBehaviour>() : null;
        return item != null && !item.isTaken && cam != null ? item : null;
    }

    private void PlayPickupClip()
    {
        if (pickupClip != null && SoundManager.Instance != null)
        {
            SoundManager.Instance.PlaySound(pickupClip);
        }
    }

    private static bool TwoHanded(GameObject obj)
    {
        Weapon weapon = obj != null ? obj.GetComponent<Weapon>() : null;
        return weapon != null && weapon.requireBothHands;
    }

    private static Transform Slot(Transform[] slots, int index)
    {
        return slots[index >= 0 && index < slots.Length ? index : 0];
    }

    // Held items neither collide nor fall; dropped ones do.
    private static void Physical(GameObject obj, bool on)
    {
        foreach (Collider collider in obj.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = on;
        }
        Rigidbody body = obj.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.isKinematic = !on;
            body.useGravity = on;
        }
    }
}
