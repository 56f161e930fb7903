/*
 * Drives the carry plug-in through a simulated level, then checks transforms, rigidbody flags,
 * sent RPCs and played sounds. Input comes from held keys and stepped frames, and RPCs are fed
 * straight into the head's view. Each test builds its own level through the field initializer, and
 * the constructor empties the static RPC and audio logs so counts see only that test's traffic.
 * Most tests start from Carry, which reports a grab and then presses E.
 */
using System.Linq;
using CarryDeadFriends.Example;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in's carry state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarryDeadFriends.Tests
{
    /// <summary>
    /// Each test loads a new level through the example's host, which starts the plug-in once, and
    /// drives it with frames, keys and RPCs arriving from the network.
    /// </summary>
    public class CarryTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so every test loads its own level.
        /// </summary>
        readonly Level level = Level.Load();

        public CarryTests()
        {
            // These logs are static and outlive the instance; without clearing, checks such as
            // Assert.Single or Assert.Empty would count earlier tests' calls.
            PhotonView.Sent.Clear();
            AudioSource.Played.Clear();
        }

        /// <summary>
        /// The grab has to come first: the E test shows that E alone leaves the head where it lies.
        /// </summary>
        void Carry()
        {
            level.Grab();
            Press(KeyCode.E);
        }

        static void Press(KeyCode key)
        {
            // The key is held before the frame runs, so the plug-in's per-frame code sees it
            // during that one frame.
            EngineLoop.HoldKey(key);
            Level.Frames(1);
        }

        /// <summary>
        /// Each record becomes method, target and arguments joined by spaces, for example
        /// "CarryStartRPC Others 1". Trim drops the trailing space when there are no arguments,
        /// giving "CarryEndRPC Others".
        /// </summary>
        static string[] Sent() => PhotonView.Sent.Select(r => $"{r.method} {r.target} {string.Join(" ", r.args)}".Trim()).ToArray();

        /// <summary>
        /// Compares within 0.001 world units, because positions pass through float transform math.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"expected {expected}, got {actual}");

        [Fact]
        public void StartAddsOneControllerPerAvatarAndCarrySyncOnlyToDeathHeads()
        {
            var crate = new GameObject("Crate").AddComponent<PhysGrabObject>();
            // Start is invoked by reflection on the local player only. The asserts still expect
            // exactly one controller on each of the three avatars, and a sync component on the
            // head but none on the crate made just before.
            AccessTools.Method(typeof(PlayerAvatar), "Start").Invoke(level.LocalPlayer, null);
            Level.Frames(1);

            foreach (var player in new[] { level.LocalPlayer, level.DeadPlayer, level.Friend })
            {
                Assert.Single(player.GetComponentsInChildren<PlayerCarryController>());
            }
            Assert.NotNull(level.Head.GetComponent<CarrySync>());
            Assert.Null(crate.GetComponent<CarrySync>());
        }

        [Fact]
        public void EPutsTheGrabbedDeadHeadOnTheFirstTorsoBone()
        {
            Press(KeyCode.E);
            Assert.Equal("Level", level.Head.transform.parent.name);

            var rb = level.HeadPhys.rb;
            // Nonzero velocities and scale make the later tuple check show that carrying zeroes
            // both velocities and sets the scale back to one.
            rb.velocity = rb.angularVelocity = level.Head.transform.localScale = new Vector3(0f, -3f, 0f);
            Carry();
            var head = level.Head.transform;
            Assert.Equal("Spine", head.parent.name);
            // The offset and rotation are local to the spine bone, not world space.
            Near(new Vector3(0f, 0.65f, -0.35f), head.localPosition);
            Assert.Equal(Quaternion.Euler(-90f, 0f, 0f).ToString(), head.localRotation.ToString());
            Assert.Equal((Vector3.zero, Vector3.zero, Vector3.one), (rb.velocity, rb.angularVelocity, head.localScale));
            Assert.True(rb.isKinematic && level.HeadPhys.frozen);
            Assert.False(rb.useGravity);
            Assert.Equal(RigidbodyInterpolation.None, rb.interpolation);
            Assert.False(level.Head.GetComponent<Collider>().enabled);
            Assert.False(level.Head.GetComponent<PhotonTransformView>().enabled);
            Assert.False(level.HeadPhys.grabbed || level.HeadPhys.grabbedLocal || level.HeadPhys.heldByLocalPlayer);
            Assert.Empty(level.HeadPhys.playerGrabbing);
            Assert.Equal(new[] { "CarryStartRPC Others 1" }, Sent());

            // While a head is carried E does nothing, even when the game reports a grab again.
            level.Grab();
            // Sent still holds the one start RPC, so this second E after a fresh grab sent
            // nothing.
            Press(KeyCode.E);
            Assert.Single(PhotonView.Sent);
        }

        [Fact]
        public void WithNoTorsoBoneTheHeadSitsHigherOnTheAvatarRoot()
        {
            // Renaming every bone leaves no torso bone to find. The head then goes on the avatar
            // root at height 1.4 instead of 0.65 on the spine.
            foreach (var bone in level.LocalPlayer.playerAvatarVisuals.GetComponentsInChildren<Transform>())
            {
                bone.name = "Bone";
            }
            Carry();
            Assert.Same(level.LocalPlayer.transform, level.Head.transform.parent);
            Near(new Vector3(0f, 1.4f, -0.35f), level.Head.transform.localPosition);
        }

        [Fact]
        public void EIgnoresALivingPlayersHeadAndNonLocalAvatars()
        {
            // The first attempt targets a living player's head. The second, after the player is
            // dead again, comes from an avatar that is not local. Neither may carry or send
            // anything.
            level.DeadPlayer.isDisabled = false;
            Carry();
            level.DeadPlayer.isDisabled = true;
            level.LocalPlayer.isLocal = false;
            Press(KeyCode.E);

            Assert.Equal("Level", level.Head.transform.parent.name);
            Assert.Empty(PhotonView.Sent);
        }

        [Fact]
        public void LateUpdateKeepsTheHeadAtItsOffsetAfterTheBoneMoves()
        {
            Carry();
            var spine = level.Head.transform.parent;
            // Moving the bone and zeroing the head's offset shows that one frame puts the head
            // back at the offset from the bone's new position.
            spine.localPosition = new Vector3(0.2f, 0.5f, 0f);
            level.Head.transform.localPosition = Vector3.zero;
            Level.Frames(1);
            Near(spine.position + new Vector3(0f, 0.65f, -0.35f), level.Head.transform.position);
        }

        [Fact]
        public void ZDropsTheHeadInFrontOfTheCameraAndGrabsItAgain()
        {
            // Z with nothing carried is a no-op and sends nothing.
            Press(KeyCode.Z);
            Assert.Empty(PhotonView.Sent);

            Carry();
            PhotonView.Sent.Clear();
            Press(KeyCode.Z);
            var camera = level.LocalPlayer.localCamera.transform;
            // The expected RPC text shows the camera at (0, 1.6, 0) looking along +z, so two units
            // ahead is (0, 1.6, 2).
            Near(camera.position + camera.forward * 2f, level.Head.transform.position);
            Assert.Equal(Quaternion.identity.ToString(), level.Head.transform.rotation.ToString());
            Assert.False(level.Hud.gameObject.activeSelf);
            Assert.Equal("Level", level.Head.transform.parent.name);
            Assert.True(level.HeadPhys.grabbedLocal && level.LocalPlayer.physGrabber.toggleGrab && level.HeadPhys.grabForceZero);
            Assert.False(level.HeadPhys.rb.isKinematic);
            Assert.Equal(new[] { "SyncHeadPositionRPC MasterClient (0.00, 1.60, 2.00) (0.00, 0.00, 0.00, 1.00)", "CarryEndRPC Others" }, Sent());

            // The head's view belongs to another client: its transform view waits 0.2 s, and the
            // player's own colliders ignore the head for 3 s.
            var ptv = level.Head.GetComponent<PhotonTransformView>();
            var headCollider = level.Head.GetComponent<Collider>();
            var body = level.LocalPlayer.GetComponent<Collider>();
            Assert.False(ptv.enabled);
            Assert.True(Physics.GetIgnoreCollision(headCollider, body));
            // With these frame counts, 11 frames pass the 0.2 s wait, and 151 frames in total pass
            // the 3 s ignore window. The grab-force flag clears at the same point.
            Level.Frames(11);
            Assert.True(ptv.enabled);
            Assert.True(Physics.GetIgnoreCollision(headCollider, body));
            Level.Frames(140);
            Assert.False(Physics.GetIgnoreCollision(headCollider, body) || level.HeadPhys.grabForceZero);
        }

        [Fact]
        public void ZStopsShortOfAWallButNoCloserThanTheMinimum()
        {
            // Owning the head's view means no position RPC goes to the master client, and the
            // transform view is enabled at once.
            level.HeadView.IsMine = true;
            var wall = new GameObject("Wall").AddComponent<SphereCollider>();
            wall.gameObject.layer = Level.HeadLayer;
            wall.radius = 10f;
            level.Grab();
            // The sphere's near surface sits at z equal to wallDistance. A wall at 1 drops the
            // head at 0.85, 0.15 short. A wall at 0.5 would give 0.35, so the head is held at the
            // 0.6 minimum.
            foreach (var (wallDistance, dropDistance) in new[] { (1f, 0.85f), (0.5f, 0.6f) })
            {
                wall.transform.position = new Vector3(0f, 1.6f, 10f + wallDistance);
                // Dropping leaves the head grabbed, so the single earlier Grab is enough for E to
                // carry it again each round.
                Press(KeyCode.E);
                Press(KeyCode.Z);
                Near(new Vector3(0f, 1.6f, dropDistance), level.Head.transform.position);
                Assert.True(level.HeadPhys.grabbedLocal && level.Head.GetComponent<PhotonTransformView>().enabled);
            }
            Assert.DoesNotContain("SyncHeadPositionRPC", PhotonView.Sent.Select(r => r.method));
        }

        [Fact]
        public void ZPutsTheHeadBackOnTheBackWhenTheRayCannotReachIt()
        {
            Carry();
            // On layer 0 the drop ray cannot hit the head, so Z puts it back on the spine. It
            // resends the start RPC and keeps the HUD shown.
            level.Head.gameObject.layer = 0;
            PhotonView.Sent.Clear();
            Press(KeyCode.Z);

            Assert.Equal("Spine", level.Head.transform.parent.name);
            Assert.True(level.HeadPhys.rb.isKinematic);
            Assert.False(level.HeadPhys.grabbedLocal);
            Assert.Equal("CarryStartRPC Others 1", Sent().Last());
            Assert.True(level.Hud.gameObject.activeSelf);

            // The 0.2 s wait for the transform view ends while the head is carried again.
            Level.Frames(11);
            Assert.False(level.Head.GetComponent<PhotonTransformView>().enabled);
        }

        [Fact]
        public void RpcsFromOtherClientsCarryDropAndMoveTheHead()
        {
            var head = level.Head.transform;
            // An unknown view ID leaves the head where it is.
            level.HeadView.ReceiveRPC("CarryStartRPC", 999);
            Assert.Equal("Level", head.parent.name);

            level.HeadView.ReceiveRPC("CarryStartRPC", level.Friend.photonView.ViewID);
            Assert.Equal("Spine", head.parent.name);
            Assert.Same(level.Friend.transform, head.root);

            var rb = level.HeadPhys.rb;
            rb.velocity = rb.angularVelocity = new Vector3(0f, -3f, 0f);
            // A pending freeze timer shows that the end RPC also resets it to zero.
            level.HeadPhys.frozenTimer = 1f;
            level.HeadView.ReceiveRPC("CarryEndRPC");
            Assert.Equal("Level", head.parent.name);
            Assert.Equal((Vector3.zero, Vector3.zero, 0f), (rb.velocity, rb.angularVelocity, level.HeadPhys.frozenTimer));
            Assert.False(rb.isKinematic || level.HeadPhys.frozen);
            Assert.True(rb.useGravity);
            Assert.Equal(RigidbodyInterpolation.Interpolate, rb.interpolation);
            Assert.True(level.Head.GetComponent<Collider>().enabled && level.Head.GetComponent<PhotonTransformView>().enabled);

            // A second end RPC while nothing is carried leaves the rigidbody's kinematic flag as
            // it was.
            rb.isKinematic = true;
            level.HeadView.ReceiveRPC("CarryEndRPC");
            Assert.True(rb.isKinematic);

            var rotation = Quaternion.Euler(0f, 90f, 0f);
            // The sync RPC sets world position and rotation directly.
            level.HeadView.ReceiveRPC("SyncHeadPositionRPC", new Vector3(1f, 2f, 3f), rotation);
            Near(new Vector3(1f, 2f, 3f), head.position);
            Assert.Equal(rotation.ToString(), head.rotation.ToString());
        }

        [Fact]
        public void HudShowsWhileCarryingAndPulsesAndBeepsOncePerExtractionVisit()
        {
            Assert.False(level.Hud.gameObject.activeSelf);
            Carry();
            var hud = level.Hud;
            Assert.True(hud.gameObject.activeSelf);
            // The HUD is anchored bottom-right at 20 pt, offset 30 units in from the right edge.
            Assert.Equal(20f, hud.fontSize);
            Assert.Equal(TextAlignmentOptions.BottomRight, hud.alignment);
            Assert.Contains("Carrying Dead Friend", hud.text);
            var rect = hud.rectTransform;
            Assert.Equal((new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-30f, 1f)), (rect.anchorMin, rect.pivot, rect.anchoredPosition));

            // Over 70 frames in the extraction room, the size stays within 20 to 24 and swings by
            // more than 3.5. Only one beep plays for the visit.
            level.WalkInto(level.ExtractionRoom);
            var sizes = Enumerable.Range(0, 70).Select(_ =>
            {
                Level.Frames(1);
                return hud.fontSize;
            }).ToList();
            Assert.All(sizes, size => Assert.InRange(size, 20f, 24f));
            Assert.True(sizes.Max() - sizes.Min() > 3.5f);
            Assert.Single(AudioSource.Played);

            // Leaving the room puts the size back to 20 on the next frame. Entering again counts
            // as a new visit and beeps a second time.
            level.WalkInto(level.PlainRoom);
            Level.Frames(1);
            Assert.Equal(20f, hud.fontSize);
            level.WalkInto(level.ExtractionRoom);
            Level.Frames(1);
            Assert.Equal(2, AudioSource.Played.Count);
        }

        [Fact]
        public void TestPlayBeepPlaysTheSameShortToneEveryCall()
        {
            var point = new Vector3(1f, 2f, 3f);
            CarryHudPatch.TestPlayBeep(point);
            CarryHudPatch.TestPlayBeep(Vector3.zero);

            var (clip, position, volume) = AudioSource.Played[0];
            // 6615 samples at 44100 Hz on one channel is a 0.15 s tone. Volume is 0.6, and the
            // position passed in is recorded with it.
            Assert.Equal((6615, 44100, 1), (clip.samples, clip.frequency, clip.channels));
            Assert.Equal((point, 0.6f), (position, volume));
            // The second call reuses the same clip object rather than building a new one.
            Assert.Same(clip, AudioSource.Played[1].clip);
        }
    }
}
