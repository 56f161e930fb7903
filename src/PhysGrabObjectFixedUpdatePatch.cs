using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace CarryDeadFriends
{
    /// To add the CarrySync on PhysGrabObject "FixedUpdate" objects with Player Death Head.
    [HarmonyPatch(typeof(PhysGrabObject), "FixedUpdate")]
    public class PhysGrabObjectFixedUpdatePatch
    {
        /// <summary>
        /// Runs every physics step for every grab object; the CarrySync check first makes each
        /// later call a single lookup once the component is present.
        /// </summary>
        [HarmonyPrefix]
        public static void FixedUpdatePrefix(PhysGrabObject __instance)
        {
            // Guard against null reference gameObject.
            if (__instance == null) return;

            // Make sure we don't run the check when the CarrySync component is already added.
            if (__instance.GetComponent<CarrySync>() != null) return;

            // Check that the object is a Death Head.
            PlayerDeathHead head = __instance.GetComponent<PlayerDeathHead>();
            // Only objects with a PlayerDeathHead get CarrySync; others are checked again on every
            // step.
            if (head != null)
            {
                // Add CarrySync to the player death head so it can be carried.
                __instance.gameObject.AddComponent<CarrySync>();
            }
        }
    }
}
