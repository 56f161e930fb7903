// Stand-in for the game's own classes that the plug-in patches and reads: the players, the grab,
// the dead player's head, the HUD and the rooms. They hold the game's state; the host sets it.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public bool isDisabled;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public PhotonView photonView;

    void Start()
    {
    }
}

/// <summary>
/// Holds the avatar's bone hierarchy.
/// </summary>
public class PlayerAvatarVisuals : MonoBehaviour
{
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public bool grabbedLocal;
    public bool heldByLocalPlayer;
    public bool frozen;
    public float frozenTimer;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;

    /// <summary>
    /// Set while the grab pulls with no force this frame.
    /// </summary>
    public bool grabForceZero;

    public void OverrideGrabForceZero() => grabForceZero = true;

    /// <summary>
    /// The game's grab pull would run here; the stand-in has no forces and only ends the override.
    /// </summary>
    void FixedUpdate()
    {
        grabForceZero = false;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public float grabRange;
    public LayerMask mask;
    public bool toggleGrab;

    /// <summary>
    /// The game's grab: the object is held by this grabber's player.
    /// </summary>
    public void StartGrabbingPhysObject(RaycastHit hit, PhysGrabObject physObject)
    {
        var player = GetComponent<PlayerAvatar>();
        physObject.grabbed = true;
        physObject.grabbedLocal = player.isLocal;
        physObject.heldByLocalPlayer = player.isLocal;
        physObject.playerGrabbing.Add(this);
        physObject.lastPlayerGrabbing = player;
    }
}

public class GoalUI : MonoBehaviour
{
    public TextMeshProUGUI Text;

    void Update()
    {
    }
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inExtractionPoint;
}

public class RoomVolume : MonoBehaviour
{
    public Module Module;
    public bool Extraction;
}

public class Module : MonoBehaviour
{
}

public static class SemiFunc
{
    /// <summary>
    /// The players in the level.
    /// </summary>
    public static List<PlayerAvatar> PlayerGetList() => new List<PlayerAvatar>(Object.FindObjectsOfType<PlayerAvatar>());
}
