// F16-F19: the spec bar's strike and support abilities, fired by clicking their slots.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    public class AbilityTests
    {
        /// <summary>
        /// The first ShuttleFlightController found stands for the player's ship; the tests use its
        /// transform for lock checks and its hull component.
        /// </summary>
        static ShuttleFlightController Ship()
        {
            return Object.FindAnyObjectByType<ShuttleFlightController>();
        }

        // A short right click on the slot (a left click would fire the guns too, which these tests don't count).
        static void ClickSlot(string name)
        {
            // GameObject.Find returns null for a missing or inactive object, so the slot must be
            // active in the started scene or GetComponent throws.
            Play.Click(Play.ScreenCentre(GameObject.Find(name).GetComponent<SparkSpecSlot>()), 1);
        }

        [Fact]
        public void DroneSwarmStrikesTheLockedTargetAndLeaves()
        {
            Play.Start("flight");
            SparkGunSightTarget bogey = Play.Target("Bogey", new Vector3(0f, 0f, 200f), 10f, 500f);
            EngineHost.Run(2f);
            // Two seconds of play let the lock settle on the bogey; the swarm is then expected to
            // take this same transform as its target.
            Assert.Equal(bogey.transform, SparkAim.LockedTarget(Ship().transform));

            ClickSlot("Spec_Drone");
            var swarm = Object.FindAnyObjectByType<SparkDroneSwarmController>();
            Assert.Same(bogey.transform, swarm.Target);
            SparkDroneAgent[] drones = Object.FindObjectsByType<SparkDroneAgent>(FindObjectsSortMode.None);
            Assert.Equal(10, drones.Length);
            // The first drone's distance to the target at launch; five seconds later it must be at
            // least 60 m shorter.
            float before = Vector3.Distance(drones[0].transform.position, bogey.transform.position);

            // A second click while the swarm is out is refused: still one swarm.
            EngineHost.Run(5f);
            ClickSlot("Spec_Drone");
            // Assert.Single also fails on zero, so this checks both that no second swarm was made
            // and that the first still exists.
            Assert.Single(Object.FindObjectsByType<SparkDroneSwarmController>(FindObjectsSortMode.None));
            Assert.True(Vector3.Distance(drones[0].transform.position, bogey.transform.position) < before - 60f);

            // Every drone dives in once (12 each) and the swarm ends with its last drone.
            EngineHost.Run(13f);
            // Ten drones at 12 each take 120 from 500, leaving exactly 380 hp.
            Assert.Equal(500f - 10 * 12f, bogey.hp);
            Assert.Empty(Object.FindObjectsByType<SparkDroneAgent>(FindObjectsSortMode.None));
            Assert.Null(Object.FindAnyObjectByType<SparkDroneSwarmController>());
        }

        [Fact]
        public void DroneSwarmRetargetsTheNearestWhenItsTargetIsLostElseDetonates()
        {
            Play.Start("flight");
            // near is 120 m out on the z axis; next is about 155 m from the origin and 50 m from
            // near.
            SparkGunSightTarget near = Play.Target("Bogey", new Vector3(0f, 0f, 120f), 10f, 500f);
            SparkGunSightTarget next = Play.Target("Bogey", new Vector3(40f, 0f, 150f), 10f, 500f);
            EngineHost.Run(2f);
            ClickSlot("Spec_Drone");
            var swarm = Object.FindAnyObjectByType<SparkDroneSwarmController>();
            Assert.Same(near.transform, swarm.Target);

            EngineHost.Run(3f);
            // Object.Destroy takes effect only at the end of the frame, so frames are stepped
            // before the target is checked again.
            Object.Destroy(near.gameObject);
            EngineHost.Frames(2);
            // Two frames after near is gone, the swarm must point at next with all ten drones
            // still out.
            Assert.Same(next.transform, swarm.Target);
            Assert.Equal(10, Object.FindObjectsByType<SparkDroneAgent>(FindObjectsSortMode.None).Length);

            // Nothing else within 160 m: every drone blows where it is and the swarm ends.
            Object.Destroy(next.gameObject);
            EngineHost.Frames(3);
            Assert.Empty(Object.FindObjectsByType<SparkDroneAgent>(FindObjectsSortMode.None));
            Assert.Null(Object.FindAnyObjectByType<SparkDroneSwarmController>());
        }

        [Fact]
        public void RepairSwarmHealsADamagedHullThenLeaves()
        {
            Play.Start("flight");
            EngineHost.Frames(5);
            GameObject.Find("Spark_TargetDrifters").SetActive(false);   // no mob fire on the hull these 30 s
            Transform ship = Ship().transform;
            SparkShipHull hull = ship.GetComponent<SparkShipHull>();
            // The later check expects 225 (compared to 0 decimal places); 15 s at 3 Hp/s adds 45,
            // so the hull must be at 180 after this damage.
            hull.ApplyDamageAmount(120f);
            Assert.True(SparkShipHull.ShipNeedsRepair(ship));

            ClickSlot("Spec_Repair");
            var swarm = Object.FindAnyObjectByType<SparkRepairSwarmController>();
            Assert.NotNull(swarm);
            EngineHost.Run(4f);
            // GetComponentsInChildren skips inactive objects by default, so only active repair
            // drones count here.
            Assert.Equal(2, ship.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("Spark_RepairDrone_")));
            // A click while the swarm works is refused (the same swarm carries on).
            ClickSlot("Spec_Repair");
            Assert.Same(swarm, Object.FindAnyObjectByType<SparkRepairSwarmController>());

            // 15 s of 3 Hp/s once the pods are down, then the drones dock and the swarm is gone.
            EngineHost.Run(26f);
            Assert.Equal(225f, hull.Hp, 0);
            Assert.Null(Object.FindAnyObjectByType<SparkRepairSwarmController>());
            Assert.DoesNotContain(ship.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("Spark_RepairDrone_"));
        }

        [Fact]
        public void VlsSalvoOfTwelveRisesTurnsAndHitsThenTheControllerIsGone()
        {
            Play.Start("flight");
            SparkGunSightTarget bogey = Play.Target("Bogey", new Vector3(150f, 0f, 500f), 10f, 500f);
            EngineHost.Run(2f);
            Assert.Equal(bogey.transform, SparkAim.LockedTarget(Ship().transform));

            ClickSlot("Spec_Silo");
            var topY = new Dictionary<SparkVlsMissile, float>();
            var closest = new Dictionary<SparkVlsMissile, float>();
            // The loop runs at most 600 steps of 0.1 s (60 s) and stops as soon as no salvo
            // controller is left.
            for (int i = 0; i < 600 && Object.FindAnyObjectByType<SparkVlsSalvoController>() != null; i++)
            {
                EngineHost.Run(0.1f);
                foreach (SparkVlsMissile m in Object.FindObjectsByType<SparkVlsMissile>(FindObjectsSortMode.None))
                {
                    // For each missile, the highest y and the nearest distance to the target are
                    // kept at 0.1 s steps; keys stay after a missile is destroyed, so the counts
                    // cover the whole salvo.
                    topY[m] = Mathf.Max(topY.TryGetValue(m, out float y) ? y : float.MinValue, m.transform.position.y);
                    float d = Vector3.Distance(m.transform.position, bogey.transform.position);
                    closest[m] = Mathf.Min(closest.TryGetValue(m, out float c) ? c : float.MaxValue, d);
                }
            }
            Assert.Equal(12, topY.Count);
            // Each missile must rise above 60 in y and pass within 40 m of the target, and twelve
            // hits of 14 take 168 from 500.
            Assert.All(topY.Values, y => Assert.True(y > 60f));
            Assert.All(closest.Values, d => Assert.True(d < 40f));
            Assert.Equal(500f - 12 * 14f, bogey.hp);
            Assert.Null(Object.FindAnyObjectByType<SparkVlsSalvoController>());

            // A salvo whose target is gone flies on; each missile ends after its life and still
            // reports, so the controller goes too.
            EngineHost.Run(10f);
            ClickSlot("Spec_Silo");
            EngineHost.Run(3f);
            Object.Destroy(bogey.gameObject);
            EngineHost.Run(30f);
            // 33 s after launch (3 + 30) all twelve missiles still fly; by 68 s (+35) all are
            // gone, which brackets a missile's life.
            Assert.Equal(12, Object.FindObjectsByType<SparkVlsMissile>(FindObjectsSortMode.None).Length);
            EngineHost.Run(35f);
            Assert.Empty(Object.FindObjectsByType<SparkVlsMissile>(FindObjectsSortMode.None));
            Assert.Null(Object.FindAnyObjectByType<SparkVlsSalvoController>());
        }

        [Fact]
        public void VlsSalvosWithoutALockReuseOnePracticeShip()
        {
            Play.Start("flight");
            // Spark_ScaleRefs is switched off before the lock is read, and the test needs
            // LockedTarget to be null.
            GameObject.Find("Spark_ScaleRefs").SetActive(false);
            EngineHost.Run(2f);
            Assert.Null(SparkAim.LockedTarget(Ship().transform));

            ClickSlot("Spec_Silo");
            EngineHost.Run(12f);
            ClickSlot("Spec_Silo");
            // The first salvo's controller still exists 12 s after its click, so two salvos are
            // out at once.
            Assert.Equal(2, Object.FindObjectsByType<SparkVlsSalvoController>(FindObjectsSortMode.None).Length);
            // Inactive objects are included so that a second, hidden practice ship would also be
            // counted.
            SparkGunSightTarget[] practice = Object.FindObjectsByType<SparkGunSightTarget>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => t.name == "Spark_Vls_PracticeShip").ToArray();
            Assert.Single(practice);
            Assert.True(practice[0].gameObject.activeSelf);
        }
        [Fact]
        public void AtomBombClimbsDivesDetonatesCoolsAndEachBlastRaisesTheHullTier()
        {
            Play.Start("flight");
            EngineHost.Frames(5);
            GameObject.Find("Spark_TargetDrifters").SetActive(false);   // no mob fire on the hull these 28 s
            Transform ship = Ship().transform;
            SparkShipHull hull = ship.GetComponent<SparkShipHull>();

            ClickSlot("Spec_Atom");
            // The stage and fill are static on SparkAtomBombController and are read straight after
            // the click; TryLaunch returns false while a bomb is up.
            Assert.Equal(SparkAtomBombController.UiStage.Ascent, SparkAtomBombController.Ui);
            Assert.False(SparkAtomBombController.TryLaunch(ship));
            float fill = SparkAtomBombController.UiFillRemaining;
            EngineHost.Run(1f);
            Assert.Equal(SparkAtomBombController.UiStage.Ascent, SparkAtomBombController.Ui);
            Assert.True(SparkAtomBombController.UiFillRemaining < fill);
            EngineHost.Run(2f);
            // Three seconds after launch the stage is Dive, and within it the fill counts down
            // again.
            Assert.Equal(SparkAtomBombController.UiStage.Dive, SparkAtomBombController.Ui);
            fill = SparkAtomBombController.UiFillRemaining;
            EngineHost.Run(1f);
            Assert.True(SparkAtomBombController.UiFillRemaining < fill);

            // Timed detonation at the end of the dive, then the counter-strike leaves a Light hull.
            EngineHost.Run(5f);
            // Nine seconds after launch the cooldown has begun and an object named Spark_AtomNuke
            // exists.
            Assert.Equal(SparkAtomBombController.UiStage.Cooldown, SparkAtomBombController.Ui);
            Assert.NotNull(GameObject.Find("Spark_AtomNuke"));
            fill = SparkAtomBombController.UiFillRemaining;
            EngineHost.Run(3f);
            Assert.True(SparkAtomBombController.UiFillRemaining < fill);
            // Hp is compared exactly: 300 × 0.75 = 225 after the first strike and 300 × 0.5 = 150
            // after the second.
            Assert.Equal(300f * 0.75f, hull.Hp);
            ClickSlot("Spec_Atom");
            // A click during the cooldown leaves the stage unchanged, and ten more seconds bring
            // it to Ready.
            Assert.Equal(SparkAtomBombController.UiStage.Cooldown, SparkAtomBombController.Ui);
            EngineHost.Run(10f);
            Assert.Equal(SparkAtomBombController.UiStage.Ready, SparkAtomBombController.Ui);

            // Second launch: a click during the dive blows the bomb at once; the next strike is Medium.
            ClickSlot("Spec_Atom");
            EngineHost.Run(3f);
            Assert.Equal(SparkAtomBombController.UiStage.Dive, SparkAtomBombController.Ui);
            ClickSlot("Spec_Atom");
            Assert.Equal(SparkAtomBombController.UiStage.Cooldown, SparkAtomBombController.Ui);
            // A fill above 0.95 right after the early blast shows the cooldown has only just
            // started.
            Assert.True(SparkAtomBombController.UiFillRemaining > 0.95f);
            EngineHost.Run(3f);
            Assert.Equal(300f * 0.5f, hull.Hp);
        }
    }
}
