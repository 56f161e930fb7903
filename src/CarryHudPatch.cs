using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Photon.Pun;

namespace CarryDeadFriends
{
    /// Gets the game HUD text (GoalUI) to populate its content to draw our custom UI there.
    [HarmonyPatch(typeof(GoalUI))]
    public class CarryHudPatch
    {
        /// <summary>
        /// Static, so the beep fires once per entry into extraction; it is cleared only when a
        /// frame runs outside extraction while a head is carried.
        /// </summary>
        private static bool hasPlayedReminderThisVisit = false;
        private const string HudText = "Carrying Dead Friend";
        private const string HudColorHex = "#ff9600";
        private const float HudFontSizeNormal = 20f;
        private const float HudFontSizePulseMax = 24f;
        private const float HudPulseSpeed = 6f;
        private const float HudOffsetBottom = 1f;
        private const float HudOffsetRight = 30f;

        /// <summary>
        /// Created once, lazily, from the first GoalUI Update; if CreateHud fails it is retried
        /// every frame.
        /// </summary>
        private static TextMeshProUGUI hudInstance;
        private static RoomVolumeCheck cachedRoomVolumeCheck;
        private static PlayerAvatar cachedPlayerForRoomCheck;
        private static readonly FieldInfo InExtractionPointField = AccessTools.Field(typeof(RoomVolumeCheck), "inExtractionPoint");
        private static AudioClip beepClip;

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(ref TextMeshProUGUI ___Text)
        {
            // Make sure the HUD text exists.
            if (hudInstance == null)
            {
                CreateHud(___Text);
                // CreateHud leaves hudInstance null when the source text has no parent, so skip
                // this frame.
                if (hudInstance == null) return;
            }

            // Refresh the RoomVolumeCheck cache when needed
            UpdateRoomVolumeCheckCache();

            // Visibility follows CarriedHead every frame, so nothing else needs to hide the label
            // when the head is dropped.
            bool carried = CarryManager.CarriedHead != null;
            hudInstance.gameObject.SetActive(carried);

            // If we are not carrying any head ignore the rest of code
            if (!carried) return;

            // If we are carrying something, check that we are in extraction.
            bool inExtraction = IsLocalPlayerInExtractionRoom();

            // The extraction check and the pulse only run while carrying, so the reminder flag is
            // not reset while empty-handed.
            if (inExtraction)
            {
                // If we are in extraction make it blink.
                float pulse = Mathf.PingPong(Time.time * HudPulseSpeed, HudFontSizePulseMax - HudFontSizeNormal);
                // PingPong ranges over 0..4 (24 - 20), so the size swings between 20 and 24 and
                // completes a rise in 4/6 of a second.
                hudInstance.fontSize = HudFontSizeNormal + pulse;

                // Play a beep once when we enter the extraction
                // to remember to extract our teammate head.
                if (!hasPlayedReminderThisVisit)
                {
                    // Set before playing, so a failing beep is still not retried every frame.
                    hasPlayedReminderThisVisit = true;
                    PlayReminderBeep();
                }
            }
            else
            {
                // When we are not in extraction restore the font size and reset the reminder.
                hudInstance.fontSize = HudFontSizeNormal;
                hasPlayedReminderThisVisit = false;
            }
        }

        private static void UpdateRoomVolumeCheckCache()
        {
            var localPlayer = CarryManager.GetLocalPlayer();
            if (localPlayer == null) return;

            // Update RoomVolumeCheck cache
            if (cachedRoomVolumeCheck == null || cachedPlayerForRoomCheck != localPlayer)
            {
                // Re-looked up when the local player changes as well as when the component is
                // destroyed, since a stale reference would report the old avatar's rooms.
                cachedRoomVolumeCheck = localPlayer.GetComponentInChildren<RoomVolumeCheck>();
                cachedPlayerForRoomCheck = localPlayer;
                if (cachedRoomVolumeCheck == null)
                {
                    // Falls back to any RoomVolumeCheck in the scene, which may belong to another
                    // object.
                    cachedRoomVolumeCheck = UnityEngine.Object.FindObjectOfType<RoomVolumeCheck>();
                }
            }
        }

        /// <summary>
        /// Checks if the local player is currently in any Extraction area considering the current RoomVolumeCheck.
        /// </summary>
        private static bool IsLocalPlayerInExtractionRoom()
        {
            if (cachedRoomVolumeCheck == null) return false;

            List<RoomVolume> currentRooms = cachedRoomVolumeCheck.CurrentRooms;
            if (currentRooms == null || currentRooms.Count == 0) return false;

            Module module = null;
            foreach (RoomVolume rv in currentRooms)
            {
                if (rv != null && rv.Module != null)
                {
                    // Only the first room with a module is used; overlapping rooms from other
                    // modules are ignored.
                    module = rv.Module;
                    break;
                }
            }
            if (module == null) return false;

            // Search all in scene for extraction volumes in the same module.
            bool inExtraction = false;
            // Scans every RoomVolume in the scene each frame while carrying; the result is true if
            // any volume of the player's module is an extraction volume, not only the one the
            // player stands in.
            RoomVolume[] allRoomVolumes = UnityEngine.Object.FindObjectsOfType<RoomVolume>();
            foreach (RoomVolume rv in allRoomVolumes)
            {
                if (rv == null || rv.Module != module) continue;
                if (rv.Extraction)
                {
                    inExtraction = true;
                    break;
                }
            }

            return inExtraction;
        }

        private static void PlayReminderBeep()
        {
            var localPlayer = CarryManager.GetLocalPlayer();
            Vector3 pos = (localPlayer != null) ? localPlayer.transform.position : Vector3.zero;
            AudioSource.PlayClipAtPoint(GetBeepClip(), pos, 0.6f);
        }

        public static void TestPlayBeep(Vector3 position)
        {
            AudioSource.PlayClipAtPoint(GetBeepClip(), position, 0.6f);
        }

        private static AudioClip GetBeepClip()
        {
            if (beepClip != null) return beepClip;

            int sampleRate = 44100;
            float duration = 0.15f;
            // 44100 * 0.15 = 6615 samples, a 150 ms mono tone.
            int numSamples = Mathf.RoundToInt(sampleRate * duration);
            float[] samples = new float[numSamples];
            float freq = 880f;
            for (int i = 0; i < numSamples; i++)
            {
                // Amplitude 0.5 keeps the 880 Hz sine inside -0.5..0.5, away from clipping.
                samples[i] = Mathf.Sin(2f * Mathf.PI * freq * i / sampleRate) * 0.5f;
            }

            // Built once and cached; later calls return the same clip.
            beepClip = AudioClip.Create("CarryDeadFriends_Beep", numSamples, 1, sampleRate, false);
            beepClip.SetData(samples, 0);
            return beepClip;
        }

        /// <summary>
        /// Creates the HUD text instance to draw from the game HUD text `___Text`
        /// </summary>
        private static void CreateHud(TextMeshProUGUI sourceText)
        {
            Transform parent = sourceText.transform.parent;
            if (parent == null) return;

            GameObject hudObj = new GameObject("CarryDeadFriends_HUD", typeof(RectTransform));
            hudObj.transform.SetParent(parent, false);

            TextMeshProUGUI textComponent = hudObj.AddComponent<TextMeshProUGUI>();
            textComponent.font = sourceText.font;
            textComponent.fontSharedMaterial = sourceText.fontSharedMaterial;
            textComponent.fontSize = HudFontSizeNormal;
            textComponent.alignment = TextAlignmentOptions.BottomRight;
            // Colour comes from the rich-text tag, so the base colour stays white to avoid tinting
            // it.
            textComponent.text = "<color=" + HudColorHex + ">" + HudText + "</color>";
            textComponent.color = Color.white;
            // Not a raycast target, so the label never blocks clicks on the game UI.
            textComponent.raycastTarget = false;

            // Pin the text at the bottom right of the screen.
            RectTransform rect = textComponent.rectTransform;
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            // Anchor and pivot at the bottom right; the offset places it 30 units left of and 1
            // unit above that corner.
            rect.anchoredPosition = new Vector2(-HudOffsetRight, HudOffsetBottom);
            rect.sizeDelta = new Vector2(400f, 40f);
            rect.localScale = Vector3.one;

            // Starts hidden; the Update postfix shows it only while a head is carried.
            hudObj.SetActive(false);
            hudInstance = textComponent;
        }
    }
}
