// F1 flight, F2 boost and slide, F4 engine sound, F5 thrust cones, F26 help window, F27 distant hulls,
// F29 landing check, F30 station colliders: the flight page driven by keys, wheel, page messages and clicks.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spark.Tests
{
    public class FlightTests
    {
        // The flight page in a fresh player and project folder.
        static ShuttleFlightController Fly(string url = "")
        {
            Play.Start("flight", url);
            Play.Frames(2);
            return Object.FindAnyObjectByType<ShuttleFlightController>();
        }

        /// <summary>
        /// One 120 step per frame, its sign taken from notches; zero sends nothing.
        /// </summary>
        static void Wheel(int notches)
        {
            for (int i = 0; i < Math.Abs(notches); i++)
                Play.Run("wheel " + (notches > 0 ? "120" : "-120"), "frames 1");
        }

        /// <summary>
        /// Seconds are written with invariant culture so the run command always gets a dot as the
        /// decimal sign.
        /// </summary>
        static void Hold(string key, float seconds)
        {
            Play.Run("key " + key + " down", "run " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "key " + key + " up");
        }

        [Fact]
        public void WheelAndPageThrottleAndKeysFlyTheShuttle()
        {
            ShuttleFlightController ship = Fly();
            Transform t = ship.transform;
            // A page value of 120 gives one 0.05 throttle step; the unparsable abc is ignored, so
            // throttle stays at 0.05.
            Play.Run("send Spark_Shuttle PageWheel 120", "frames 1", "send Spark_Shuttle PageWheel abc", "frames 1");
            Assert.Equal(0.05f, ship.Throttle01, 3);
            // A real wheel notch adds another 0.05, for 0.1 signed throttle.
            Wheel(1);
            Assert.Equal(0.1f, ship.ThrottleSigned, 3);
            Play.Run("run 2");
            Assert.True(t.position.z > 5f && ship.CurrentSpeed > 3f);

            // Holding D banks the ship (roll between 300 and 340) and, by release, has turned the
            // heading by 10 to 60 degrees.
            Play.Run("key D down", "run 0.5");
            Assert.InRange(t.eulerAngles.z, 300f, 340f);
            Play.Run("key D up");
            Assert.InRange(t.eulerAngles.y, 10f, 60f);
            Vector3 before = t.position;
            // E and R, each held a second, must move the ship more than 2 units along its own x
            // and y axes, measured in local space.
            Hold("E", 1f);
            Hold("R", 1f);
            Vector3 moved = t.InverseTransformDirection(t.position - before);
            Assert.True(moved.x > 2f && moved.y > 2f, moved.ToString());
            float yaw = t.eulerAngles.y;
            // W pitches the nose up without changing yaw.
            Hold("W", 0.5f);
            Assert.True(t.forward.y > 0.1f);
            Assert.Equal(yaw, t.eulerAngles.y, 0);
        }

        [Fact]
        public void BackWheelFillsTheNeutralGateBeforeReverse()
        {
            ShuttleFlightController ship = Fly();
            // Two notches up and two down give zero throttle with the neutral gate still empty.
            Wheel(2);
            Wheel(-2);
            Assert.Equal(0f, ship.Throttle01);
            Assert.Equal(0f, ship.GateFill01);
            // Five more back notches fill the gate to 1 while throttle stays 0; only the next back
            // notch gives -0.05.
            Wheel(-5);
            Assert.Equal(1f, ship.GateFill01, 3);
            Assert.Equal(0f, ship.ThrottleSigned);
            Wheel(-1);
            Assert.Equal(-0.05f, ship.ThrottleSigned, 3);
            Play.Run("run 2");
            // Reverse shows as local z velocity below -1, moving backward along the nose.
            Assert.True(ship.transform.InverseTransformDirection(ship.GetComponent<Rigidbody>().linearVelocity).z < -1f);
            // Coming back, the first forward notch clears reverse to 0 with the gate still full;
            // five more drain the gate, and only then does a notch give 0.05.
            Wheel(1);
            Assert.Equal(0f, ship.ThrottleSigned);
            Assert.Equal(1f, ship.GateFill01, 3);
            Wheel(5);
            Assert.Equal(0f, ship.GateFill01, 3);
            Wheel(1);
            Assert.Equal(0.05f, ship.ThrottleSigned, 3);
        }

        [Fact]
        public void WallContactDropsOnlyTheInboundSpeed()
        {
            ShuttleFlightController ship = Fly();
            var rb = ship.GetComponent<Rigidbody>();
            // Just short of the station's ring collider (z 2080 to 2120).
            ship.transform.position = new Vector3(0f, 0f, 2030f);
            // The rigidbody position is set too, so physics starts from the new spot.
            rb.position = ship.transform.position;
            Wheel(20);
            // At full throttle with E held the ship meets the ring: it stays short of z 2080, its
            // z speed is near 0, yet its sideways x speed stays above 2.
            Play.Run("key E down", "run 3");
            Assert.True(ship.transform.position.z < 2080f);
            Assert.InRange(rb.linearVelocity.z, -0.5f, 0.5f);
            Assert.True(rb.linearVelocity.x > 2f);
            Play.Run("key E up");
        }

        [Fact]
        public void BoostDoublesSpeedAndSlideHoldsItWithCooldownRefusals()
        {
            ShuttleFlightController ship = Fly();
            Wheel(10);
            Play.Run("run 4");
            float cruise = ship.CurrentSpeed;
            // Boost is started by clicking the screen centre of the Spec_Boost object.
            Play.Click(Play.ScreenCentre(GameObject.Find("Spec_Boost").transform));
            Assert.True(ship.IsBoosting);
            Assert.Equal(2f, ship.BoostSpeedMul);
            // After 2.5 seconds speed is above 1.8 times cruise, and a second boost is refused
            // while the first runs.
            Play.Run("run 2.5");
            Assert.True(ship.CurrentSpeed > cruise * 1.8f);
            Assert.False(ship.TryStartBoost());
            // By 5.5 seconds boost has ended and speed is within 10 percent of cruise, yet a start
            // is still refused; 5 seconds later it is accepted.
            Play.Run("run 3");
            Assert.False(ship.IsBoosting);
            Assert.InRange(ship.CurrentSpeed, cruise * 0.9f, cruise * 1.1f);
            Assert.False(ship.TryStartBoost());
            Play.Run("run 5");
            Assert.True(ship.TryStartBoost());

            Play.Click(Play.ScreenCentre(GameObject.Find("Spec_Slide").transform));
            Assert.True(ship.IsSliding);
            float slide = ship.CurrentSpeed;
            // Ten back notches over three seconds leave a slide within -5 to +2 percent of the
            // speed it began with, and another slide is refused.
            Wheel(-10);
            Play.Run("run 3");
            Assert.InRange(ship.CurrentSpeed, slide * 0.95f, slide * 1.02f);
            Assert.False(ship.TryStartSlide());
        }

        [Fact]
        public void EngineSoundFollowsThrottlePausesAtTimeScaleZeroAndKitAmbienceIsMuted()
        {
            ShuttleFlightController ship = Fly();
            AudioSource engine = ship.GetComponent<AudioSource>();
            Assert.Equal("Spark_Turbine_Loop", engine.clip.name);
            Assert.True(engine.isPlaying);
            // At zero throttle engine volume is 0.08; twenty notches and a second lift it above
            // 0.95.
            Assert.Equal(0.08f, engine.volume, 2);
            Wheel(20);
            Play.Run("run 1");
            Assert.True(engine.volume > 0.95f);
            // Time scale 0 stops the engine loop within a frame, and setting it back to 1 starts
            // it again.
            Time.timeScale = 0f;
            Play.Frames(1);
            Assert.False(engine.isPlaying);
            Time.timeScale = 1f;
            Play.Frames(1);
            Assert.True(engine.isPlaying);
            AudioSource fan = GameObject.Find("Fan_Vent_Ambience").GetComponent<AudioSource>();
            Assert.True(fan.mute);
            Assert.False(fan.isPlaying);
        }

        [Fact]
        public void ThrustConesGrowWithThrottleAndTurnGreenOnBoost()
        {
            ShuttleFlightController ship = Fly();
            ParticleSystem cone = ship.transform.Find("Afterburner_Left/Spark_ThrustCone").GetComponent<ParticleSystem>();
            // No cone plays before any throttle.
            Assert.False(cone.isPlaying);
            Wheel(10);
            Play.Run("run 1");
            Assert.True(cone.isPlaying);
            // Cone length is read as start speed times lifetime: 3.4 at ten notches (0.5
            // throttle), 5.2 at twenty (1.0), and 10.4 with boost, twice the full-throttle value.
            Assert.Equal(3.4f, cone.main.startSpeed.constant * cone.main.startLifetime.constant, 1);
            Wheel(10);
            Play.Run("run 1");
            Assert.Equal(5.2f, cone.main.startSpeed.constant * cone.main.startLifetime.constant, 1);
            Color hot = cone.main.startColor.color;
            // At full throttle the colour is high in red and blue; boost makes green above 0.95
            // with blue below 0.6.
            Assert.True(hot.r > 0.9f && hot.b > 0.9f);
            Assert.True(ship.TryStartBoost());
            Play.Run("run 1");
            Assert.Equal(10.4f, cone.main.startSpeed.constant * cone.main.startLifetime.constant, 1);
            Color boost = cone.main.startColor.color;
            Assert.True(boost.g > 0.95f && boost.b < 0.6f);
        }

        /// <summary>
        /// Throws if the help HUD is absent, because Find returns null; call it only while help is
        /// open.
        /// </summary>
        static string HelpTitle()
        {
            return GameObject.Find("Spark_PilotHelp_HUD").transform.Find("Panel/Title").GetComponent<UnityEngine.UI.Text>().text;
        }

        [Fact]
        public void IOpensTheHelpInThePageLanguageAndBlocksTheThrottle()
        {
            // A lang=es page address gives the Spanish title.
            ShuttleFlightController ship = Fly("https://spark.test/flight.html?lang=es");
            Play.Tap(UnityEngine.InputSystem.Key.I);
            Assert.True(SparkPilotHelp.IsOpen);
            Assert.Equal("Instrucciones", HelpTitle());
            // While help is open, wheel notches leave throttle at 0.
            Wheel(2);
            Assert.Equal(0f, ship.Throttle01);
            // A click near the corner closes help and removes the HUD object.
            Play.Click(new Vector2(10f, 10f));
            Assert.False(SparkPilotHelp.IsOpen);
            Assert.Null(GameObject.Find("Spark_PilotHelp_HUD"));

            Play.Run("url https://spark.test/flight.html?lang=fr");
            Play.Tap(UnityEngine.InputSystem.Key.I);
            Assert.Equal("Instructions", HelpTitle());
            Play.Tap(UnityEngine.InputSystem.Key.I);
            Assert.False(SparkPilotHelp.IsOpen);
            Wheel(2);
            Assert.Equal(0.1f, ship.Throttle01, 3);
        }

        [Fact]
        public void DistantHullsAreDrawnUpTo1Point1WithTrueColliders()
        {
            ShuttleFlightController ship = Fly();
            // At its start the hull is scaled 1.1 while its collider measures 60 wide in world
            // bounds, so the collider is not stretched by the scale.
            Transform aquila = GameObject.Find("Spark_ScaleRef_Aquila").transform;
            BoxCollider hull = aquila.Find("Aquila_Hull").GetComponent<BoxCollider>();
            Assert.Equal(1.1f, aquila.localScale.x, 3);
            Assert.Equal(60f, hull.bounds.size.x, 1);
            Vector3 cam = Camera.main.transform.position;
            // At 475/1.4 units from the camera the scale reads 1.05, between 1.1 and 1, and the
            // world collider width is still 60.
            aquila.position = cam + Vector3.forward * (475f / 1.4f);
            Play.Frames(1);
            Assert.Equal(1.05f, aquila.localScale.x, 2);
            Assert.Equal(60f, hull.bounds.size.x, 1);
            // At 80 units the scale is back to 1 and the collider's local size is 1.
            aquila.position = cam + Vector3.forward * 80f;
            Play.Frames(1);
            Assert.Equal(1f, aquila.localScale.x, 3);
            Assert.Equal(1f, hull.size.x, 3);
            // Ensure returns null for the player's own ship.
            Assert.Null(SparkDistantSilhouetteScale.Ensure(ship.gameObject));
            aquila.position = cam + Vector3.forward * 2000f;
            Play.Frames(1);
            // With the component disabled, the hull is back at scale 1 and local size 1 even while
            // far away.
            aquila.GetComponent<SparkDistantSilhouetteScale>().enabled = false;
            Assert.Equal(1f, aquila.localScale.x, 3);
            Assert.Equal(1f, hull.size.x, 3);

            // A far hull whose collider sits off its root keeps the collider where the hull truly is.
            var far = new GameObject("Far_Hull");
            // Placed 2000 units ahead, far enough to be scaled.
            far.transform.position = cam + Vector3.forward * 2000f;
            GameObject wing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wing.transform.SetParent(far.transform, false);
            wing.transform.localPosition = new Vector3(100f, 0f, 0f);
            // The offset box centre makes the collider's world centre differ from the wing pivot;
            // that centre is recorded before any scaling.
            wing.GetComponent<BoxCollider>().center = new Vector3(0f, 0f, 0.25f);
            Vector3 truePlace = wing.GetComponent<Collider>().bounds.center;
            SparkDistantSilhouetteScale.Ensure(far);
            Play.Frames(1);
            // The root is scaled to 1.1, yet the collider's world centre moves less than 0.01.
            Assert.Equal(1.1f, far.transform.localScale.x, 3);
            Assert.True(Vector3.Distance(truePlace, wing.GetComponent<Collider>().bounds.center) < 0.01f);
        }

        /// <summary>
        /// Sets the rigidbody position along with the transform, so physics continues from the new
        /// spot.
        /// </summary>
        static void MoveTo(ShuttleFlightController ship, Vector3 position)
        {
            ship.transform.position = position;
            ship.GetComponent<Rigidbody>().position = position;
        }

        /// <summary>
        /// True once any log line carries the landing message; the final count shows it is written
        /// once.
        /// </summary>
        static bool Landed()
        {
            return Play.Log.Any(l => l.Contains("Посадка принята"));
        }

        [Fact]
        public void OnlyASlowLevelStayInThePadLands()
        {
            ShuttleFlightController ship = Fly();
            Vector3 pad = GameObject.Find("Spark_LandingPad").transform.position;
            // Ten notches for three seconds, then placed 40 behind the pad: speed above 6 means no
            // landing.
            Wheel(10);
            Play.Run("run 3");
            MoveTo(ship, pad + Vector3.back * 40f);
            Play.Run("run 0.5");
            Assert.True(ship.CurrentSpeed > 6f);
            Assert.False(Landed());

            // Placed 300 up with throttle off, a second of W tilts the ship more than 25 degrees
            // off level; at the pad, though below 6 in speed, it still does not land.
            MoveTo(ship, pad + Vector3.up * 300f);
            Wheel(-10);
            Hold("W", 1f);
            Play.Run("run 4");
            Assert.True(Vector3.Angle(ship.transform.up, Vector3.up) > 25f);
            MoveTo(ship, pad);
            Play.Run("run 0.5");
            Assert.True(ship.CurrentSpeed < 6f);
            Assert.False(Landed());

            // S for a second levels it, and half a second later the landing is logged exactly
            // once.
            Hold("S", 1f);
            Play.Run("run 0.5");
            Assert.True(Landed());
            Assert.Equal(1, Play.Log.Count(l => l.Contains("Посадка принята")));
        }

        /// <summary>
        /// An empty object with a BoxCollider, parented while keeping its local pose.
        /// </summary>
        static BoxCollider Wall(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<BoxCollider>();
        }

        [Fact]
        public void StationCollidersArePreparedOnceAndScaleRefsAreNoCameraObstacle()
        {
            // No frame runs until all test colliders are in place; after two frames they are read
            // back.
            Play.Start("flight");
            Transform station = GameObject.Find("P_Station UNC Ptolemy").transform;
            BoxCollider cage = Wall(new GameObject("Collisions_For_Shoot").transform, "Collision_Shoot_01");
            cage.transform.parent.SetParent(station, false);
            BoxCollider door = Wall(station, "Door_Main");
            door.gameObject.AddComponent<DoorDoubleSlide>();
            BoxCollider dock = Wall(station, "Collision_Dock");
            dock.enabled = false;
            dock.isTrigger = true;
            Transform aquila = GameObject.Find("Spark_ScaleRef_Aquila").transform;
            BoxCollider refWall = Wall(aquila, "Collision_Ref");
            Play.Frames(2);

            // The shoot cage is disabled, the door stays an enabled trigger, the dock becomes
            // enabled and solid, and the scale reference's collider is disabled.
            Assert.False(cage.enabled);
            Assert.True(door.enabled && door.isTrigger);
            Assert.True(dock.enabled && !dock.isTrigger);
            Assert.False(refWall.enabled);
            // A trigger added afterwards stays a trigger even when EnsureStationSolidHull is
            // called again.
            BoxCollider late = Wall(station, "Collision_Late");
            late.isTrigger = true;
            SparkChaseEnvironmentHits.EnsureStationSolidHull();
            Assert.True(late.isTrigger);

            // Null and colliders under Spark_ScaleRef_ objects are ignored as camera obstacles;
            // the station's core collider is not.
            Assert.True(SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(null));
            Assert.True(SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(aquila.Find("Aquila_Hull").GetComponent<Collider>()));
            Assert.True(SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(Wall(new GameObject("Spark_ScaleRef_Extra").transform, "Hull")));
            Assert.False(SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(station.Find("Collision_Core").GetComponent<Collider>()));
        }
    }

    // A kit door script, matched by its type name only.
    public class DoorDoubleSlide : MonoBehaviour
    {
    }
}
