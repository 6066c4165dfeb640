// Hangar page in the host's "hangar" scene: H1 stage and hull loads, H2 drone tour, H3 free room camera.
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    public class HangarTests
    {
        static Transform Stage()
        {
            return GameObject.Find("SparkHangarStage").transform;
        }

        static Transform Drone()
        {
            return GameObject.Find("HangarTourDrone").transform;
        }

        [Fact]
        public void HullFromTheAddressAndFromThePageLandsOnThePad()
        {
            Play.Start("hangar", "https://spark.test/flight.html?hull=LightFox18");
            Play.Frames(3);
            Transform stage = Stage();
            Assert.Null(GameObject.Find("VoidWhale_01"));
            Assert.Null(GameObject.Find("SparkHangarShell"));
            Assert.Equal(new Vector3(-6f, 0f, -6f), stage.position);
            Assert.Equal(1, stage.childCount);
            Assert.Equal("LightFox18", stage.GetChild(0).name);
            Assert.Equal(stage.position, stage.GetChild(0).position);

            Play.Run("send SparkHangarStage ShowHull lightfox18", "frames 2");
            Assert.Equal(1, stage.childCount);
            Assert.Equal("lightfox18", stage.GetChild(0).name);

            // A bad character, and a name with no bundle, leave the hull in place.
            Play.Run("send SparkHangarStage ShowHull Light-Fox", "send SparkHangarStage ShowHull NoSuchHull", "frames 3");
            Assert.Equal(1, stage.childCount);
            Assert.Equal("lightfox18", stage.GetChild(0).name);
        }

        [Fact]
        public void OnlyAGoodNameSupersedesALoadInFlight()
        {
            // Rejected names (bad character, over 48) do not touch the load that is on its way.
            Play.Start("hangar");
            Play.Run("send SparkHangarStage ShowHull LightFox18", "send SparkHangarStage ShowHull Fox 18",
                "send SparkHangarStage ShowHull " + new string('A', 49), "frames 3");
            Assert.Equal(1, Stage().childCount);
            Assert.Equal("LightFox18", Stage().GetChild(0).name);

            // A good name sent before the first bundle arrives drops the first, even if its own load fails.
            Play.Start("hangar");
            Play.Run("send SparkHangarStage ShowHull LightFox18", "send SparkHangarStage ShowHull NoSuchHull", "frames 3");
            Assert.Equal(0, Stage().childCount);
        }

        [Fact]
        public void TourDroneIsStrippedFliesAndTheCameraFollows()
        {
            Play.Start("hangar");
            Play.Frames(1);
            Transform drone = Drone();
            Assert.Equal(0.28f, drone.localScale.x, 3);
            Assert.Null(drone.GetComponent<Collider>());
            Assert.Null(drone.GetComponent<Rigidbody>());
            Assert.False(drone.GetComponent<Walkyrie_SwitchEngine_01>().enabled);
            Assert.False(drone.GetComponentInChildren<Light>(true).enabled);
            Assert.Equal(new Vector3(0f, 2.4f, 0f), drone.position);

            Play.Run("key D down", "frames 30", "key D up", "key R down", "frames 30", "key R up");
            Assert.Equal(290f, drone.eulerAngles.y, 0);
            Assert.Equal(3.8f, drone.position.y, 1);

            Play.Run("mouse 100 100", "frames 1", "button left down", "mouse 200 100", "frames 1", "button left up");
            Assert.Equal(312f, drone.eulerAngles.y, 0);

            Vector3 before = drone.position;
            Play.Run("send HangarTourDrone PageWheel abc", "frames 30");
            Assert.Equal(before, drone.position);
            Play.Run("send HangarTourDrone PageWheel 120", "frames 1", "wheel 120", "frames 59");
            // Two notches: throttle 0.2 of 4.5 units a second, for about a second along the nose.
            Vector3 moved = drone.position - before;
            Assert.InRange(moved.magnitude, 0.85f, 0.95f);
            Assert.True(Vector3.Dot(moved.normalized, drone.forward) > 0.99f);

            Transform cam = Camera.main.transform;
            Vector3 back = new Vector3(drone.forward.x, 0f, drone.forward.z).normalized;
            Play.Run("send HangarTourDrone PageWheel -120", "frames 4", "send HangarTourDrone PageWheel -120", "frames 60");
            Assert.True(Vector3.Distance(cam.position, drone.position - back * 4.2f + Vector3.up * 1.1f) < 0.05f);
            Assert.True(Vector3.Dot(cam.forward, (drone.position - cam.position).normalized) > 0.999f);
        }

        [Fact]
        public void PageWheelCountsOneNotchByItsSignAtMostEvery50Ms()
        {
            Play.Start("hangar");
            Play.Frames(1);
            Transform drone = Drone();
            // Two page notches inside 50 ms count once: throttle 0.1 of 4.5 units a second.
            Vector3 at = drone.position;
            Play.Run("send HangarTourDrone PageWheel 120", "send HangarTourDrone PageWheel 120", "frames 60");
            Assert.Equal(0.45f, Vector3.Distance(at, drone.position), 2);
            // A tiny value is no notch; any other value is one notch whatever its size.
            at = drone.position;
            Play.Run("send HangarTourDrone PageWheel 0.001", "frames 60");
            Assert.Equal(0.45f, Vector3.Distance(at, drone.position), 2);
            at = drone.position;
            Play.Run("send HangarTourDrone PageWheel 5", "frames 60");
            Assert.Equal(0.9f, Vector3.Distance(at, drone.position), 2);
        }

        [Fact]
        public void BoundRoomCameraMovesWithKeysAndTakesSpeedAndZoomFromThePage()
        {
            Play.Start("hangar");
            Play.Frames(2);
            Camera cam = Camera.main;
            var room = cam.GetComponent<SparkHangarRoomCamera>();
            Assert.False(room.enabled);
            room.BindRoom(null);
            Play.Frames(1);
            Assert.True(room.enabled);
            Vector3 start = cam.transform.position;
            // Outside the inset room bounds, so it starts at the pad spot, 2 above the bounds' floor (3.84).
            Assert.True(Vector3.Distance(new Vector3(-6f, 5.84f, -6f), start) < 0.01f);

            // W walks along the body's heading (yaw 180: -Z) at 1.4 units a second.
            Play.Run("key W down", "frames 30", "key W up");
            Assert.Equal(start.z - 0.7f, cam.transform.position.z, 2);
            Assert.Equal(start.x, cam.transform.position.x, 3);

            // One page notch of speed ("100") slows the walk by exp(-0.12); a bad value is ignored.
            Play.Run("send Main Camera SpeedDelta 100", "send Main Camera SpeedDelta fast", "send Main Camera ZoomDelta 100", "frames 1");
            Assert.Equal(60f * Mathf.Exp(-0.14f), cam.fieldOfView, 2);
            float z = cam.transform.position.z;
            Play.Run("key W down", "frames 30", "key W up");
            Assert.Equal(z - 0.7f * Mathf.Exp(-0.12f), cam.transform.position.z, 2);

            // The drone still flies, but the camera stays with the room point.
            Assert.True(Vector3.Distance(cam.transform.position, Drone().position) > 4.5f);
        }
    }
}
