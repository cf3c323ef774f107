/*
 * Remembers which weapons the local player held when they died and, on respawn, asks the host to
 * spawn those weapons again and puts them in the new body's hands. ClientTick samples the hands
 * about ten times a second while alive and turns the last sample into a death snapshot once the
 * body stops being alive. OnHandDropping captures straight from the pickup when a dying player's
 * hand empties, and whichever capture comes first wins for that life. OnPickupStarted launches
 * RestoreRoutine, which waits for the new body, sends the request, waits for OnLoadoutSpawned to
 * supply object ids, then equips through the game's reflected server method. All state is static
 * and shared, so Init must run first, and Reset clears everything and stops a running restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using MyceliumNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatDeathmatch
{
    internal static class LoadoutKeeper
    {
        /// <summary>
        /// Reflected handles on PlayerPickup members that are not reachable directly; each stays
        /// null if the lookup in Init finds nothing.
        /// </summary>
        private static MethodInfo _miSetObjectInHandServer;
        private static FieldInfo _fiCam;
        private static FieldInfo _fiRigBuilder;
        private static FieldInfo _fiPickupClip;

        public static void Init()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The method is matched by exact name with instance, public and non-public binding,
            // and only with the five parameters GameObject, Vector3, Quaternion, GameObject, bool.
            _miSetObjectInHandServer = typeof(PlayerPickup).GetMethod(
                "SetObjectInHandServer", flags, null,
                new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(GameObject), typeof(bool) },
                null);
            _fiCam = typeof(PlayerPickup).GetField("cam", flags);
            _fiRigBuilder = typeof(PlayerPickup).GetField("RigBuilder", flags);
            _fiPickupClip = typeof(PlayerPickup).GetField("pickupClip", flags);
            // Only the method and the camera field are required; the RigBuilder and pickupClip
            // fields are optional, and their users skip them when null.
            if (!Available)
                DeathmatchPlugin.Log?.LogWarning("[Loadout] PlayerPickup internals not found; loadout restore disabled.");
        }

        public static bool Available =>
            _miSetObjectInHandServer != null && _fiCam != null;

        // What the player is holding right now, sampled while alive.
        private static string _aliveRight = "", _aliveRightClass = "";
        private static string _aliveLeft = "", _aliveLeftClass = "";

        /// <summary>
        /// Death snapshot, consumed by BuildRequest on respawn. _hasDeathSnapshot stays true once
        /// set, so later respawns reuse the last snapshot until a new death overwrites it or Reset
        /// clears it.
        /// </summary>
        private static string _deathRight = "", _deathRightClass = "";
        private static string _deathLeft = "", _deathLeftClass = "";
        private static bool _hasDeathSnapshot;

        /// <summary>
        /// _lastBody is the body the per-life flags belong to; a new body resets _capturedThisLife,
        /// so each life gets at most one capture.
        /// </summary>
        private static GameObject _lastBody;
        private static bool _lastAlive;
        private static bool _capturedThisLife;
        private static float _nextPoll;

        // One restore request in flight
        private static bool _replyPending;
        /// <summary>
        /// _requestId, _requestBody and _requestScene tag the outstanding request so
        /// OnLoadoutSpawned can drop stale or foreign replies; _replyRight and _replyLeft hold the
        /// returned object ids, -1 meaning no weapon for that hand.
        /// </summary>
        private static string _requestId;
        private static GameObject _requestBody;
        private static string _requestScene;
        private static int _replyRight = -1, _replyLeft = -1;
        private const float PollSeconds = 0.1f;
        /// <summary>
        /// _restore is the running RestoreRoutine on the plugin instance; _restoreBody is the body
        /// it was started for, which blocks a second restore for the same body.
        /// </summary>
        private static Coroutine _restore;
        private static GameObject _restoreBody;

        public static void Reset()
        {
            _aliveRight = _aliveRightClass = _aliveLeft = _aliveLeftClass = "";
            _hasDeathSnapshot = false;
            _deathRight = _deathRightClass = _deathLeft = _deathLeftClass = "";
            _lastBody = null;
            _lastAlive = false;
            _capturedThisLife = false;
            _nextPoll = 0f;
            _replyPending = false;
            _requestId = null;
            _requestBody = null;
            _requestScene = null;
            _replyRight = _replyLeft = -1;
            // The coroutine runs on the plugin instance, so it can only be stopped while that
            // instance exists.
            if (_restore != null && DeathmatchPlugin.Instance != null)
                DeathmatchPlugin.Instance.StopCoroutine(_restore);
            _restore = null;
            _restoreBody = null;
        }

        // Cheap: the locally owned PlayerPickup is read at ~10 Hz, only while
        // alive.
        public static void ClientTick()
        {
            // With PollSeconds 0.1, a call at time 5.03 sets the next poll to 5.13, and every call
            // before that returns at once.
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + PollSeconds;

            if (!Available) return;
            if (!ScoreKeeper.ModeActiveLocally()) return;

            // A negative id means the local player is not known yet.
            int localPlayerId = PlayerLookup.LocalPlayerId;
            if (localPlayerId < 0) return;

            GameObject body = PlayerLookup.FindBody(localPlayerId);
            bool alive = IsAlive(body);

            if (alive)
            {
                // A different body means a new life: the previous life's samples are dropped and a
                // new capture is allowed.
                if (body != _lastBody)
                {
                    _lastBody = body;
                    _capturedThisLife = false;
                    _aliveRight = _aliveRightClass = _aliveLeft = _aliveLeftClass = "";
                }

                // The PlayerPickup may sit on the root or on an inactive child, so both places are
                // searched.
                PlayerPickup pickup = body.GetComponent<PlayerPickup>()
                                      ?? body.GetComponentInChildren<PlayerPickup>(true);
                if (pickup != null)
                    ReadHands(pickup, out _aliveRight, out _aliveRightClass, out _aliveLeft, out _aliveLeftClass);
            }
            else if (_lastAlive && !_capturedThisLife)
            {
                // What we read on the last alive tick is what the player was holding.
                Capture(_aliveRight, _aliveRightClass, _aliveLeft, _aliveLeftClass, "last sample");
            }

            // Stored after the branch so the alive-to-dead change is seen on one tick only; if
            // OnHandDropping already captured this life, _capturedThisLife keeps its snapshot from
            // being overwritten here.
            _lastAlive = alive;
        }

        // Called when a weapon leaves a hand of the locally owned pickup.
        public static void OnHandDropping(PlayerPickup pickup)
        {
            // Only the locally owned pickup matters, since the snapshot is for this client's
            // player.
            if (!Available || pickup == null || !pickup.IsOwner) return;

            if (!IsDead(pickup))
                return;                                             // a normal hand switch, not our business

            // A drop can arrive before ClientTick has seen this body, so the body is adopted here
            // and the per-life flag reset.
            if (_lastBody != pickup.gameObject) { _lastBody = pickup.gameObject; _capturedThisLife = false; }
            if (_capturedThisLife) return;

            // Reads the hands from the pickup at the moment of the drop instead of using the last
            // alive sample.
            ReadHands(pickup, out string right, out string rightClass, out string left, out string leftClass);
            Capture(right, rightClass, left, leftClass, "death drop");
        }

        /// <summary>
        /// A hand counts only when its synced has-object flag is set. The outputs start empty, so
        /// an exception inside leaves them empty or, if it comes after the right hand, partly
        /// filled, and it never propagates.
        /// </summary>
        private static void ReadHands(PlayerPickup pickup, out string right, out string rightClass,
            out string left, out string leftClass)
        {
            right = rightClass = left = leftClass = "";
            try
            {
                GameObject r = pickup.sync___get_value_hasObjectInHand() ? pickup.sync___get_value_objInHand() : null;
                GameObject l = pickup.sync___get_value_hasObjectInLeftHand() ? pickup.sync___get_value_objInLeftHand() : null;
                right = LoadoutRules.PrefabName(r); rightClass = LoadoutRules.WeaponClass(r);
                left = LoadoutRules.PrefabName(l); leftClass = LoadoutRules.WeaponClass(l);
            }
            catch { }
        }

        private static void Capture(string right, string rightClass, string left, string leftClass, string source)
        {
            // Null inputs become empty strings, so BuildRequest and IsRestorable never see null.
            _deathRight = right ?? ""; _deathRightClass = rightClass ?? "";
            _deathLeft = left ?? ""; _deathLeftClass = leftClass ?? "";
            _hasDeathSnapshot = true;
            _capturedThisLife = true;
            DeathmatchPlugin.Log?.LogInfo(
                $"[Loadout] died holding right='{_deathRight}' left='{_deathLeft}' ({source})");
        }

        // Starts the restore for the locally owned pickup. We restore once per body.
        public static void OnPickupStarted(PlayerPickup pickup)
        {
            if (!Available || pickup == null || !pickup.IsOwner) return;
            if (!ScoreKeeper.ModeActiveLocally()) return;
            if (!LoadoutRules.RestoreEnabled) return;
            if (!_hasDeathSnapshot) return;
            if (DeathmatchPlugin.Instance == null) return;
            // Compares references directly, without Unity's overloaded ==; the same body starting
            // its pickup again does not start a second restore.
            if (ReferenceEquals(_restoreBody, pickup.gameObject)) return;

            _restoreBody = pickup.gameObject;
            // A restore for an earlier body is cancelled and its request forgotten, so a late
            // reply for it no longer matches _requestId.
            if (_restore != null) DeathmatchPlugin.Instance.StopCoroutine(_restore);
            _replyPending = false;
            _requestId = null;
            _restore = DeathmatchPlugin.Instance.StartCoroutine(RestoreRoutine(pickup));
        }

        // Reply from the host with the spawned weapon object ids.
        public static void OnLoadoutSpawned(int playerId, int rightId, int leftId, int bodyId, string scene,
            string requestId)
        {
            // A reply is taken only if a request is pending, and the player, request id and scene
            // all match and the requesting body is still the current live body; anything else is
            // dropped silently.
            if (!_replyPending || playerId != PlayerLookup.LocalPlayerId
                || requestId != _requestId || scene != _requestScene
                || !IsCurrentRestoreBody(_requestBody, scene))
                return;

            NetworkObject body = _requestBody.GetComponent<NetworkObject>();
            // The body id in the reply must equal the network ObjectId of the body that asked,
            // which rejects replies for a body that was replaced in the meantime.
            if (body == null || !body.IsSpawned || body.ObjectId != bodyId)
                return;

            _replyRight = rightId;
            _replyLeft = leftId;
            // Clearing _replyPending is what releases the reply wait loop in RestoreRoutine.
            _replyPending = false;
        }

        /// <summary>
        /// Runs in stages, each with its own deadline: up to 6 s for the body and pickup to be set
        /// up, up to 3 s for movement, 4 s for the host's reply and 3 s for the spawned weapons to
        /// resolve. Every exit path clears _restore, and a body that stops being current ends the
        /// routine without a warning.
        /// </summary>
        private static IEnumerator RestoreRoutine(PlayerPickup pickup)
        {
            GameObject body = pickup.gameObject;
            int localPlayerId = PlayerLookup.LocalPlayerId;
            // Body, player id and scene are fixed here, before the first yield, and every later
            // stage compares against them.
            string scene = SceneManager.GetActiveScene().name;
            yield return null;

            // -- Wait for the body to settle --------------------------------
            float assetDeadline = Time.time + 6f;
            bool assetsReady = false;
            while (Time.time < assetDeadline)
            {
                // A destroyed pickup compares equal to null under Unity's rules, which ends the
                // routine.
                if (pickup == null)
                {
                    _restore = null;
                    yield break;
                }
                // Ready means the body is still current and locally owned, the camera is set, the
                // RigBuilder is set when that field exists, and there is at least one right-hand
                // slot for Equip.
                assetsReady = IsCurrentRestoreBody(body, scene)
                    && pickup.IsOwner
                    && (_fiCam.GetValue(pickup) as Camera) != null
                    && (_fiRigBuilder == null || _fiRigBuilder.GetValue(pickup) != null)
                    && pickup.pickupPositionRightHand != null
                    && pickup.pickupPositionRightHand.Length > 0;
                if (assetsReady) break;
                yield return null;
            }
            if (!assetsReady)
            {
                DeathmatchPlugin.Log?.LogWarning(
                    $"[Loadout] player={localPlayerId} local body registration or pickup setup did not become ready; restore skipped");
                _restore = null;
                yield break;
            }

            // Wait briefly until the controller is allowed to move.
            FirstPersonController controller = pickup.GetComponent<FirstPersonController>();
            float hardDeadline = Time.time + 3f;
            // Stops waiting when the controller may move, when there is no controller, or after 3
            // s; after the timeout the restore goes on anyway.
            while (Time.time < hardDeadline && controller != null && !controller.sync___get_value_canMove())
                yield return null;

            yield return new WaitForSeconds(PollSeconds);
            if (pickup == null || !IsCurrentRestoreBody(body, scene))
            {
                _restore = null;
                yield break;
            }

            // -- Ask the server for the weapons the player should hold -------
            BuildRequest(out string wantRight, out string wantLeft);
            // BuildRequest already tried the default weapon, so both empty means neither death
            // weapon qualified and no usable default is set.
            if (wantRight.Length == 0 && wantLeft.Length == 0)
            {
                DeathmatchPlugin.Log?.LogInfo("[Loadout] nothing restorable, respawning empty-handed");
                _restore = null;
                yield break;
            }

            NetworkObject netObj = body.GetComponent<NetworkObject>();
            // The request names the body by its network ObjectId, which only exists once the body
            // is spawned.
            if (netObj == null || !netObj.IsSpawned)
            {
                _restore = null;
                yield break;
            }

            // All request fields are set before the request goes out, so OnLoadoutSpawned can
            // match a reply whenever it arrives.
            _requestId = Guid.NewGuid().ToString("N");
            _requestBody = body;
            _requestScene = scene;
            _replyPending = true;
            _replyRight = _replyLeft = -1;

            // The host hands its own request to LoadoutSpawner directly; a client sends the same
            // fields to the lobby host as a reliable RPC.
            if (PlayerLookup.IsServer)
            {
                LoadoutSpawner.HandleLocalRequest(localPlayerId, wantRight, wantLeft,
                    netObj.ObjectId, scene, _requestId);
            }
            else
            {
                bool requestSent = false;
                try
                {
                    if (MyceliumNetwork.InLobby)
                    {
                        MyceliumNetwork.RPCTarget(
                            DeathmatchPlugin.ModId, nameof(DeathmatchPlugin.RequestLoadoutV2),
                            MyceliumNetwork.LobbyHost, ReliableType.Reliable,
                            localPlayerId, wantRight, wantLeft, netObj.ObjectId,
                            scene, _requestId);
                        DeathmatchPlugin.Log?.LogInfo(
                            $"[Loadout] player={localPlayerId} requested restore for body={netObj.ObjectId}");
                        requestSent = true;
                    }
                }
                catch (Exception ex)
                {
                    DeathmatchPlugin.Log?.LogWarning($"[Loadout] request failed: {ex.GetType().Name} - {ex.Message}");
                }
                // Being outside a lobby and an RPC that throws both end the restore without
                // waiting for a reply.
                if (!requestSent)
                {
                    _replyPending = false;
                    _restore = null;
                    yield break;
                }
            }

            // Waits up to 4 s for OnLoadoutSpawned to clear _replyPending, aborting as soon as the
            // body stops being current.
            float replyDeadline = Time.time + 4f;
            while (_replyPending && Time.time < replyDeadline)
            {
                if (!IsCurrentRestoreBody(body, scene))
                {
                    _replyPending = false;
                    _restore = null;
                    yield break;
                }
                yield return null;
            }
            if (_replyPending)
            {
                DeathmatchPlugin.Log?.LogWarning("[Loadout] no reply from the host; respawning empty-handed");
                _replyPending = false;
                _restore = null;
                yield break;
            }

            // -- Map final server object ids to this client's objects --------
            GameObject goRight = null, goLeft = null;
            // The spawned weapons may not exist on this client yet or lack their grips, so each is
            // polled every frame for up to 3 s. A hand whose reply id is -1 needs nothing, and one
            // that never resolves stays null and is skipped when equipping.
            float readyDeadline = Time.time + 3f;
            while (Time.time < readyDeadline)
            {
                if (!IsCurrentRestoreBody(body, scene)) { _restore = null; yield break; }
                if (goRight == null && _replyRight >= 0) goRight = ResolveReady(_replyRight);
                if (goLeft == null && _replyLeft >= 0) goLeft = ResolveReady(_replyLeft);
                bool needRight = _replyRight >= 0 && goRight == null;
                bool needLeft = _replyLeft >= 0 && goLeft == null;
                if (!needRight && !needLeft) break;
                yield return null;
            }
            if (pickup == null || !IsCurrentRestoreBody(body, scene))
            {
                _restore = null;
                yield break;
            }

            // -- Equip through the game's own path ---------------------------
            int restored = 0;
            // The right hand is filled only if it is still empty, so a weapon picked up in the
            // meantime is not replaced.
            if (goRight != null && !pickup.sync___get_value_hasObjectInHand()
                && Equip(pickup, goRight, true)) restored++;
            if (goLeft != null)
            {
                // Re-read after the right-hand equip, so a weapon just restored there counts.
                GameObject rightNow = pickup.sync___get_value_hasObjectInHand() ? pickup.sync___get_value_objInHand() : null;
                Weapon rightWeapon = rightNow != null ? rightNow.GetComponent<Weapon>() : null;
                bool rightTwoHanded = rightWeapon != null && rightWeapon.requireBothHands;

                // No left weapon is added when the right weapon needs both hands, when the left
                // hand already holds something, or while Reloading.ReloadBalance.Active is set.
                if (!Reloading.ReloadBalance.Active && !rightTwoHanded && !pickup.sync___get_value_hasObjectInLeftHand()
                    && Equip(pickup, goLeft, false)) restored++;
            }

            DeathmatchPlugin.Log?.LogInfo(
                $"[Loadout] restored {restored} weapon(s): right='{wantRight}' left='{wantLeft}'");
            _restore = null;
        }

        // -- Request (local) --------------------------------------------------

        /// Ordered, sanitized (right hand first) list of what to hand back.
        private static void BuildRequest(out string right, out string left)
        {
            // The first restorable weapon goes to the right hand and the second to the left.
            // Example: right death weapon excluded and left a known prefab P gives right='P',
            // left=''.
            List<string> list = new List<string>(2);
            if (LoadoutRules.IsRestorable(_deathRight, _deathRightClass))
                list.Add(_deathRight);
            if (LoadoutRules.IsRestorable(_deathLeft, _deathLeftClass))
                list.Add(_deathLeft);

            // The default weapon is used only when neither death weapon qualifies and only if it
            // names a known prefab; it then goes to the right hand.
            if (list.Count == 0)
            {
                string fallback = LoadoutRules.DefaultWeapon;
                if (fallback.Length > 0)
                {
                    if (LoadoutRules.IsKnownWeapon(fallback)) list.Add(fallback);
                    else DeathmatchPlugin.Log?.LogWarning($"[Loadout] default weapon '{fallback}' is not a known weapon prefab");
                }
            }

            right = list.Count > 0 ? list[0] : "";
            left = list.Count > 1 ? list[1] : "";
        }

        // -- Client object ready ----------------------------------------------

        /// The spawned client object once its grips are bound. Null while
        /// still not ready.
        private static GameObject ResolveReady(int objectId)
        {
            if (!TryFindSpawned(objectId, out NetworkObject nob) || nob == null) return null;
            GameObject go = nob.gameObject;
            ItemBehaviour ib = go.GetComponent<ItemBehaviour>();
            // Both grips are required because Equip sets the IK targets from them.
            if (ib == null || ib.gripRight == null || ib.gripLeft == null) return null;
            return go;
        }

        /// A spawned network object by id, looked up on the server first and
        /// then on the client.
        private static bool TryFindSpawned(int objectId, out NetworkObject nob)
        {
            nob = null;
            // Negative ids stand for no weapon. On a host both managers may be active, and the
            // server table is tried first; lookup exceptions are reported as not found.
            if (objectId < 0) return false;
            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm == null) return false;
            try
            {
                if (nm.IsServer && nm.ServerManager != null
                    && nm.ServerManager.Objects.Spawned.TryGetValue(objectId, out nob) && nob != null)
                    return true;
                if (nm.IsClient && nm.ClientManager != null
                    && nm.ClientManager.Objects.Spawned.TryGetValue(objectId, out nob) && nob != null)
                    return true;
            }
            catch { }
            nob = null;
            return false;
        }

        // -- Internals --------------------------------------------------------

        private static bool Equip(PlayerPickup pickup, GameObject go, bool rightHand)
        {
            try
            {
                ItemBehaviour ib = go.GetComponent<ItemBehaviour>();
                Weapon w = go.GetComponent<Weapon>();
                Camera cam = _fiCam.GetValue(pickup) as Camera;
                if (ib == null || w == null || cam == null) return false;

                if (rightHand)
                {
                    // Two-handed weapons use the both-hands slot array; the slot index is the
                    // item's camChildIndex, falling back to 0 when out of range.
                    Transform t = Slot(w.requireBothHands ? pickup.pickupPositionBothHand : pickup.pickupPositionRightHand,
                        ib.camChildIndex);
                    if (t == null) return false;

                    PlayPickupSound(pickup);
                    pickup.sync___set_value_objInHand(go, true);
                    pickup.sync___set_value_hasObjectInHand(true, true);
                    // The final bool argument is true for the right hand here and false in the
                    // left-hand branch.
                    _miSetObjectInHandServer.Invoke(pickup,
                        new object[] { go, t.position, t.rotation, cam.gameObject, true });
                    pickup.SetRightIKTarget(ib.gripRight);
                    // A two-handed weapon also takes the left IK target from its left grip.
                    if (w.requireBothHands)
                        pickup.SetLeftIKTarget(ib.gripLeft);
                }
                else
                {
                    Transform t = Slot(pickup.pickupPositionLeftHand, ib.camChildIndexLeftHand);
                    if (t == null) return false;

                    PlayPickupSound(pickup);

                    _miSetObjectInHandServer.Invoke(pickup,
                        new object[] { go, t.position, t.rotation, cam.gameObject, false });
                    pickup.sync___set_value_objInLeftHand(go, true);
                    pickup.sync___set_value_hasObjectInLeftHand(true, true);
                    pickup.SetLeftIKTarget(ib.gripLeft);
                }

                ib.dispenserStart = false;

                RigBuild(pickup);

                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions from the invoked method in
                // TargetInvocationException, so the inner exception is logged when present.
                Exception cause = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                DeathmatchPlugin.Log?.LogWarning(
                    $"[Loadout] equip failed: {cause.GetType().Name} - {cause.Message}");
                return false;
            }
        }

        private static Transform Slot(Transform[] slots, int index)
        {
            // Example: with 3 slots, index 5 or -1 maps to slot 0; a null or empty array yields
            // null.
            if (slots == null || slots.Length == 0) return null;
            if (index < 0 || index >= slots.Length) index = 0;
            return slots[index];
        }

        /// Calls Build() on the pickup's RigBuilder, found through reflection.
        private static void RigBuild(PlayerPickup pickup)
        {
            try
            {
                object rb = _fiRigBuilder != null ? _fiRigBuilder.GetValue(pickup) : null;
                if (rb == null) return;
                // A parameterless Build is looked up on the runtime type; a missing method or any
                // exception is ignored.
                MethodInfo mi = rb.GetType().GetMethod("Build", Type.EmptyTypes);
                if (mi != null) mi.Invoke(rb, null);
            }
            catch { }
        }

        private static void PlayPickupSound(PlayerPickup pickup)
        {
            try
            {
                // Plays through SoundManager only if the clip field exists and is set; failures
                // are ignored so the equip continues.
                AudioClip clip = _fiPickupClip != null ? _fiPickupClip.GetValue(pickup) as AudioClip : null;
                if (clip != null && SoundManager.Instance != null)
                    SoundManager.Instance.PlaySound(clip);
            }
            catch { }
        }

        // -- Validity predicates ----------------------------------------------

        private static bool IsCurrentRestoreBody(GameObject body, string scene)
        {
            // Checked at every stage of RestoreRoutine: mode active, match not over, restore still
            // enabled, the same scene as at the start, the body alive, and the lookup for the
            // local player still returning this exact body.
            return ScoreKeeper.ModeActiveLocally()
                && !ScoreKeeper.MatchOver
                && LoadoutRules.RestoreEnabled
                && scene == SceneManager.GetActiveScene().name
                && IsAlive(body)
                && PlayerLookup.FindBody(PlayerLookup.LocalPlayerId) == body;
        }

        private static bool IsAlive(GameObject body)
        {
            // A missing or inactive body, or one without PlayerHealth, counts as not alive.
            if (body == null || !body.activeInHierarchy) return false;

            PlayerHealth ph = body.GetComponent<PlayerHealth>();
            if (ph == null) return false;
            // Alive needs health above zero and the killed flag clear.
            return ph.sync___get_value_health() > 0f && !ph.sync___get_value_isKilled();
        }

        private static bool IsDead(PlayerPickup pickup)
        {
            // PlayerHealth is searched on the pickup and its parents; without one the result is
            // false, so OnHandDropping treats the drop as a hand switch.
            PlayerHealth ph = pickup != null ? pickup.GetComponentInParent<PlayerHealth>() : null;
            return ph != null && (ph.sync___get_value_health() <= 0f || ph.sync___get_value_isKilled());
        }
    }
}
