/*
 * Turns the local player's key presses into carry actions: E starts carrying the dead head it is
 * grabbing, Z tries to drop that head back into a grab, and a carried head is re-pinned every late
 * frame.
 */
using UnityEngine;

namespace CarryDeadFriends
{
    public class PlayerCarryController : MonoBehaviour
    {
        private PlayerAvatar localPlayer;

        void Start()
        {
            localPlayer = GetComponent<PlayerAvatar>();
        }

        void Update()
        {
            if (localPlayer != null && CarryManager.GetIsLocal(localPlayer))
            {
                if (Input.GetKeyDown(KeyCode.E))
                {
                    CarryManager.TryEquipHeadFromGrab(localPlayer);
                }

                if (Input.GetKeyDown(KeyCode.Z))
                {
                    CarryManager.ReturnHeadToGrab(localPlayer);
                }
            }
        }

        /// <summary>
        /// LateUpdate runs after animation, so the head's pose on the bone is reset after the bone
        /// has moved for this frame.
        /// </summary>
        void LateUpdate()
        {
            if (localPlayer != null && CarryManager.GetIsLocal(localPlayer))
            {
                if (CarryManager.CarriedHead != null)
                {
                    CarryManager.UpdateHeadTransform();
                }
            }
        }
    }
}
