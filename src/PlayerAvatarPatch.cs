using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace CarryDeadFriends
{
    /// To add PlayerCarryController to each PlayerAvatar on system Start.
    [HarmonyPatch(typeof(PlayerAvatar))]
    public class PlayerAvatarPatch
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void StartPostfix(PlayerAvatar __instance)
        {
            // Start may run more than once on the same avatar, so the controller is only added
            // when absent.
            if (__instance == null) return;

            // Add the carry controller if necessary.
            if (__instance.GetComponent<PlayerCarryController>() == null)
            {
                __instance.gameObject.AddComponent<PlayerCarryController>();
            }
        }
    }
}
