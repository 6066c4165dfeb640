// F3 flight camera: chase and cockpit views (T), Alt+wheel zoom, hold-RMB pilot look, C snap and lock,
// G inspect, H helm reset, and the pitch limits of the inspect and pilot looks.
using System;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spark.Tests
{
    /// <summary>
    /// Each test brings up its own flight page through Fly, which also refreshes the static ship
    /// field that Anchor reads.
    /// </summary>
    public class CameraRigTests
    {
        /// <summary>
        /// Set by Fly, and again by hand after a restart; Anchor depends on it, so it is only
        /// meaningful once one of those has run in the current test.
        /// </summary>
        static Transform ship;

        // The flight page in a fresh player and project folder; returns the camera.
        static Transform Fly()
        {
            Play.Start("flight");
            Play.Frames(2);
            ship = Object.FindAnyObjectByType<ShuttleFlightController>().transform;
            return Camera.main.transform;
        }

        /// <summary>
        /// A frame is run after the down edge and after the up edge, so the rig sees the press and
        /// the release on separate frames.
        /// </summary>
        static void Key(string key)
        {
            Play.Run("key " + key + " down", "frames 1", "key " + key + " up", "frames 1");
        }

        // Moves the mouse up (dy > 0) or right (dx > 0) by a step a frame.
        static void Drag(int dx, int dy, int frames)
        {
            Vector2 p = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
            // Each step is measured from the position read once above, so frame i puts the pointer
            // at start plus i steps: Drag(20, 0, 5) from x 960 ends at x 1060. Invariant
            // formatting keeps a dot as the decimal sign under any culture.
            for (int i = 1; i <= frames; i++)
                Play.Run(FormattableString.Invariant($"mouse {p.x + dx * i} {p.y + dy * i}"), "frames 1");
        }

        /// <summary>
        /// Centres the pointer at 960,540 so a following Drag starts from a known point, then holds
        /// the right button for 0.4 seconds before any motion.
        /// </summary>
        static void HoldLook()
        {
            Play.Run("mouse 960 540", "frames 1", "button right down", "run 0.4");
        }

        /// <summary>
        /// Looked up by child name on the current ship at every call, so it follows the new ship
        /// after a restart.
        /// </summary>
        static Transform Anchor()
        {
            return ship.Find("Cockpit_Cam_Anchor");
        }

        [Fact]
        public void TSwitchesViewsAndAltWheelZoomsTheChase()
        {
            Transform cam = Fly();
            var rig = cam.GetComponent<ShuttleCameraRig>();
            Assert.True(rig.IsChase);
            // The chase view starts 95 units behind the ship along world z, checked to one
            // decimal.
            Assert.Equal(-95f, cam.position.z - ship.position.z, 1);
            Key("T");
            Assert.True(rig.IsCockpit);
            Assert.Equal(Anchor().position, cam.position);
            Key("T");
            Assert.True(rig.IsChase);
            // A plain wheel notch leaves the chase distance at 95; only with LeftAlt held does the
            // same notch zoom, to about 81.5.
            Play.Run("wheel 120", "frames 1");
            Assert.Equal(-95f, cam.position.z - ship.position.z, 0);
            Play.Run("key LeftAlt down", "wheel 120", "frames 1", "key LeftAlt up");
            Assert.Equal(-81.5f, cam.position.z - ship.position.z, 0);
        }

        [Fact]
        public void AWallBehindTheShipPullsTheInspectBoomIn()
        {
            // The chase view itself is placed without collision; the chase inspect orbit (G) casts its boom.
            Transform cam = Fly();
            Assert.Equal(95f, ship.position.z - cam.position.z, 0);
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Wall";
            // The wall is 60 units behind the ship, inside the 95-unit chase distance, and 400 by
            // 400 across, so the boom cannot pass beside it.
            wall.transform.position = ship.position - ship.forward * 60f;
            wall.transform.localScale = new Vector3(400f, 400f, 4f);
            Key("G");
            Play.Run("run 0.5");
            // While inspecting, the camera must end up between the wall at 60 and the ship, no
            // nearer to the ship than 18.
            Assert.InRange(ship.position.z - cam.position.z, 18f, 58f);
        }

        [Fact]
        public void HoldRightMouseLooksAndCSnapsOrLocksOnTheNose()
        {
            Transform cam = Fly();
            // A hold without mouse motion leaves the chase pose as it was.
            Vector3 pos = cam.position;
            Quaternion rot = cam.rotation;
            HoldLook();
            Play.Run("button right up", "frames 2");
            Assert.True(Vector3.Distance(pos, cam.position) < 0.01f);
            Assert.True(Quaternion.Angle(rot, cam.rotation) < 0.1f);
            HoldLook();
            // Five 20-pixel steps to the right turn the view by about 15 degrees of yaw, which
            // stays after the button is released.
            Drag(20, 0, 5);
            Play.Run("button right up", "frames 2");
            Assert.InRange(cam.eulerAngles.y, 14f, 16f);
            // The first C snaps yaw back onto the nose; the second locks it, so the next drag
            // leaves yaw at 0; the third unlocks, and the same drag turns it again while the
            // button is still held.
            Key("C");
            Assert.Equal(0f, Mathf.DeltaAngle(0f, cam.eulerAngles.y), 1);
            Key("C");
            HoldLook();
            Drag(20, 0, 5);
            Play.Run("button right up", "frames 2");
            Assert.Equal(0f, Mathf.DeltaAngle(0f, cam.eulerAngles.y), 1);
            Key("C");
            HoldLook();
            Drag(20, 0, 5);
            Assert.InRange(cam.eulerAngles.y, 14f, 16f);
        }

        [Fact]
        public void InspectFramesTheCockpitViewWhichComesBackAfterARestartAndHResetsTheHelm()
        {
            Transform cam = Fly();
            var rig = cam.GetComponent<ShuttleCameraRig>();
            Key("T");
            // G enters inspect from the cockpit view; W held for a second moves the framed view,
            // and after G again the camera sits 1 to 1.4 units ahead of the anchor in world z.
            Key("G");
            Assert.True(rig.IsInspecting);
            Play.Run("key W down", "run 1", "key W up");
            Key("G");
            Assert.False(rig.IsInspecting);
            Assert.InRange(cam.position.z - Anchor().position.z, 1f, 1.4f);

            // The framed cockpit view is saved and comes back at the next start; H still returns to the seat.
            Play.Run("quit");
            Play.Restart("flight");
            Play.Frames(2);
            // The restart brings up a new ship and camera, so both references are fetched again.
            ship = Object.FindAnyObjectByType<ShuttleFlightController>().transform;
            cam = Camera.main.transform;
            Key("T");
            Assert.InRange(cam.position.z - Anchor().position.z, 1f, 1.4f);
            // H puts the cockpit view back exactly on the anchor; one frame runs before the check.
            Key("H");
            Play.Frames(1);
            Assert.Equal(Anchor().position, cam.position);
        }

        [Fact]
        public void InspectLookStopsAtItsPitchLimit()
        {
            Transform cam = Fly();
            Key("T");
            Play.Run("mouse 960 200", "frames 1");
            Key("G");
            // Twenty 40-pixel upward steps push far past the limit; the negated pitch reads 85 and
            // the view still faces +z, so it stopped rather than turning over the top.
            Drag(0, 40, 20);
            Assert.Equal(85f, -Mathf.DeltaAngle(0f, cam.eulerAngles.x), 1);
            Assert.True(cam.forward.z > 0f);
        }

        [Fact]
        public void PilotLookPushedPastTheTopStaysUp()
        {
            Transform cam = Fly();
            Key("T");
            HoldLook();
            // Pilot look stops at 89 degrees up; further small and large upward pushes keep it at
            // 89, and yaw stays 0 because only vertical motion was applied.
            Drag(0, 40, 15);
            Assert.Equal(89f, -Mathf.DeltaAngle(0f, cam.eulerAngles.x), 1);
            Drag(0, 5, 3);
            Assert.Equal(89f, -Mathf.DeltaAngle(0f, cam.eulerAngles.x), 1);
            Drag(0, 40, 1);
            Assert.Equal(89f, -Mathf.DeltaAngle(0f, cam.eulerAngles.x), 1);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, cam.eulerAngles.y), 1);
        }
    }
}
