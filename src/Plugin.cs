/*
 * Loads the mod's Harmony patches and lets a player carry a dead player's head on their body.
 * CarryManager reads game fields by reflection, finds the dead head the local player is grabbing,
 * parents it to a chest-like bone with physics, colliders and transform sync off, and keeps static
 * state for the one carried head. CarrySync, found or added on the head, keeps what undoing the
 * carry needs and takes the Photon RPCs by which the carrier makes other clients apply or undo the
 * same. A drop places the head before the camera and, if a ray hits it there, puts it back in the
 * player's grab.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Photon.Pun;
using System;
using System.Reflection;
using BepInEx.Logging;

namespace CarryDeadFriends
{
    [BepInPlugin("talvefen.carrydeadfriends", "Carry Dead Friends", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared logger for the other classes here; it is set in Awake, so it stays null until the
        /// plugin has loaded.
        /// </summary>
        public static ManualLogSource Log;

        void Awake()
        {
            Log = Logger; 
            // A failure while patching is logged instead of escaping Awake.
            try
            {
                var harmony = new Harmony("talvefen.carrydeadfriends");
                harmony.PatchAll();
                Log.LogInfo("[CarryDeadFriends] Loaded fine.");
            }
            catch (Exception e)
            {
                Log.LogError($"[CarryDeadFriends] Patch error: {e}");
            }
        }
    }

    /// <summary>
    /// Per-head carry state: the parent and interpolation to restore, the bone used, and a flag
    /// that the delayed coroutines check so they don't undo a newer carry.
    /// </summary>
    public class CarrySync : MonoBehaviour
    {
        internal PlayerDeathHead head;
        internal PhysGrabObject physObj;

        internal Transform originalParent;
        internal Transform targetBone;

        /// <summary>
        /// Set by ApplyCarryVisuals and cleared by RemoveCarryVisuals; it makes RemoveCarryVisuals
        /// act once per carry and stops ReenablePTVAfterDelay from turning sync back on while the
        /// head is carried.
        /// </summary>
        internal bool isBeingCarried = false;

        /// <summary>
        /// Saved by ApplyCarryVisuals before it sets interpolation to None, and written back by
        /// RemoveCarryVisuals.
        /// </summary>
        internal RigidbodyInterpolation originalInterpolation;

        /// <summary>
        /// Handle of the pending collision restore, kept so a later call can stop the old timer
        /// before starting its own.
        /// </summary>
        Coroutine reenableCollisionRoutine;

        /// <summary>
        /// Caches the head and grab components on the same object; both RPC handlers return early
        /// when either one is missing.
        /// </summary>
        void Awake()
        {
            head = GetComponent<PlayerDeathHead>();
            physObj = GetComponent<PhysGrabObject>();
        }

        /// <summary>
        /// Runs on other clients when a head is picked up: the view ID names the carrier, whose
        /// avatar is looked up so the head can hang on that avatar's bone on this client too.
        /// </summary>
        [PunRPC]
        public void CarryStartRPC(int carrierViewID)
        {
            var carrierView = PhotonView.Find(carrierViewID);
            var carrier = carrierView != null ? carrierView.GetComponent<PlayerAvatar>() : null;

            if (carrier == null || head == null || physObj == null)
            {
                Plugin.Log.LogWarning("[CarryDeadFriends] CarryStartRPC missing carrier/head/physObj.");
                return;
            }
            
            CarryManager.ApplyCarryVisuals(this, carrier, head, physObj);
        }

        /// <summary>
        /// Undoes the carry on other clients; RemoveCarryVisuals does nothing when this client
        /// never applied one.
        /// </summary>
        [PunRPC]
        public void CarryEndRPC()
        {
            if (head == null || physObj == null)
            {
                return;
            }
            
            CarryManager.RemoveCarryVisuals(this, head, physObj);
        }

        /// <summary>
        /// Sent to the master client on a drop when the carrier doesn't own the head's view;
        /// setting the rigidbody as well as the transform makes the next physics step start from
        /// the drop point.
        /// </summary>
        [PunRPC]
        public void SyncHeadPositionRPC(Vector3 pos, Quaternion rot)
        {
            transform.position = pos;
            transform.rotation = rot;

            if (physObj != null && physObj.rb != null)
            {
                physObj.rb.position = pos;
                physObj.rb.rotation = rot;
            }
        }


        
        /// <summary>
        /// Makes every collider under the head ignore every collider under the player, then starts
        /// a timer that undoes this after duration seconds. With 2 head colliders and 10 player
        /// colliders, 20 pairs are ignored.
        /// </summary>
        public void IgnoreCollisionWithPlayerTemporarily(PlayerAvatar player, float duration)
        {
            if (player == null)
            {
                Plugin.Log.LogWarning("[CarryDeadFriends] player null, skipping ignore collision.");
                return;
            }
            
            var headColliders = GetComponentsInChildren<Collider>();
            var playerColliders = player.GetComponentsInChildren<Collider>();

            foreach (var hc in headColliders)
            {
                foreach (var pc in playerColliders)
                {
                    if (hc != null && pc != null)
                    {
                        Physics.IgnoreCollision(hc, pc, true);
                    }
                }
            }
            
            // A call inside a running window stops the earlier timer, so the ignore lasts duration
            // seconds from the latest call.
            if (reenableCollisionRoutine != null)
            {
                StopCoroutine(reenableCollisionRoutine);
                reenableCollisionRoutine = null;
            }
            reenableCollisionRoutine = StartCoroutine(ReenableCollisionAfterDelay(headColliders, playerColliders, duration));
        }

        /// <summary>
        /// The transform view is switched off right after a drop so that stale network poses don't
        /// snap the head back while the new position spreads to other clients. A head that is
        /// carried again by then keeps it off.
        /// </summary>
        public System.Collections.IEnumerator ReenablePTVAfterDelay(PhotonTransformView ptv, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (ptv != null && !isBeingCarried)
            {
                ptv.enabled = true;
            }
        }

        /// <summary>
        /// Restores collisions for the collider arrays captured when the ignore began; colliders
        /// destroyed in the meantime compare equal to null under Unity's equality and are skipped.
        /// </summary>
        System.Collections.IEnumerator ReenableCollisionAfterDelay(Collider[] headColliders, Collider[] playerColliders, float duration)
        {
            yield return new WaitForSeconds(duration);
            foreach (var hc in headColliders)
            {
                foreach (var pc in playerColliders)
                {
                    if (hc != null && pc != null)
                    {
                        Physics.IgnoreCollision(hc, pc, false);
                    }
                }
            }
            // Cleared so a later call won't try to stop a coroutine that has already finished.
            reenableCollisionRoutine = null;
        }
    }

    /// <summary>
    /// Static carry logic shared by the input controller and the RPCs; CarriedHead and TargetBone
    /// describe the single head this client carries.
    /// </summary>
    public static class CarryManager
    {
        /// <summary>
        /// Each field handle is looked up once; when a lookup finds nothing, the handle is null and
        /// its accessor returns false or null instead of throwing.
        /// </summary>
        static readonly FieldInfo IsDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        
        public static bool GetIsDisabled(PlayerAvatar player)
        {
            if (player == null || IsDisabledField == null) return false;
            object val = IsDisabledField.GetValue(player);
            return val is bool b && b;
        }

        /// <summary>
        /// Calls OverrideGrabForceZero every frame until the summed frame times reach duration. At
        /// 60 frames a second and a duration of 1, that is about 60 calls. The loop keeps running
        /// if the object is destroyed and only skips the call.
        /// </summary>
        static System.Collections.IEnumerator SuppressGrabForceTemporarily(CarrySync sync, PhysGrabObject physObj, float duration)
        {
            float elapsed = 0;
            while (elapsed < duration)
            {
                if (physObj != null)
                {
                    physObj.OverrideGrabForceZero();
                }
                elapsed += Time.deltaTime;
                yield return null; 
            }
        }

        static readonly FieldInfo IsLocalField = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        static readonly FieldInfo DeathHeadField = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
        static readonly FieldInfo PhysGrabObjectField = AccessTools.Field(typeof(PlayerDeathHead), "physGrabObject");
        static readonly FieldInfo LastPlayerGrabbingField = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
        static readonly FieldInfo FrozenTimerField = AccessTools.Field(typeof(PhysGrabObject), "frozenTimer");
        static readonly FieldInfo FrozenField = AccessTools.Field(typeof(PhysGrabObject), "frozen");
        static readonly FieldInfo HeldByLocalPlayerField = AccessTools.Field(typeof(PhysGrabObject), "heldByLocalPlayer");

        public static bool GetIsLocal(PlayerAvatar player)
        {
            if (player == null || IsLocalField == null) return false;
            object val = IsLocalField.GetValue(player);
            return val is bool b && b;
        }

        /// <summary>
        /// Scans the game's player list for the avatar whose isLocal field is true; returns null
        /// when the list is missing or nothing matches.
        /// </summary>
        public static PlayerAvatar GetLocalPlayer()
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            if (players == null) return null;
            foreach (var p in players)
            {
                if (p != null && GetIsLocal(p))
                {
                    return p;
                }
            }
            return null;
        }

        public static PlayerDeathHead GetPlayerDeathHead(PlayerAvatar player)
        {
            if (player == null || DeathHeadField == null) return null;
            return DeathHeadField.GetValue(player) as PlayerDeathHead;
        }

        public static PhysGrabObject GetPhysGrabObject(PlayerDeathHead head)
        {
            if (head == null || PhysGrabObjectField == null) return null;
            return PhysGrabObjectField.GetValue(head) as PhysGrabObject;
        }

        public static PlayerAvatar GetLastPlayerGrabbing(PhysGrabObject physObj)
        {
            if (physObj == null || LastPlayerGrabbingField == null) return null;
            return LastPlayerGrabbingField.GetValue(physObj) as PlayerAvatar;
        }

        public static bool GetHeldByLocalPlayer(PhysGrabObject physObj)
        {
            if (physObj == null || HeldByLocalPlayerField == null) return false;
            object val = HeldByLocalPlayerField.GetValue(physObj);
            return val is bool b && b;
        }

        public static void SetFrozen(PhysGrabObject physObj, bool state)
        {
            if (physObj == null || FrozenField == null) return;
            FrozenField.SetValue(physObj, state);
        }

        public static void SetFrozenTimer(PhysGrabObject physObj, float value)
        {
            if (physObj == null || FrozenTimerField == null) return;
            FrozenTimerField.SetValue(physObj, value);
        }

        
        /// <summary>
        /// Takes the first transform under the avatar's visuals, in GetComponentsInChildren order,
        /// whose lower-cased name contains chest, spine, torso or body. That order starts with the
        /// visuals' own transform, so its name is tested first. With no visuals or no match, it
        /// falls back to the avatar's own transform.
        /// </summary>
        private static Transform FindCarryBone(PlayerAvatar avatar)
        {
            Transform target = null;

            if (avatar.playerAvatarVisuals != null)
            {
                var bones = avatar.playerAvatarVisuals.GetComponentsInChildren<Transform>();

                foreach (var bone in bones)
                {
                    string name = bone.name.ToLower();

                    if (name.Contains("chest") || name.Contains("spine") || name.Contains("torso") || name.Contains("body"))
                    {
                        target = bone;
                        break;
                    }
                }
            }

            if (target == null)
            {
                target = avatar.transform;
            }

            return target;
        }

        static readonly MethodInfo StartGrabbingPhysObjectMethod = AccessTools.Method(typeof(PhysGrabber), "StartGrabbingPhysObject");
        static readonly FieldInfo GrabberMaskField = AccessTools.Field(typeof(PhysGrabber), "mask");
        static readonly FieldInfo ToggleGrabField = AccessTools.Field(typeof(PhysGrabber), "toggleGrab");

        /// <summary>
        /// Sets the head's pose relative to its new parent: 1.4 along local Y on the avatar root
        /// (the FindCarryBone fallback) or 0.65 on a matched bone, 0.35 back along local Z in both
        /// cases, and turned -90 degrees about X. Local scale is reset to one, so the head takes on
        /// the bone's scale.
        /// </summary>
        private static void PositionHeadOnBone(Transform headTransform, Transform bone)
        {
            headTransform.localScale = Vector3.one;

            if (bone == bone.root || bone.name.Contains("Player Avatar"))
            {
                headTransform.localPosition = new Vector3(0f, 1.4f, -0.35f);
            }
            else
            {
                headTransform.localPosition = new Vector3(0f, 0.65f, -0.35f);
            }

            var flat = Quaternion.Euler(-90f, 0f, 0f);
            flat.Normalize();
            headTransform.localRotation = flat;
        }


        /// <summary>
        /// Used both by the carrier and by CarryStartRPC on other clients. It clears the grabbed
        /// flags and grabber list, makes the body kinematic with no gravity or interpolation,
        /// freezes it, disables its colliders, parents it to the carrier's bone, and stops the
        /// transform view. It returns the chosen bone so the carrier can keep re-pinning to it.
        /// </summary>
        public static Transform ApplyCarryVisuals(CarrySync sync, PlayerAvatar carrier, PlayerDeathHead head, PhysGrabObject physObj)
        {
            // This must be read before SetParent below, or the bone would be saved as the parent
            // to return to.
            sync.originalParent = head.transform.parent;
            sync.isBeingCarried = true;

         
            physObj.grabbed = false;
            physObj.grabbedLocal = false;

            if (HeldByLocalPlayerField != null)
                HeldByLocalPlayerField.SetValue(physObj, false);

            if (physObj.playerGrabbing != null)
            {
                physObj.playerGrabbing.Clear();
            }

            if (physObj.rb != null)
            {
                physObj.rb.velocity = Vector3.zero;
                physObj.rb.angularVelocity = Vector3.zero;
                physObj.rb.isKinematic = true;
                physObj.rb.useGravity = false;
                sync.originalInterpolation = physObj.rb.interpolation;
                physObj.rb.interpolation = RigidbodyInterpolation.None;
            }

            SetFrozen(physObj, true);

            // RemoveCarryVisuals turns every collider under the head back on.
            var headColliders = head.GetComponentsInChildren<Collider>();
            foreach (var col in headColliders)
            {
                col.enabled = false;
            }

            Transform bone = FindCarryBone(carrier);
            sync.targetBone = bone;

            head.transform.SetParent(bone);
            PositionHeadOnBone(head.transform, bone);

            // While enabled, the transform view would apply network poses over the local bone
            // pose.
            var ptv = head.GetComponent<PhotonTransformView>();
            if (ptv != null)
            {
                ptv.enabled = false;
            }

            return bone;
        }

        /// <summary>
        /// Undoes ApplyCarryVisuals: restores the saved parent, unfreezes with a zero timer, makes
        /// the body dynamic with gravity, zero velocity and its saved interpolation, and turns the
        /// colliders and transform view back on. The isBeingCarried check makes a second call, or a
        /// CarryEndRPC for a head never carried here, do nothing. SetParent keeps the world pose,
        /// so the head stays where it hung until it is moved.
        /// </summary>
        public static void RemoveCarryVisuals(CarrySync sync, PlayerDeathHead head, PhysGrabObject physObj)
        {
            if (!sync.isBeingCarried) return;
            sync.isBeingCarried = false;

            head.transform.SetParent(sync.originalParent);

            SetFrozen(physObj, false);
            SetFrozenTimer(physObj, 0f);

            if (physObj.rb != null)
            {
                physObj.rb.isKinematic = false;
                physObj.rb.useGravity = true;
                physObj.rb.velocity = Vector3.zero;
                physObj.rb.angularVelocity = Vector3.zero;

                physObj.rb.interpolation = sync.originalInterpolation;
            }

            var headColliders = head.GetComponentsInChildren<Collider>();
            foreach (var col in headColliders)
            {
                col.enabled = true;
            }

            var ptv = head.GetComponent<PhotonTransformView>();
            if (ptv != null)
            {
                ptv.enabled = true;
            }
        }
    

    

        /// <summary>
        /// Set by PickUpHead and cleared when a drop ends in a grab; TryEquipHeadFromGrab refuses
        /// to start a carry while CarriedHead is set.
        /// </summary>
        public static PlayerDeathHead CarriedHead = null;
        public static Transform TargetBone = null;

        /// <summary>
        /// Looks only at disabled players' heads. A head counts as the local player's when
        /// grabbedLocal or heldByLocalPlayer is set, or when grabbed is set and either
        /// lastPlayerGrabbing is the local player or one of the local player's PhysGrabbers is in
        /// playerGrabbing. For example, grabbed true with another lastPlayerGrabbing still matches
        /// if a local grabber is in the list. The first match in list order wins.
        /// </summary>
        public static PlayerDeathHead GetCurrentlyGrabbedDeadHead(PlayerAvatar localPlayer)
        {
            List<PlayerAvatar> allPlayers = SemiFunc.PlayerGetList();
            if (allPlayers == null) return null;

            foreach (var p in allPlayers)
            {
                if (p == null) continue;

                if (GetIsDisabled(p)) 
                {
                    var head = GetPlayerDeathHead(p);
                    if (head == null) continue;

                    var physObj = GetPhysGrabObject(head);
                    if (physObj == null) continue;

                    bool heldByLocal = GetHeldByLocalPlayer(physObj);
                    bool grabbedLocal = physObj.grabbedLocal || heldByLocal;
                    bool grabbedFlag = physObj.grabbed;
                    PlayerAvatar lastGrabber = GetLastPlayerGrabbing(physObj);

                    bool grabbedByMe = (lastGrabber == localPlayer);

                    if (!grabbedByMe && physObj.playerGrabbing != null)
                    {
                        var myGrabbers = localPlayer.GetComponentsInChildren<PhysGrabber>();
                        foreach (var grabber in myGrabbers)
                        {
                            if (physObj.playerGrabbing.Contains(grabber))
                            {
                                grabbedByMe = true;
                                break;
                            }
                        }
                    }
                    
                    if (grabbedLocal || (grabbedFlag && grabbedByMe))
                    {
                        return head;
                    }
                }
            }

            return null;
        }

        public static void TryEquipHeadFromGrab(PlayerAvatar localPlayer)
        {
            if (CarriedHead != null) 
            {
                return;
            }

            var head = GetCurrentlyGrabbedDeadHead(localPlayer);
            if (head == null) 
            {
                return;
            }

            
            PickUpHead(localPlayer, head);
        }

        /// <summary>
        /// Reuses an existing CarrySync so a head never gets a second one.
        /// </summary>
        static CarrySync EnsureCarrySync(PlayerDeathHead head)
        {
            var sync = head.GetComponent<CarrySync>();
            if (sync == null)
            {
                sync = head.gameObject.AddComponent<CarrySync>();
            }
            return sync;
        }

        /// <summary>
        /// Applies the carry locally first, records the static state, then asks other clients to do
        /// the same using the carrier's view ID; a head without a PhotonView is carried only on
        /// this client.
        /// </summary>
        private static void PickUpHead(PlayerAvatar localPlayer, PlayerDeathHead head)
        {
            var physObj = GetPhysGrabObject(head);
            if (physObj == null)
            {
                Plugin.Log.LogError("[CarryDeadFriends] No PhysGrabObject on head, aborting pickup.");
                return;
            }

            var sync = EnsureCarrySync(head);
            
            Transform bone = ApplyCarryVisuals(sync, localPlayer, head, physObj);

            CarriedHead = head;
            TargetBone = bone;

            var view = head.GetComponent<PhotonView>();
            if (view != null)
            {
                view.RPC("CarryStartRPC", RpcTarget.Others, localPlayer.photonView.ViewID);
            }
            else
            {
                Plugin.Log.LogWarning("[CarryDeadFriends] Head has no PhotonView, can't sync to others.");
            }
        }

        /// <summary>
        /// Called from LateUpdate; it sets the local pose again each frame, so anything that moved
        /// the head relative to the bone is undone.
        /// </summary>
        public static void UpdateHeadTransform()
        {
            if (CarriedHead != null && TargetBone != null)
            {
                PositionHeadOnBone(CarriedHead.transform, TargetBone);
            }
        }

        /// <summary>
        /// Drops the carried head in front of the camera and tries to put it straight into the
        /// local grabber. The cast runs along the camera's forward, up to the smaller of grab range
        /// and 2. A hit at 1.5 places the head at 1.35, and any hit closer than 0.75 still places
        /// it at 0.6. After the carry is removed, a second ray decides: if it hits this head, the
        /// grabber starts grabbing it; otherwise the head is carried again.
        /// </summary>
        public static void ReturnHeadToGrab(PlayerAvatar localPlayer)
        {
            if (CarriedHead == null)
            {
                return;
            }

            var view = CarriedHead.GetComponent<PhotonView>();
            var physObj = GetPhysGrabObject(CarriedHead);
            var physGrabber = localPlayer.physGrabber;
            var syncComp = CarriedHead.GetComponent<CarrySync>();

            if (physGrabber == null || physObj == null || syncComp == null || StartGrabbingPhysObjectMethod == null || GrabberMaskField == null)
            {
                Plugin.Log.LogError("[CarryDeadFriends] Missing a reference, can't return to grab.");
                return;
            }

            var cam = localPlayer.localCamera.GetOverrideTransform();
            LayerMask mask = (LayerMask)GrabberMaskField.GetValue(physGrabber);
            float maxDist = Mathf.Min(physGrabber.grabRange, 2.0f);

            Vector3 origin = cam.position;
            Vector3 direction = cam.forward;
            float distance = maxDist;

            if (Physics.Raycast(origin, direction, out RaycastHit camHit, maxDist, mask, QueryTriggerInteraction.Ignore))
            {
                distance = Mathf.Max(0.6f, camHit.distance - 0.15f);
            }

            Vector3 dropPos = origin + direction * distance;

            // When another client owns the head's view, the master client is sent the drop point
            // so its copy moves there too.
            if (view != null && !view.IsMine)
            {
                view.RPC("SyncHeadPositionRPC", RpcTarget.MasterClient, dropPos, Quaternion.identity);
            }

            RemoveCarryVisuals(syncComp, CarriedHead, physObj);

            // The view that RemoveCarryVisuals turned back on is switched off again for 0.2
            // seconds when another client owns it.
            if (view != null && !view.IsMine)
            {
                var ptv = CarriedHead.GetComponent<PhotonTransformView>();
                if (ptv != null)
                {
                    ptv.enabled = false;
                    syncComp.StartCoroutine(syncComp.ReenablePTVAfterDelay(ptv, 0.2f));
                }
            }

            if (view != null)
            {
                view.RPC("CarryEndRPC", RpcTarget.Others);
            }

            // The body is kept kinematic so the head stays at the drop point while the ray below
            // tests it.
            if (physObj.rb != null)
            {
                physObj.rb.isKinematic = true;
                physObj.rb.velocity = Vector3.zero;
                physObj.rb.angularVelocity = Vector3.zero;
            }

            CarriedHead.transform.position = dropPos;
            CarriedHead.transform.rotation = Quaternion.identity;

            // Pushes the moved transform into the physics scene now, so the raycast below finds
            // the head at the drop point and not where it hung.
            Physics.SyncTransforms();

            // The ray reaches 0.5 past the drop distance so it can reach the head placed there;
            // the grab goes ahead only if the hit object's PhysGrabObject is this head's.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, distance + 0.5f, mask, QueryTriggerInteraction.Ignore))
            {
                var candidatePhys = hit.transform.GetComponent<PhysGrabObject>();
                if (candidatePhys == physObj)
                {
                    if (physObj.rb != null)
                    {
                        physObj.rb.isKinematic = false;
                    }
                    
                    // Hands the hit and the object to the grabber's own start-grab method with the
                    // body dynamic again, then sets the grabber's toggleGrab field to true.
                    StartGrabbingPhysObjectMethod.Invoke(physGrabber, new object[] { hit, candidatePhys });

                    if (ToggleGrabField != null)
                    {
                        ToggleGrabField.SetValue(physGrabber, true);
                    }

                    
                    // The regrabbed head ignores the player's colliders for 3 seconds and has its
                    // grab force zeroed for the first second.
                    syncComp.IgnoreCollisionWithPlayerTemporarily(localPlayer, 3.0f);
                    
                    syncComp.StartCoroutine(SuppressGrabForceTemporarily(syncComp, physObj, 1.0f));

                    // Clearing the static state ends the carry, so LateUpdate stops re-pinning and
                    // E can start a new carry.
                    CarriedHead = null;
                    TargetBone = null;

                    return;
                }
            }

            // The ray did not hit this head, so it is carried again by the same player, and other
            // clients, already sent CarryEndRPC, are told to apply the carry again.
            TargetBone = ApplyCarryVisuals(syncComp, localPlayer, CarriedHead, physObj);

            if (view != null)
            {
                view.RPC("CarryStartRPC", RpcTarget.Others, localPlayer.photonView.ViewID);
            }
        }
    }
}
