using Photon.Pun;
using TMPro;
using UnityEngine;

namespace CarryDeadFriends.Example
{
    /// <summary>
    /// The host's part. BepInEx starts the plug-in once; the game builds one level: the local
    /// player, a dead teammate whose head lies in front of them, a living teammate on another
    /// client, the GoalUI text under a canvas, and an extraction room and a plain one.
    /// </summary>
    public class Level
    {
        public const int HeadLayer = 16;

        public PlayerAvatar LocalPlayer, DeadPlayer, Friend;
        public PlayerDeathHead Head;
        public PhysGrabObject HeadPhys;
        public PhotonView HeadView;
        public Transform Canvas;
        public RoomVolume ExtractionRoom, PlainRoom;
        public RoomVolumeCheck RoomCheck;

        static bool pluginStarted;

        /// <summary>
        /// A new level replaces every object of the last one, then one frame runs.
        /// </summary>
        public static Level Load()
        {
            EngineLoop.DestroyAll();
            if (!pluginStarted)
            {
                // BepInEx's part: the plug-in's Awake applies the Harmony patches.
                pluginStarted = true;
                new GameObject("BepInEx_Manager", typeof(Plugin));
            }

            var level = new Level();
            level.LocalPlayer = Player("Player Avatar", Vector3.zero, 1, true);
            level.LocalPlayer.physGrabber = level.LocalPlayer.gameObject.AddComponent<PhysGrabber>();
            level.LocalPlayer.physGrabber.grabRange = 4f;
            level.LocalPlayer.physGrabber.mask = 1 << HeadLayer;
            level.LocalPlayer.localCamera = Child(level.LocalPlayer.transform, "Camera", new Vector3(0f, 1.6f, 0f)).AddComponent<PlayerLocalCamera>();
            level.RoomCheck = Child(level.LocalPlayer.transform, "Room Check", Vector3.zero).AddComponent<RoomVolumeCheck>();

            level.DeadPlayer = Player("Player Avatar (dead)", new Vector3(-3f, 0f, 4f), 2, false);
            level.DeadPlayer.isDisabled = true;
            var head = Child(new GameObject("Level").transform, "Death Head", new Vector3(0f, 0.2f, 1.5f));
            head.layer = HeadLayer;
            level.Head = level.DeadPlayer.playerDeathHead = head.AddComponent<PlayerDeathHead>();
            level.HeadPhys = level.Head.physGrabObject = head.AddComponent<PhysGrabObject>();
            level.HeadPhys.rb = head.AddComponent<Rigidbody>();
            level.HeadPhys.rb.interpolation = RigidbodyInterpolation.Interpolate;
            head.AddComponent<SphereCollider>().radius = 0.2f;
            // The head belongs to the dead teammate's client.
            level.HeadView = head.AddComponent<PhotonView>();
            level.HeadView.ViewID = 3;
            head.AddComponent<PhotonTransformView>();

            level.Friend = Player("Player Avatar (friend)", new Vector3(3f, 0f, 0f), 4, false);

            level.Canvas = new GameObject("Canvas", typeof(RectTransform)).transform;
            var goal = Child(level.Canvas, "Goal", Vector3.zero);
            goal.AddComponent<GoalUI>().Text = goal.AddComponent<TextMeshProUGUI>();

            level.ExtractionRoom = Room("Extraction Module", true);
            level.PlainRoom = Room("Hall Module", false);
            level.RoomCheck.CurrentRooms.Add(level.PlainRoom);
            EngineLoop.RunFrame();
            return level;
        }

        /// <summary>
        /// A player with a PhotonView, a body collider outside the grab mask and a small bone
        /// hierarchy whose first torso-like bone is the spine, with the chest under it.
        /// </summary>
        static PlayerAvatar Player(string name, Vector3 position, int viewID, bool isLocal)
        {
            var go = new GameObject(name, typeof(SphereCollider));
            go.transform.position = position;
            var player = go.AddComponent<PlayerAvatar>();
            player.isLocal = isLocal;
            player.photonView = go.AddComponent<PhotonView>();
            player.photonView.ViewID = viewID;
            player.photonView.IsMine = isLocal;
            player.playerAvatarVisuals = Child(go.transform, "Visuals", Vector3.zero).AddComponent<PlayerAvatarVisuals>();
            var hips = Child(player.playerAvatarVisuals.transform, "Hips", new Vector3(0f, 1f, 0f));
            var spine = Child(hips.transform, "Spine", new Vector3(0f, 0.3f, 0f));
            Child(spine.transform, "Chest", new Vector3(0f, 0.3f, 0f));
            return player;
        }

        static RoomVolume Room(string moduleName, bool extraction)
        {
            var module = new GameObject(moduleName).AddComponent<Module>();
            var room = Child(module.transform, "Room Volume", Vector3.zero).AddComponent<RoomVolume>();
            room.Module = module;
            room.Extraction = extraction;
            return room;
        }

        static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>
        /// The game's grab of the head by the local player's grabber.
        /// </summary>
        public void Grab() => LocalPlayer.physGrabber.StartGrabbingPhysObject(default, HeadPhys);

        public void WalkInto(RoomVolume room)
        {
            RoomCheck.CurrentRooms.Clear();
            RoomCheck.CurrentRooms.Add(room);
        }

        /// <summary>
        /// The plug-in's label, made under the GoalUI text's parent; null until the first GoalUI
        /// update.
        /// </summary>
        public TextMeshProUGUI Hud => Canvas.Find("CarryDeadFriends_HUD")?.GetComponent<TextMeshProUGUI>();

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame();
            }
        }
    }
}
