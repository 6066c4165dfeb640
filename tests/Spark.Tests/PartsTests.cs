// Parts of the flight page that run beside the pilot: the enemy mobs (F24), cabin fixtures (F25), the hull yard
// (F28), combat effects and hull measures (F33), the retired parts whose calls still work (F36), the HUD graphics.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Spark.Tests
{
    /// <summary>
    /// Every test starts the flight page afresh with Play.Start and then drives it with frames,
    /// timed runs and simulated input, checking scene objects found by name or type.
    /// </summary>
    public class PartsTests
    {
        /// <summary>
        /// Writes both the rigidbody position and the transform position, so physics sees the jump
        /// on its next step and transform reads see it in the same frame.
        /// </summary>
        static void PutPlayer(Vector3 at)
        {
            var ship = Object.FindFirstObjectByType<ShuttleFlightController>();
            ship.GetComponent<Rigidbody>().position = at;
            ship.transform.position = at;
        }

        /// <summary>
        /// One mob per class in class order, each with its class hull hp; a second Ensure adds
        /// none; patrol stays near Home; aggro starts inside sight, turns the mob and ends past
        /// every leash.
        /// </summary>
        [Fact]
        public void OneMobAClassPatrolsTakesAggroTurnsToThePlayerAndDropsIt()
        {
            Play.Start("flight");
            // A fixed seed set after the page starts makes the patrol path the same on every run,
            // so the distance checks below are repeatable.
            Random.InitState(7);
            Play.Frames(3);
            Transform root = GameObject.Find("Spark_TargetDrifters").transform;
            var mobs = root.GetComponentsInChildren<SparkExhibitionMob>();
            Assert.Equal(SparkCombatCanon.ClassCount, mobs.Length);
            for (int c = 0; c < mobs.Length; c++)
            {
                Assert.Equal(c, mobs[c].ClassIndex);
                Assert.Equal(SparkCombatCanon.HullHpForClass(c), mobs[c].GetComponent<SparkGunSightTarget>().hp);
            }
            // A second Ensure must reuse the existing group: the same mob array comes back and all
            // mobs share one parent.
            SparkTargetDrifters.Ensure();
            Assert.Equal(mobs, root.GetComponentsInChildren<SparkExhibitionMob>());
            Assert.Single(Object.FindObjectsByType<SparkExhibitionMob>(FindObjectsSortMode.None).Select(m => m.transform.parent).Distinct());

            SparkExhibitionMob mob = mobs[0];
            Vector3 start = mob.transform.position;
            Play.Run("run 3");
            Assert.False(mob.IsAggro);
            Assert.True(Vector3.Distance(start, mob.transform.position) > 20f);
            Assert.True(Vector3.Distance(mob.Home, mob.transform.position) < SparkWorldScale.MetersToUnits(3200f));

            // A heading 70 degrees off the mob's nose about the up axis puts the player well off
            // the nose, so the turn toward it can be measured.
            Vector3 side = Quaternion.AngleAxis(70f, Vector3.up) * mob.transform.forward;
            Vector3 outward = (mob.transform.position - root.position).normalized;
            PutPlayer(mob.transform.position + outward * SparkWorldScale.MetersToUnits(3000f));  // beyond sight
            Play.Run("run 0.5");
            Assert.False(mob.IsAggro);
            PutPlayer(mob.transform.position + side * SparkWorldScale.MetersToUnits(900f));
            Play.Run("frames 2");
            Assert.True(mob.IsAggro);
            Transform player = Object.FindFirstObjectByType<ShuttleFlightController>().transform;
            float before = Vector3.Angle(mob.transform.forward, player.position - mob.transform.position);
            Play.Run("run 1");
            float after = Vector3.Angle(mob.transform.forward, player.position - mob.transform.position);
            // One second of chasing must close the angle between the mob's nose and the player by
            // more than 20 degrees.
            Assert.True(after < before - 20f);

            PutPlayer(mob.Home + Vector3.up * SparkWorldScale.MetersToUnits(9000f));
            Play.Run("frames 2");   // beyond every leash: allies no longer hold each other in combat
            Assert.DoesNotContain(mobs, m => m.IsAggro);
        }

        /// <summary>
        /// Allied aggro is held through a living ally. Killing the heavy class 5 mob ends both its
        /// own aggro and that of the class 0 ally within two frames.
        /// </summary>
        [Fact]
        public void AMobKilledInCombatNoLongerHoldsAnAllyInCombat()
        {
            Play.Start("flight");
            Play.Run("run 2.6");   // past the spawn grace
            var mobs = Object.FindObjectsByType<SparkExhibitionMob>(FindObjectsSortMode.None).OrderBy(m => m.ClassIndex).ToArray();
            SparkExhibitionMob heavy = mobs[5], ally = mobs[0];
            // The player is beyond the ally's leash and sight, 2000 m above the heavy mob's nose; the ally
            // flies 300 m beside the heavy mob, so it fights only through it.
            Vector3 player = ally.Home + Vector3.up * SparkWorldScale.MetersToUnits(4000f);
            // LookRotation(up, forward) points the heavy mob's nose straight up, at the player
            // 2000 m above it.
            heavy.transform.SetPositionAndRotation(player - Vector3.up * SparkWorldScale.MetersToUnits(2000f),
                Quaternion.LookRotation(Vector3.up, Vector3.forward));
            ally.transform.position = heavy.transform.position + Vector3.right * SparkWorldScale.MetersToUnits(300f);
            PutPlayer(player);
            Play.Run("frames 2");
            Assert.True(heavy.IsAggro);
            Assert.True(ally.IsAggro);

            SparkGunSightTarget hp = heavy.GetComponent<SparkGunSightTarget>();
            hp.ApplyDamage(hp.hp);
            Play.Run("frames 2");
            Assert.False(heavy.IsAggro);
            Assert.False(ally.IsAggro);
        }

        /// <summary>
        /// A mob placed 20 m past its engage range, facing away from the station, must turn more
        /// than 8 degrees off that line within 0.4 s instead of flying straight on.
        /// </summary>
        [Fact]
        public void AnApproachingMobStopsClosingOnItsFormationPointWithin40Metres()
        {
            Play.Start("flight");
            Play.Frames(3);
            var mobs = Object.FindObjectsByType<SparkExhibitionMob>(FindObjectsSortMode.None).OrderBy(m => m.ClassIndex).ToArray();
            Object.Destroy(mobs[0].gameObject);   // five left: the class-3 mob holds the middle slot, its point on its line to the player
            Play.Run("run 2.6");                  // past the spawn grace, before the first fleet order
            // The array still holds the destroyed entry at index 0, so mobs[3] is still the class
            // 3 mob.
            SparkExhibitionMob mob = mobs[3];
            Vector3 away = -GameObject.Find("P_Station UNC Ptolemy").transform.forward;
            mob.transform.rotation = Quaternion.LookRotation(away, Vector3.up);
            // The engage range is 55% of class 3's preferred minimum plus 45% of its preferred
            // maximum, in units. For example, 400 m and 800 m would give 220 + 360 = 580 m; the
            // player sits 20 m beyond that.
            float engage = SparkWorldScale.MetersToUnits(SparkCombatCanon.PreferMinM[3] * 0.55f + SparkCombatCanon.PreferMaxM[3] * 0.45f);
            PutPlayer(mob.transform.position + away * (engage + SparkWorldScale.MetersToUnits(20f)));
            Play.Run("run 0.4");
            Assert.True(mob.IsAggro);
            Assert.True(Vector3.Angle(away, mob.transform.forward) > 8f);   // 20 m off its point: it sheers off to strafe
        }

        /// <summary>
        /// A Ctrl drag moves a cabin fixture and a Ctrl wheel step pushes it. The drag end is
        /// written to spark_cabin_layout.json at once, and the fixture and ship pose return after a
        /// restart.
        /// </summary>
        [Fact]
        public void CabinFixturesMoveByCtrlDragAndWheelAndComeBackWithTheShipAfterARestart()
        {
            string dir = Play.Start("flight");
            Play.Frames(3);
            Play.Tap(Key.T);   // the seat view shows the cabin
            Play.Run("wheel 120", "run 1");
            Transform dash = GameObject.Find("P_Cockpit_Tech_02").transform;
            Vector3 home = dash.localPosition;
            // The dash's own screen point, so the second drag starts on the fixture rather than on
            // empty space.
            Vector2 at = Camera.main.WorldToScreenPoint(dash.position);

            // Ctrl stays held from here through the wheel step at the end of the next batch.
            Play.Run("key LeftCtrl down", "mouse 1900 1000", "frames 1", "button left down", "frames 1",
                "mouse 1850 950", "frames 1", "button left up", "frames 1");   // nothing under the pointer
            Assert.Equal(home, dash.localPosition);
            Play.Run("mouse " + at.x + " " + at.y, "frames 1", "button left down", "frames 1",
                "mouse " + (at.x + 100f) + " " + (at.y + 50f), "frames 1", "button left up", "frames 1",
                "wheel 120", "frames 1", "key LeftCtrl up", "frames 1");
            Vector3 moved = dash.localPosition;
            // The local moves are checked as ranges because they come from a pixel drag mapped
            // through the seat camera.
            Assert.InRange(moved.x - home.x, 0.3f, 0.45f);
            Assert.InRange(moved.y - home.y, 0.1f, 0.25f);
            Assert.InRange(moved.z - home.z, 0.02f, 0.06f);
            string file = Path.Combine(dir, "spark_cabin_layout.json");
            // The saved entry is picked by a path ending in the fixture name with the #0 suffix;
            // Single throws if none or several match.
            SparkCabinPose saved = JsonUtility.FromJson<SparkCabinLayout>(File.ReadAllText(file)).items
                .Single(p => p.path.EndsWith("P_Cockpit_Tech_02#0"));
            Assert.Equal(new Vector2(moved.x, moved.y), new Vector2(saved.px, saved.py));   // the drag's end; the wheel push waits for quit

            Play.Run("wheel 120", "frames 1");   // without Ctrl the wheel is the throttle again
            Assert.Equal(moved, dash.localPosition);
            Transform ship = Object.FindFirstObjectByType<ShuttleFlightController>().transform;
            Play.Run("run 1");
            Vector3 shipAt = ship.position;
            Assert.True(shipAt.z > 1f);
            Play.Run("quit");

            Play.Restart("flight");
            Play.Frames(3);
            ship = Object.FindFirstObjectByType<ShuttleFlightController>().transform;
            Assert.True(Vector3.Distance(shipAt, ship.position) < 0.01f);
            Play.Tap(Key.T);
            Assert.Equal(moved, GameObject.Find("P_Cockpit_Tech_02").transform.localPosition);

            // A dock bay in the scene places only a ship that has no saved pose.
            Play.Run("quit");
            // The restart's callback puts HangarBay_00 at z 900, far from shipAt, so a ship placed
            // at the bay would fail the 0.01 distance check.
            Play.Restart("flight", "", () => new GameObject("HangarBay_00").transform.position = new Vector3(0f, 0f, 900f));
            Play.Frames(3);
            ship = Object.FindFirstObjectByType<ShuttleFlightController>().transform;
            Assert.True(Vector3.Distance(shipAt, ship.position) < 0.01f);

            // A damaged layout file is passed over like a missing one: the cabin still starts hidden
            // in the chase view.
            foreach (string copy in new[] { file, Path.Combine(Application.dataPath, "SPARK", "Flight", "spark_cabin_layout.json") })
                File.WriteAllText(copy, "{\"items\":[{\"path\":\"_Props");
            // Both the layout in the run folder and the copy under Application.dataPath now hold
            // the same cut-off JSON, so neither can supply a layout on this restart.
            Play.Restart("flight");
            Play.Frames(3);
            Assert.False(GameObject.Find("Spark_Shuttle").transform.Find("_Props").gameObject.activeSelf);
        }

        /// <summary>
        /// The hull yard exists once, each temporary exhibit removes the one it replaces, and the
        /// yard can be destroyed and built again.
        /// </summary>
        [Fact]
        public void HullYardStandsOnceAndClearsTheTempExhibitsWhichRebuildAndGo()
        {
            Play.Start("flight");
            Play.Frames(3);
            SparkSmallHullYard yard = Assert.Single(Object.FindObjectsByType<SparkSmallHullYard>(FindObjectsSortMode.None));
            Assert.Equal(SparkSmallHullYard.RootName, yard.name);
            Assert.Contains(Play.Log, l => l.Contains("LightFox18 not found"));   // the kit hulls are absent

            SparkFireRange.Ensure();
            SparkFireExhibit.Ensure();
            Assert.NotNull(GameObject.Find(SparkFireExhibit.RootName));
            SparkExplosionExhibit.Ensure();   // takes the fire exhibit's place
            Play.Frames(1);
            Assert.Null(GameObject.Find(SparkFireExhibit.RootName));
            Assert.NotNull(GameObject.Find(SparkFireRange.RootName));
            Assert.NotNull(GameObject.Find(SparkExplosionExhibit.RootName));

            SparkSmallHullYard.Ensure();
            // As with the exhibit swap, the removals made by the yard's Ensure are checked a frame
            // later; the existing yard is kept, not rebuilt.
            Play.Frames(1);
            Assert.Null(GameObject.Find(SparkFireRange.RootName));
            Assert.Null(GameObject.Find(SparkExplosionExhibit.RootName));
            Assert.Same(yard, Assert.Single(Object.FindObjectsByType<SparkSmallHullYard>(FindObjectsSortMode.None)));

            SparkSmallHullYard.DestroyYard();
            Play.Frames(1);
            Assert.Null(GameObject.Find(SparkSmallHullYard.RootName));
            // After DestroyYard, Ensure builds a new yard at once, and it can be found with no
            // frame passing.
            SparkSmallHullYard.Ensure();
            Assert.NotNull(GameObject.Find(SparkSmallHullYard.RootName));
        }

        /// <summary>
        /// Hull length can come from the mob class, from a class matched through the maxHp table,
        /// or from the world bounds. Fixed fallbacks cover objects with nothing to measure and
        /// null.
        /// </summary>
        [Fact]
        public void HullMeasuresReadTheMobClassTheHpTableOrTheWorldBounds()
        {
            Play.Start("flight");
            Play.Frames(3);
            var mobs = Object.FindObjectsByType<SparkExhibitionMob>(FindObjectsSortMode.None).OrderBy(m => m.ClassIndex).ToArray();
            Assert.Equal(210f, SparkCombatFx.ResolveHullLengthMeters(mobs[4].transform));
            // LargeClassFromIndex is the first large class: that mob counts as large and the one
            // below it does not.
            Assert.True(SparkCombatFx.IsLargeShipTarget(mobs[SparkCombatCanon.LargeClassFromIndex]));
            Assert.False(SparkCombatFx.IsLargeShipTarget(mobs[SparkCombatCanon.LargeClassFromIndex - 1]));
            Assert.True(SparkCombatFx.IsAquilaTarget(GameObject.Find("Launcher_L").transform));

            var parent = new GameObject("Scaled");
            parent.transform.localScale = Vector3.one * 2f;
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.transform.SetParent(parent.transform, false);
            hull.transform.localScale = new Vector3(4f, 2f, 10f);
            // Parent scale 2 times local scale 4, 2, 10 gives world bounds of 8 by 4 by 20, and
            // EstimateHullSize returns the longest side, 20.
            Assert.Equal(20f, SparkCombatFx.EstimateHullSize(parent.transform), 3);
            // Without a hull target the length comes from the bounds, giving 28 for this 20-unit
            // hull.
            Assert.Equal(28f, SparkCombatFx.ResolveHullLengthMeters(hull.transform), 3);
            var target = hull.AddComponent<SparkGunSightTarget>();
            // A maxHp 0.5 above class 2's table value still matches class 2, so the length becomes
            // that class's 110 m.
            target.maxHp = SparkCombatCanon.HullHp[2] + 0.5f;
            Assert.Equal(110f, SparkCombatFx.ResolveHullLengthMeters(hull.transform));
            target.maxHp = 1000f;   // no class has it: the bounds again
            Assert.Equal(28f, SparkCombatFx.ResolveHullLengthMeters(hull.transform), 3);
            Assert.False(SparkCombatFx.IsLargeShipTarget(hull.transform));

            var bare = new GameObject("ColliderOnly");
            bare.AddComponent<BoxCollider>().size = new Vector3(3f, 7f, 1f);
            // A collider alone is measured by its largest side, 7. An object with no renderer or
            // collider and a null transform both give 10, and a null transform's length is 55.
            Assert.Equal(7f, SparkCombatFx.EstimateHullSize(bare.transform), 3);
            Assert.Equal(10f, SparkCombatFx.EstimateHullSize(new GameObject("Empty").transform));
            Assert.Equal(10f, SparkCombatFx.EstimateHullSize(null));
            Assert.Equal(55f, SparkCombatFx.ResolveHullLengthMeters(null));
        }

        /// <summary>
        /// One death cloud starts at 35% of its full scale and 55% of its full light and reaches
        /// both after 3 s. It then dims while still growing and is gone after 9 s.
        /// </summary>
        [Fact]
        public void DeathPlasmaCloudGrowsHoldsFadesAndGoes()
        {
            Play.Start("flight");
            Play.Frames(2);
            // For a size of 200 the full scale is 19 and the full light intensity is 55.
            SparkDeathPlasmaCloudDriver cloud = SparkCombatFx.BeginDeathPlasmaCloud(new Vector3(0f, 50f, 500f), 200f);
            Light light = cloud.GetComponentInChildren<Light>();
            Assert.Equal(19f * 0.35f, cloud.transform.localScale.x, 3);
            Assert.Equal(55f * 0.55f, light.intensity, 2);
            Play.Run("run 3");
            Assert.Equal(19f, cloud.transform.localScale.x, 3);
            Assert.Equal(55f, light.intensity, 2);
            Play.Run("run 3");
            Assert.True(light.intensity < 55f && cloud.transform.localScale.x > 19f);
            Play.Run("run 3");
            // Unity's overloaded == reports a destroyed object as null, which is how the removal
            // is detected.
            Assert.True(cloud == null);

            SparkDeathPlasmaCloudDriver small = SparkCombatFx.BeginDeathPlasmaCloud(Vector3.zero, 0f);   // no size: 40 assumed
            Play.Run("run 3");
            Assert.Equal(5f, small.transform.localScale.x, 3);
        }

        /// <summary>
        /// Retire removes the optics objects, the look cursor exists once and stays hidden, and the
        /// panel Ensure deletes old panel objects while the pilot HUD remains.
        /// </summary>
        [Fact]
        public void RetiredOpticsCursorAndSensorPanelsCleanUpAndStayHidden()
        {
            Play.Start("flight");
            Play.Frames(3);
            Camera cam = Camera.main;
            var flight = Object.FindFirstObjectByType<ShuttleFlightController>();
            // A target object with the demo's name and a demo component are made first, so Retire
            // has something to remove.
            new GameObject(SparkSensorOpticsDemo.TargetName);
            new GameObject("Optics").AddComponent<SparkSensorOpticsDemo>();
            SparkSensorOpticsDemo.Retire();
            Play.Frames(1);
            Assert.Empty(Object.FindObjectsByType<SparkSensorOpticsDemo>(FindObjectsSortMode.None));
            Assert.Null(GameObject.Find(SparkSensorOpticsDemo.TargetName));
            Assert.False(SparkSensorOpticsDemo.HideLockChrome);

            SparkLookCursor.Ensure(flight);
            SparkLookCursor.Ensure(flight);
            Transform cursor = flight.transform.Find("Spark_Look_Cursor");
            Assert.Single(flight.GetComponents<SparkLookCursor>());
            Assert.False(cursor.gameObject.activeSelf);
            cursor.gameObject.SetActive(true);
            Play.Frames(1);
            Assert.False(cursor.gameObject.activeSelf);
            Assert.Equal(3, cursor.Find("Mark").childCount);

            // Old panel objects are placed under the ship's _Props and under the camera;
            // IsSceneSensor recognises the camera one and returns false for null.
            var oldShip = new GameObject("Spark_Holo_Left");
            oldShip.transform.SetParent(flight.transform.Find("_Props"), false);
            var oldCam = new GameObject(SparkSceneSensorPanels.RightName);
            oldCam.transform.SetParent(cam.transform, false);
            Assert.True(SparkSceneSensorPanels.IsSceneSensor(oldCam.transform));
            Assert.False(SparkSceneSensorPanels.IsSceneSensor((Transform)null));
            SparkSceneSensorPanels.Ensure(cam, flight.transform);
            Play.Frames(1);
            Assert.True(oldShip == null && oldCam == null);
            Assert.NotNull(SparkPilotHud.Instance);
        }

        /// <summary>
        /// Ensure returns the same component for the same camera, and Snap does nothing until the
        /// chase is active. Distance is capped at 400, and an active snap places the camera behind,
        /// above and facing the ship.
        /// </summary>
        [Fact]
        public void ChaseCameraSitsBehindTheShipOnlyWhileActive()
        {
            Play.Start("flight");
            Play.Frames(3);
            var ship = new GameObject("Probe_Ship").transform;
            ship.position = new Vector3(0f, 500f, 5000f);
            var camGo = new GameObject("ChaseCam");
            Camera cam = camGo.AddComponent<Camera>();
            SparkChaseThirdPerson chase = SparkChaseThirdPerson.Ensure(cam, ship);
            Assert.Same(chase, SparkChaseThirdPerson.Ensure(cam, ship));
            chase.Snap(ship, Quaternion.identity);
            Assert.Equal(Vector3.zero, camGo.transform.position);   // not active yet

            chase.SetChaseActive(true);
            chase.SetDistance(1000f);   // held to 400
            Assert.Equal(400f, chase.cameraDistance);
            // With the distance set to 70 and the second argument true, the snap puts the camera
            // more than 60 units behind the ship along z and above it.
            chase.SetDistance(70f, true);
            chase.Snap(ship, Quaternion.identity);
            Vector3 off = camGo.transform.position - ship.position;
            Assert.True(off.z < -60f && off.y > 0f);
            // A positive dot product between the camera's forward and the direction to the ship
            // means the camera looks toward it.
            Assert.True(Vector3.Dot(camGo.transform.forward, ship.position - camGo.transform.position) > 0f);
            Assert.Null(SparkChaseThirdPerson.Ensure(null, ship));
        }

        /// <summary>
        /// For a screen rectangle at depth 10, the 40 bracket vertices project back onto its
        /// corner, centre and tick. Hide, or a null camera, turns the renderer off.
        /// </summary>
        [Fact]
        public void BracketMeshFollowsTheScreenRectangleAndHides()
        {
            Play.Start("flight");
            Play.Frames(2);
            Camera cam = Camera.main;
            SparkBraceOverlayDraw.SetBox(cam, new Rect(900f, 500f, 120f, 80f), 10f);
            var host = GameObject.Find("Spark_BraceWorld");
            Vector3[] v = host.GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.Equal(40, v.Length);
            Assert.True(host.GetComponent<MeshRenderer>().enabled);
            Vector3 bl = cam.WorldToScreenPoint(v[0]);   // top-left corner, its vertical arm
            Assert.Equal(900f, bl.x, 2);
            Assert.Equal(10f, bl.z, 2);
            // The midpoint of vertices 36 and 38 is the centre pip: 900 + 120/2 = 960 and 500 +
            // 80/2 = 540.
            Vector3 pip = cam.WorldToScreenPoint((v[36] + v[38]) * 0.5f);
            Assert.Equal(960f, pip.x, 2);
            Assert.Equal(540f, pip.y, 2);
            Vector3 tickOut = cam.WorldToScreenPoint(v[32]);
            // Vertex 32 is a tick end 16 pixels in from the right edge, which is at 900 + 120 =
            // 1020.
            Assert.Equal(1020f - 16f, tickOut.x, 2);

            SparkBraceOverlayDraw.TickLengths(20f, 10f, out float outer, out float inner);
            Assert.Equal(8.4f, outer, 3);
            Assert.Equal(2.8f, inner, 3);
            SparkBraceOverlayDraw.Hide();
            Assert.False(host.GetComponent<MeshRenderer>().enabled);
            SparkBraceOverlayDraw.SetBox(null, new Rect(0f, 0f, 10f, 10f), 1f);
            Assert.False(host.GetComponent<MeshRenderer>().enabled);
        }

        /// <summary>
        /// The wreck field moves with the dying ship's velocity, and scrap spin follows scaled
        /// time.
        /// </summary>
        [Fact]
        public void WreckFieldDriftsWithTheShipAndItsScrapTurnsByItsRate()
        {
            Play.Start("flight");
            Play.Frames(2);
            var ship = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ship.transform.position = new Vector3(0f, 300f, 3000f);
            var body = ship.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.linearVelocity = new Vector3(20f, 0f, 0f);
            SparkShipBreakup.SpawnWreckField(ship.transform);
            var field = GameObject.Find("Spark_WreckField");
            Assert.NotNull(field.GetComponent<SparkWreckField>());
            var scrap = field.GetComponentInChildren<SparkWreckScrapSpin>();
            Assert.StartsWith("Spark_HullScrap_", scrap.name);
            Assert.False(scrap.GetComponent<Collider>().enabled);
            Vector3 from = field.transform.position;
            Play.Run("run 1");
            // With the ship moving 20 units per second along x, the field moves between 6 and 7.5
            // units in one second.
            Assert.InRange(field.transform.position.x - from.x, 6f, 7.5f);

            var spin = new GameObject("Scrap").AddComponent<SparkWreckScrapSpin>();
            spin.Angular = new Vector3(0f, 45f, 0f);
            Play.Run("run 1");
            Assert.Equal(45f, spin.transform.eulerAngles.y, 0);
            // At time scale 0, ten frames add no rotation; the scale is set back to 1 so the rest
            // of the run is not frozen.
            Time.timeScale = 0f;
            Play.Run("frames 10");
            Time.timeScale = 1f;
            Assert.Equal(45f, spin.transform.eulerAngles.y, 0);
        }

        /// <summary>
        /// The crawler gives a hull without colliders a mesh collider, lays out eight anchors,
        /// starts on the top face and stays on the hull while it crawls.
        /// </summary>
        [Fact]
        public void HullCrawlerSticksToThePrimitiveShipAndCrawls()
        {
            Play.Start("flight");
            Play.Frames(2);
            var ship = new GameObject("Primitive_Ship");
            ship.transform.position = new Vector3(0f, 300f, 3000f);
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube's own collider is removed, so the MeshCollider found below can only come
            // from Spawn.
            Object.DestroyImmediate(hull.GetComponent<Collider>());
            hull.transform.SetParent(ship.transform, false);
            hull.transform.localScale = new Vector3(10f, 4f, 30f);
            SparkMimicHullDriver driver = SparkMimicHullDriver.Spawn(ship.transform, null);
            MeshCollider skin = hull.GetComponent<MeshCollider>();
            Assert.NotNull(skin);   // a hull without colliders gets them
            Assert.Equal(8, driver.transform.Find("Mimic_Anchors").childCount);
            // The crawler starts on the top face, its height (0.45 for a 30 m span) above it.
            MimicSpace.Mimic bug = driver.GetComponentInChildren<MimicSpace.Mimic>();
            // 300 for the ship, plus 2 for half the cube's height of 4, plus the 0.45 crawler
            // height.
            Assert.Equal(new Vector3(0f, 302.45f, 3000f), bug.transform.position);
            Assert.Equal(Vector3.up, bug.SurfaceUp);
            Play.Frames(90);
            Vector3 p = bug.transform.position;
            Assert.True(p.x > 0.1f, "crawls toward the side anchor: " + p);
            // A ray cast from 5 units out along the surface normal must hit the hull's mesh
            // collider at 5.4 to 5.5, which is 5 plus about the crawler's height.
            Assert.True(Physics.Raycast(p + bug.SurfaceUp * 5f, -bug.SurfaceUp, out RaycastHit hit, 10f));
            Assert.Same(skin, hit.collider);
            Assert.InRange(hit.distance, 5.4f, 5.5f);
            Assert.Null(SparkMimicHullDriver.Spawn(null, null));
        }

        /// <summary>
        /// Builds a fresh overlay canvas with one w by h graphic of type T. The settings are
        /// applied before the graphic is marked dirty, and one frame passes so LastMeshVertices
        /// holds the rebuilt mesh.
        /// </summary>
        static T Draw<T>(float w, float h, Action<T> set) where T : Graphic
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(w, h);
            T g = go.AddComponent<T>();
            set(g);
            g.SetAllDirty();
            Play.Frames(1);
            return g;
        }

        [Fact]
        public void HudGraphicsMeshesFollowTheirThickness()
        {
            Play.Start("flight");
            Play.Frames(1);
            // Vertex 1 is the inner point of the first outer corner (outline, frame) or of angle 0 (ring).
            var outline = Draw<SparkRectOutlineGraphic>(100f, 60f, g => g.Thickness = 4f);
            // For a 100 by 60 outline the first outer corner is (-50, -30), so thickness 4 puts
            // the inner point at (-46, -26) and thickness 10 puts it at (-40, -20).
            Assert.Equal(new Vector3(-46f, -26f, 0f), outline.LastMeshVertices[1].position);
            outline.Thickness = 10f;
            Play.Frames(1);
            Assert.Equal(new Vector3(-40f, -20f, 0f), outline.LastMeshVertices[1].position);
            outline.Thickness = 0f;
            Play.Frames(1);
            Assert.Empty(outline.LastMeshVertices);

            var thin = Draw<SparkSightRingGraphic>(80f, 80f, g => g.Thickness = 5f);
            var thick = Draw<SparkSightRingGraphic>(80f, 80f, g => g.Thickness = 15f);
            // An 80 by 80 ring has radius 40. Vertex 0 is the outer point at angle 0, and vertex 1
            // sits at 40 minus the thickness: 35 or 25.
            Assert.Equal(new Vector3(40f, 0f, 0f), thin.LastMeshVertices[0].position);
            Assert.Equal(35f, thin.LastMeshVertices[1].position.x, 3);
            Assert.Equal(25f, thick.LastMeshVertices[1].position.x, 3);
            Assert.Equal(96, thick.LastMeshVertices.Length);

            var frame = Draw<SparkSightFrameGraphic>(100f, 100f, g => { g.Thickness = 4f; g.Chamfer = 10f; });
            // The inner point shifts along the chamfer: x = -50 + 10 + 4 × 0.41421356 (√2 − 1, the
            // tangent of 22.5 degrees) and y = -50 + 4. With thickness 8, y becomes -42.
            Assert.Equal(new Vector3(-50f + 10f + 4f * 0.41421356f, -46f, 0f), frame.LastMeshVertices[1].position);
            frame.Thickness = 8f;
            Play.Frames(1);
            Assert.Equal(-42f, frame.LastMeshVertices[1].position.y, 3);
        }
    }
}
