// F8 target lock, F9 locked-target readout, F10 contact marks, F11 ship radar, F12 IFF toggle, F31 target
// identity: what the pilot picks, sees and reads about targets on the flight page.
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Spark.Tests
{
    public class TargetingTests
    {
        static Vector2 OnScreen(Component c)
        {
            Vector3 p = Camera.main.WorldToScreenPoint(c.transform.position);
            return new Vector2(p.x, p.y);
        }

        [Fact]
        public void LockPicksByShortRightClickAutoLocksTheNearestHostileInViewAndClearsOnEmptyClick()
        {
            Play.Start("flight");
            SparkGunSightTarget raider = Play.Target("Raider", new Vector3(40f, 0f, 300f), 20f);
            Play.Target("Raider_Astern", new Vector3(0f, 0f, -200f), 20f);
            SparkGunSightTarget hauler = Play.Target("Neutral_Hauler", new Vector3(-120f, 30f, 400f), 20f);
            Play.Frames(2);
            // Nearest hostile the guns can see: not the nearer one astern, not the neutral.
            Assert.Same(raider.GetComponent<SparkTargetable>(), SparkTargetLock.Current);
            Assert.False(SparkTargetLock.IsPinned);

            Play.Click(OnScreen(hauler), 1);
            Assert.Same(hauler.GetComponent<SparkTargetable>(), SparkTargetLock.Current);
            Assert.True(SparkTargetLock.IsPinned);

            // Holding the right button is a look, not a pick.
            Mouse.current.SetPosition(OnScreen(raider));
            Play.Run("button right down", "run 0.5", "button right up", "frames 1");
            Assert.Same(hauler.GetComponent<SparkTargetable>(), SparkTargetLock.Current);

            // A click on empty sky drops the pin; the auto lock takes the nearest hostile again.
            Play.Click(new Vector2(960f, 1000f), 1);
            Assert.Null(SparkTargetLock.Pinned);
            Assert.Same(raider.GetComponent<SparkTargetable>(), SparkTargetLock.Current);

            // A dead target is dropped.
            raider.ApplyDamage(1000f);
            Play.Frames(1);
            Assert.NotSame(raider.GetComponent<SparkTargetable>(), SparkTargetLock.Current);
        }

        [Fact]
        public void LockedTargetReadoutShowsNameRangeLightTimeAndHull()
        {
            Play.Start("flight");
            SparkGunSightTarget raider = Play.Target("Spark_Raider", new Vector3(0f, 0f, 500f), 20f, 200f);
            GameObject beacon = GameObject.CreatePrimitive(PrimitiveType.Cube);
            beacon.name = "Beacon";
            beacon.transform.position = new Vector3(-150f, 40f, 800f);
            beacon.transform.localScale = Vector3.one * 20f;
            beacon.AddComponent<SparkTargetable>();
            Play.Frames(2);
            Text label = Hud().GetComponentInChildren<Text>();
            Assert.Equal("Raider · 700 m · Δt 2.3 µs · Hull 100%", label.text);
            raider.ApplyDamage(50f);
            Play.Frames(1);
            Assert.EndsWith("· Hull 75%", label.text);
            // A target with no hull reading shows a dash.
            Play.Click(OnScreen(beacon.transform), 1);
            Assert.Equal("Beacon · 1.14 km · Δt 3.8 µs · Hull —", label.text);
        }

        static Transform Hud()
        {
            return Object.FindAnyObjectByType<SparkTargetHud>().transform.Find("Spark_Target_HUD");
        }

        // The scene's own hostiles (scale references, drifters) set aside, so only the placed targets count.
        static void OnlyPlacedTargets()
        {
            GameObject.Find("Spark_ScaleRefs").SetActive(false);
            GameObject.Find("Spark_TargetDrifters").SetActive(false);
        }

        static Image[] ActiveMarkEdges()
        {
            var root = Object.FindAnyObjectByType<SparkContactMarks>().transform.Find("Spark_Contact_Marks");
            var edges = new System.Collections.Generic.List<Image>();
            foreach (Transform mark in root)
                if (mark.gameObject.activeSelf)
                    edges.Add(mark.GetComponentInChildren<Image>());
            return edges.ToArray();
        }

        static Vector2 ScreenOf(SparkGunSightTarget t)
        {
            Vector3 p = Camera.main.WorldToScreenPoint(t.GetComponent<SparkTargetable>().AimWorld);
            return new Vector2(p.x, p.y);
        }

        [Fact]
        public void ContactMarksShowTargetsAheadInRangeInIffColourAndTheLockGetsBrackets()
        {
            Play.Start("flight");
            Play.Frames(1);
            OnlyPlacedTargets();
            SparkGunSightTarget raider = Play.Target("Raider", new Vector3(150f, 0f, 500f), 20f);
            SparkGunSightTarget ally = Play.Target("Ally_Tender", new Vector3(-150f, 0f, 500f), 20f);
            Play.Target("Raider_Astern", new Vector3(0f, 0f, -300f), 20f);
            Play.Target("Raider_Far", new Vector3(100f, 0f, 2300f), 20f);
            Play.Frames(2);
            MeshRenderer brackets = GameObject.Find("Spark_BraceWorld").GetComponent<MeshRenderer>();

            // The raider is locked (brackets); the ally ahead gets a green mark; astern and far ones none.
            Assert.Same(raider.GetComponent<SparkTargetable>(), SparkTargetLock.Current);
            Image[] marks = ActiveMarkEdges();
            Assert.Single(marks);
            Assert.Equal(new Color(0.55f, 0.95f, 0.35f, 0.85f), marks[0].color);
            Assert.True(Vector2.Distance(ScreenOf(ally), Play.ScreenCentre(marks[0].transform.parent)) < 2f);
            Assert.True(brackets.enabled);
            Vector3[] v = brackets.GetComponent<MeshFilter>().sharedMesh.vertices;
            Vector3 pip = Camera.main.WorldToScreenPoint((v[36] + v[38]) * 0.5f);
            Assert.True(Vector2.Distance(ScreenOf(raider), pip) < 2f);

            // Pinning the ally moves the brackets to it; the raider gets a red mark at its place.
            Play.Click(ScreenOf(ally), 1);
            marks = ActiveMarkEdges();
            Assert.Single(marks);
            Assert.Equal(new Color(1f, 0.22f, 0.18f, 0.9f), marks[0].color);
            Assert.True(Vector2.Distance(ScreenOf(raider), Play.ScreenCentre(marks[0].transform.parent)) < 2f);

            // With the pin dropped and the last hostile dead, nothing is locked and the brackets go.
            Play.Click(new Vector2(960f, 1000f), 1);
            raider.ApplyDamage(1000f);
            Play.Frames(1);
            Assert.Null(SparkTargetLock.Current);
            Assert.False(brackets.enabled);
            Assert.Single(ActiveMarkEdges());
        }

        static Renderer[] ActiveBlips(Transform radar)
        {
            var blips = new System.Collections.Generic.List<Renderer>();
            foreach (Transform part in radar)
                if (part.name.StartsWith("Holo_Target_") && part.name != "Holo_Target_Lock" && part.gameObject.activeSelf)
                    blips.Add(part.GetComponent<Renderer>());
            return blips.ToArray();
        }

        [Fact]
        public void ShipRadarShowsTargetsInsideTheBeamAndTheLockByBeamColour()
        {
            Play.Start("flight");
            Play.Frames(1);
            OnlyPlacedTargets();
            Play.Target("Raider", new Vector3(100f, 0f, 500f), 20f);
            Play.Target("Ally_Tender", new Vector3(-100f, 0f, 400f), 20f);
            Play.Target("Neutral_Buoy", new Vector3(400f, 0f, 100f), 20f);
            SparkGunSightTarget wide = Play.Target("Raider_Wide", new Vector3(250f, 0f, 250f), 20f);
            Play.Frames(2);
            Transform ship = GameObject.Find("Spark_Shuttle").transform;
            Transform radar = ship.Find("Spark_ShipRadar");
            Renderer lockBlip = radar.Find("Holo_Target_Lock").GetComponent<Renderer>();

            // The raider is the lock, inside the beam; the ally ahead-left is the only other blip.
            Assert.Equal("Raider", SparkTargetLock.Current.name);
            Assert.True(lockBlip.gameObject.activeSelf);
            Assert.Equal(SparkLockStyle.ChosenColor, lockBlip.material.color);
            Renderer[] blips = ActiveBlips(radar);
            Assert.Single(blips);
            Assert.Equal(SparkIff.MarkerColor(GameObject.Find("Ally_Tender").GetComponent<SparkTargetable>()), blips[0].material.color);
            Assert.True(blips[0].transform.localPosition.x < 0f && blips[0].transform.localPosition.z > 0f);

            // A lock outside the beam is still shown, greyed; the raider inside it becomes a blip.
            Play.Click(ScreenOf(wide), 1);
            Assert.Same(wide.GetComponent<SparkTargetable>(), SparkTargetLock.Current);
            Assert.NotEqual(SparkLockStyle.ChosenColor, lockBlip.material.color);
            Assert.Equal(2, ActiveBlips(radar).Length);

            // Only the display's own parts count as under the radar: stray holo decor on the ship is put away.
            Assert.True(SparkShipRadar.IsUnderShipRadar(lockBlip.transform));
            Assert.False(SparkShipRadar.IsUnderShipRadar(ship));
            var stray = new GameObject("Holo_Target_Old");
            stray.transform.SetParent(ship.Find("_Props"), false);
            SparkHoloPlaceable.EnsureCabinFurniture(ship);
            Assert.False(stray.activeSelf);
            Assert.True(radar.Find("Radar_Part_Disc").gameObject.activeSelf);
            Assert.True(lockBlip.gameObject.activeSelf);
        }

        [Fact]
        public void IffButtonMakesEveryTargetHostileAndTheChoiceIsKeptAcrossPageLoads()
        {
            string saved = Play.Start("flight");
            SparkGunSightTarget buoy = Play.Target("Neutral_Buoy", new Vector3(0f, 0f, 300f), 20f);
            Play.Frames(2);
            var buoyT = buoy.GetComponent<SparkTargetable>();
            Assert.False(buoyT.CountsAsHostile);
            Assert.NotSame(buoyT, SparkTargetLock.Current);
            Text label = GameObject.Find("Iff_AllHostile").GetComponentInChildren<Text>();
            Assert.Equal("IFF", label.text);

            Play.Click(Play.ScreenCentre(label.transform.parent));
            Assert.True(SparkIff.AllHostile);
            Assert.True(buoyT.CountsAsHostile);
            Assert.Equal("IFF ALL", label.text);
            Assert.Equal(1, PlayerPrefs.GetInt("spark.iff.allHostile", 0));
            // The neutral buoy is now the nearest hostile in view: the auto lock takes it.
            Assert.Same(buoyT, SparkTargetLock.Current);
            // Allies are marked red too while the override is on.
            var ally = Play.Target("Ally_Tender", new Vector3(0f, 0f, 900f), 20f).GetComponent<SparkTargetable>();
            Assert.Equal(new Color(1f, 0.22f, 0.18f, 0.9f), SparkIff.MarkerColor(ally));

            // A new player folder starts with the override off; the saved one brings it back.
            Play.Start("flight");
            Play.Frames(1);
            Assert.False(SparkIff.AllHostile);
            Application.persistentDataPath = saved;
            Play.Restart("flight");
            Play.Frames(1);
            label = GameObject.Find("Iff_AllHostile").GetComponentInChildren<Text>();
            Assert.True(SparkIff.AllHostile);
            Assert.Equal("IFF ALL", label.text);
            Play.Click(Play.ScreenCentre(label.transform.parent));
            Assert.False(SparkIff.AllHostile);
            Assert.Equal(0, PlayerPrefs.GetInt("spark.iff.allHostile", 1));
        }

        [Fact]
        public void TargetsCarryNameKindFactionBoundsAndHull()
        {
            Play.Start("flight");
            SparkGunSightTarget rock = Play.Target("Neutral_Asteroid_07", new Vector3(0f, 0f, 200f), 20f, 400f);
            var fire = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fire.name = "HullFire_Plume";
            fire.transform.SetParent(rock.transform, false);
            fire.transform.localPosition = new Vector3(0f, 3f, 0f);
            var hauled = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hauled.name = "Cargo";
            hauled.transform.SetParent(rock.transform, false);
            hauled.transform.localPosition = new Vector3(0f, 0f, 1f);
            var pod = new GameObject("Ally_Loot_Pod").AddComponent<SparkTargetable>();
            SparkGunSightTarget range = Play.Target("Range_Hull_2", new Vector3(60f, 0f, 300f), 20f);
            SparkTargetable.Ensure(range).faction = SparkTargetFaction.Neutral;   // as the exhibits set it
            Play.Frames(2);

            SparkTargetable aquila = GameObject.Find("Spark_ScaleRef_Aquila").GetComponent<SparkTargetable>();
            Assert.Equal("Aquila", aquila.DisplayLabel);
            Assert.Equal(SparkTargetKind.Ship, aquila.kind);
            Assert.True(aquila.CountsAsHostile);
            Assert.Equal(SparkTargetKind.Station, GameObject.Find("Spark_ScaleRef_UscCapital").GetComponent<SparkTargetable>().kind);
            SparkTargetable drifter = GameObject.Find("Spark_DrifterShip_C1").GetComponent<SparkTargetable>();
            Assert.Equal("DrifterShip_C1", drifter.DisplayLabel);
            Assert.Equal(SparkTargetFaction.Enemy, drifter.faction);

            SparkTargetable rockT = rock.GetComponent<SparkTargetable>();
            Assert.Equal(SparkTargetKind.Asteroid, rockT.kind);
            Assert.Equal(SparkTargetFaction.Neutral, rockT.faction);
            Assert.False(rockT.CountsAsHostile);
            Assert.Equal(SparkTargetKind.Loot, pod.kind);
            Assert.Equal(SparkTargetFaction.Ally, pod.faction);
            Play.Run("run 2");   // the lock's target scan ensures every hull again
            Assert.Equal(SparkTargetFaction.Neutral, range.GetComponent<SparkTargetable>().faction);

            // Bounds hold the hull and its cargo, not the fire on it; the aim point is the hull box centre.
            Assert.True(rockT.TryGetWorldBounds(out Bounds b));
            // (Far hulls may be drawn a little larger: measured in the rock's own frame.)
            Transform rt = rock.transform;
            Assert.True(Vector3.Distance(rt.TransformPoint(new Vector3(0f, 0f, 0.5f)), b.center) < 0.01f);
            Assert.True(Vector3.Distance(Vector3.Scale(rt.lossyScale, new Vector3(1f, 1f, 2f)), b.size) < 0.01f);
            Assert.True(Vector3.Distance(rt.TransformPoint(new Vector3(0f, 0f, 0.5f)), rockT.AimWorld) < 0.01f);

            // Hull: a gun-sight target's hp, none for a bare targetable, the player's hull out of 300.
            rock.ApplyDamage(100f);
            Assert.Equal(0.75f, rockT.HullFrac, 3);
            Assert.Equal(-1f, pod.HullFrac);
            Transform ship = GameObject.Find("Spark_Shuttle").transform;
            SparkTargetable body = SparkTargetable.Ensure(ship.Find("Spaceship_Constellation_Body"));
            ship.GetComponent<SparkShipHull>().ApplyDamageAmount(60f);
            Assert.True(body.TryGetHull(out float hp, out float max));
            Assert.Equal(240f, hp);
            Assert.Equal(300f, max);
            Assert.Equal(0.8f, body.HullFrac, 3);
        }

        [Fact]
        public void RadarBeamNarrowsWithRange()
        {
            Play.Start("room");
            Assert.Equal(38f, SparkRadar.HalfAngleDeg(-5f), 3);
            Assert.Equal(38f, SparkRadar.HalfAngleDeg(40f), 3);
            Assert.Equal(20.75f, SparkRadar.HalfAngleDeg(40020f), 2);
            Assert.Equal(3.5f, SparkRadar.HalfAngleDeg(200000f), 3);
            Assert.Equal(Mathf.Cos(38f * Mathf.Deg2Rad), SparkRadar.MinDot(10f), 4);
            Assert.Equal(2f * 1000f * Mathf.Tan(SparkRadar.HalfAngleDeg(1000f) * Mathf.Deg2Rad), SparkRadar.CrossRangeMeters(1000f), 2);

            var ship = new GameObject("Beam_Ship").transform;
            ship.rotation = Quaternion.Euler(0f, 90f, 0f);
            Assert.True(SparkRadar.InBeam(ship, Vector3.zero));
            // 30° off the nose: inside the wide near beam, outside the narrow far one (units, not metres).
            Vector3 off30 = Quaternion.Euler(0f, 30f, 0f) * ship.forward;
            Assert.True(SparkRadar.InBeam(ship, off30 * 100f));
            Assert.False(SparkRadar.InBeam(ship, off30 * 30000f));
            Assert.False(SparkRadar.InBeam(null, Vector3.one));
            Assert.False(SparkRadar.InBeamToLock(ship));
        }
    }
}
