// F6 guns, F7 rocket salvo, F20 Aquila weapon link, F36 retired weapon parts: the flight page's weapons
// driven by the keys and mouse the pilot uses.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Spark.Tests
{
    public class WeaponTests
    {
        static SparkProjectileHit[] Shots(bool rockets)
        {
            return Object.FindObjectsByType<SparkProjectileHit>(FindObjectsSortMode.None).Where(h => h.rocketHit == rockets).ToArray();
        }

        [Fact]
        public void GunsFireOneMuzzleAtATimeAtTheTargetAndDamageIt()
        {
            Play.Start("flight");
            SparkGunSightTarget target = Play.Target("Drone_Target", new Vector3(0f, 0f, 260f), 30f, 500f);
            Play.Frames(3);
            Mouse.current.SetPosition(new Vector2(960f, 540f));
            Mouse.current.SetButton(0, true);
            Play.Frames(1);
            // One muzzle a gun interval: a single shot, flying at the target ahead.
            SparkProjectileHit[] shots = Shots(false);
            Assert.Single(shots);
            Vector3 v = shots[0].GetComponent<Rigidbody>().linearVelocity;
            Assert.Equal(900f, v.magnitude, 1);
            Assert.True(target.GetComponent<Collider>().bounds.IntersectRay(new Ray(shots[0].transform.position, v)));
            Assert.Empty(Shots(true));
            Play.Run("run 1", "button left up", "run 1");
            float afterMouse = target.hp;
            Assert.InRange(afterMouse, 0.1f, 500f - 2.2f * 5f);
            Play.Run("key Space down", "run 1", "key Space up", "run 1");
            Assert.True(target.hp < afterMouse);
            Assert.Empty(Shots(false));
        }

        [Fact]
        public void RocketSalvoFliesTorpedoAndDropArcProfilesAndHits()
        {
            Play.Start("flight");
            SparkGunSightTarget target = Play.Target("Drone_Target", new Vector3(0f, -40f, 420f), 80f, 500f);
            // The torpedo's kit art carries its own trail on its root: the trail goes, the torpedo stays.
            Object.FindFirstObjectByType<SparkShipWeapons>().rocketProjectile.AddComponent<TrailRenderer>();
            Play.Frames(3);
            Play.Tap(Key.V);
            SparkRocketLaunch[] rockets = Object.FindObjectsByType<SparkRocketLaunch>(FindObjectsSortMode.None);
            SparkRocketLaunch torpedo = rockets.Single(r => r.profile == SparkRocketProfile.Torpedo);
            Assert.Single(torpedo.GetComponentsInChildren<TrailRenderer>());
            SparkRocketLaunch[] wings = rockets.Where(r => r.profile == SparkRocketProfile.DropArc).ToArray();
            Assert.Equal(2, wings.Length);
            Assert.Empty(Shots(false));
            SparkRocketLaunch wing = wings[0];
            Rigidbody wingBody = wing.GetComponent<Rigidbody>();
            TrailRenderer coast = wing.transform.Find("Spark_CoastTrail").GetComponent<TrailRenderer>();
            TrailRenderer boost = wing.transform.Find("Spark_BoostTrail").GetComponent<TrailRenderer>();
            Assert.True(torpedo.transform.Find("Spark_BoostTrail").GetComponent<TrailRenderer>().emitting);
            Assert.True(Vector3.Angle(torpedo.GetComponent<Rigidbody>().linearVelocity, torpedo.cruiseDir) < 1f);

            // A second V inside the salvo cooldown is refused.
            Play.Tap(Key.V);
            Assert.Equal(3, Object.FindObjectsByType<SparkRocketLaunch>(FindObjectsSortMode.None).Length);

            // The drop: falling away under the ship, coasting, nose off the cruise heading.
            Assert.True(wingBody.linearVelocity.y < -15f);
            Assert.True(coast.emitting && !boost.emitting);
            Assert.True(Vector3.Angle(wing.transform.forward, wing.cruiseDir) > 20f);
            // Then the motor lights and the rocket turns onto its cruise heading at cruise speed.
            Play.Run("run 0.9");
            Assert.True(boost.emitting && !coast.emitting);
            Assert.True(Vector3.Angle(wingBody.linearVelocity, wing.cruiseDir) < 1f);
            Assert.Equal(240f, wingBody.linearVelocity.magnitude, 0);

            Play.Run("run 2");
            Assert.Equal(500f - 3 * 14f, target.hp, 1);
            // Space fires guns and a salvo too.
            Play.Run("key Space down", "frames 2", "key Space up");
            Assert.Equal(3, Object.FindObjectsByType<SparkRocketLaunch>(FindObjectsSortMode.None).Length);
        }

        static int Missiles()
        {
            return Object.FindObjectsByType<GuidedMissile>(FindObjectsSortMode.None).Length;
        }

        static int OwnRockets()
        {
            return Object.FindObjectsByType<SparkRocketLaunch>(FindObjectsSortMode.None).Length;
        }

        [Fact]
        public void AquilaSlotLinksTheRocketKeyToTheAquilaLaunchers()
        {
            Play.Start("flight");
            Play.Frames(2);
            Vector2 slot = Play.ScreenCentre(GameObject.Find("Spec_Aquila").transform);
            Launcher[] launchers = GameObject.Find("Spark_ScaleRef_Aquila").GetComponentsInChildren<Launcher>();
            foreach (Launcher l in launchers)
                l.FireRate = 3f;
            Play.Click(slot);
            Assert.True(SparkAquilaWeaponLink.Linked);
            Assert.All(launchers, l => Assert.False(l.enabled));

            Play.Tap(Key.V);
            Assert.Equal(2, Missiles());
            Assert.Equal(0, OwnRockets());
            // Past the ship's salvo cooldown but inside the launchers' own: nothing leaves.
            Play.Run("run 1.3");
            Play.Tap(Key.V);
            Assert.Equal(2, Missiles());
            Play.Run("run 2");
            Play.Tap(Key.V);
            Assert.Equal(4, Missiles());

            // A second click on the slot unlinks: V fires the shuttle's own rockets again.
            Play.Click(slot);
            Assert.False(SparkAquilaWeaponLink.Linked);
            Play.Run("run 1.3");
            Play.Tap(Key.V);
            Assert.Equal(4, Missiles());
            Assert.Equal(3, OwnRockets());
        }

        [Fact]
        public void RetiredSightsCleanUpAndRocketSeekHomesWhenCalled()
        {
            Play.Start("flight");
            Play.Frames(1);
            GameObject ship = GameObject.Find("Spark_Shuttle");

            // Gun sight: a stray sight removes itself; Ensure strips the leftovers it once built.
            var leftovers = new[] { new GameObject("Spark_GunSight_HUD"), new GameObject("Spark_GunSight_Dummy") };
            SparkGunSight sight = ship.AddComponent<SparkGunSight>();
            SparkGunSight.Ensure(ship.GetComponent<SparkShipWeapons>());
            SparkGunSight.Ensure(null);
            Play.Frames(1);
            Assert.True(sight == null);
            Assert.All(leftovers, go => Assert.True(go == null));

            // Front sight: an old sight under the HUD or loose in the scene goes; the version is stored.
            var hud = (RectTransform)GameObject.Find("SparkPilotHud").transform;
            var old = new GameObject("Spark_FrontSight", typeof(RectTransform));
            old.transform.SetParent(hud, false);
            SparkFrontSight.Ensure(hud);
            Play.Frames(1);
            var loose = new GameObject("Spark_FrontSight");
            SparkFrontSight.Ensure(hud);
            Play.Frames(1);
            Assert.True(old == null && loose == null);
            Assert.Equal(2, PlayerPrefs.GetInt("spark.hud.frontSight.v", 0));

            // Rocket seek: flies straight for its delay, then turns onto the target at its turn rate.
            var target = new GameObject("Seek_Target");
            target.transform.position = new Vector3(500f, 0f, 0f);
            var rocket = new GameObject("Seek_Rocket");
            rocket.transform.position = new Vector3(0f, 0f, 0f);
            Rigidbody body = rocket.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.linearVelocity = new Vector3(0f, 0f, 50f);
            SparkRocketSeek seek = rocket.AddComponent<SparkRocketSeek>();
            seek.target = target.transform;
            seek.delay = 0.3f;
            seek.turnRateDeg = 90f;
            seek.speed = 120f;
            Play.Run("run 0.2");
            Assert.Equal(new Vector3(0f, 0f, 50f), body.linearVelocity);
            Play.Run("run 0.6");
            Assert.Equal(120f, body.linearVelocity.magnitude, 1);
            Assert.InRange(Vector3.Angle(Vector3.forward, body.linearVelocity), 35f, 55f);
            Play.Run("run 2");
            Vector3 to = target.transform.position - rocket.transform.position;
            Assert.True(Vector3.Angle(to, body.linearVelocity) < 5f);
        }

        static SparkProjectileHit Shot(Vector3 from, Vector3 velocity, bool mob)
        {
            var go = new GameObject("Test_Shot");
            go.transform.position = from;
            SparkProjectileHit hit = go.AddComponent<SparkProjectileHit>();
            hit.damage = 10f;
            hit.life = 1.5f;
            hit.playerHullOnly = mob;
            go.GetComponent<Rigidbody>().linearVelocity = velocity;
            return hit;
        }

        [Fact]
        public void ShotsHitOnlyWhatTheirSideMayDamageAndExpire()
        {
            Play.Start("flight");
            Play.Frames(1);
            GameObject.Find("Spark_ScaleRefs").SetActive(false);
            SparkShipHull hull = GameObject.Find("Spark_Shuttle").GetComponent<SparkShipHull>();
            SparkGunSightTarget raider = Play.Target("Raider", new Vector3(0f, 0f, 150f), 20f, 100f);
            GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rock.transform.position = new Vector3(40f, 0f, 95f);
            rock.transform.localScale = Vector3.one * 10f;

            // A mob shot flies through a gun-sight target and hits the player's hull.
            SparkProjectileHit mobShot = Shot(new Vector3(0f, 0f, 260f), new Vector3(0f, 0f, -300f), true);
            Play.Run("run 1");
            Assert.True(mobShot == null);
            Assert.Equal(100f, raider.hp);
            Assert.Equal(290f, hull.Hp);

            // The player's shot passes a plain rock and hits the target behind it.
            SparkProjectileHit own = Shot(new Vector3(80f, 0f, 40f), new Vector3(-80f, 0f, 110f) * 3f, false);
            Play.Run("run 0.6");
            Assert.True(own == null);
            Assert.Equal(90f, raider.hp);

            // A shot into empty space ends after its life.
            SparkProjectileHit stray = Shot(new Vector3(0f, 300f, 0f), new Vector3(0f, 50f, 0f), false);
            Play.Run("run 1.4");
            Assert.False(stray == null);
            Play.Run("run 0.2");
            Assert.True(stray == null);
            Assert.Equal(290f, hull.Hp);
        }

        [Fact]
        public void AimPointPrefersTheHullUnderTheSightThenTheHostileLockThenEmptySpaceAhead()
        {
            Play.Start("flight");
            Play.Frames(1);
            GameObject.Find("Spark_ScaleRefs").SetActive(false);
            GameObject.Find("Spark_TargetDrifters").SetActive(false);
            Transform ship = GameObject.Find("Spark_Shuttle").transform;
            Transform cam = Camera.main.transform;
            SparkGunSightTarget front = Play.Target("Raider_Front", new Vector3(0f, 0f, 300f), 20f, 100f);
            SparkGunSightTarget locked = Play.Target("Raider_Locked", new Vector3(200f, 0f, 500f), 20f, 100f);
            SparkTargetLock.ForceLock(locked.GetComponent<SparkTargetable>());
            // The sight looks straight down the ship's nose from behind it.
            cam.SetPositionAndRotation(new Vector3(0f, 0f, -50f), Quaternion.identity);

            Assert.Equal(new Vector3(0f, 0f, 290f), SparkAim.CombatAimPoint(ship));
            // A dead hull under the sight does not count: the locked hull is aimed at along the sight's depth.
            front.hp = 0f;
            Vector3 aim = SparkAim.CombatAimPoint(ship);
            Assert.True(Vector3.Distance(aim, locked.transform.position) < 15f);
            // A neutral lock is no aim: empty space 400 units out along the sight.
            SparkGunSightTarget buoy = Play.Target("Neutral_Buoy", new Vector3(200f, 0f, 500f), 20f, 100f);
            SparkTargetLock.ForceLock(buoy.GetComponent<SparkTargetable>());
            Vector3 frontSight = SparkAim.FrontSightWorld(ship);
            Assert.True(Vector3.Distance(frontSight + Vector3.forward * 400f, SparkAim.CombatAimPoint(ship)) < 0.01f);
            // Looking astern, the empty aim is held to the nose.
            cam.rotation = Quaternion.Euler(0f, 180f, 0f);
            Vector3 astern = SparkAim.CombatAimPoint(ship) - SparkAim.FrontSightWorld(ship);
            Assert.True(Vector3.Distance(Vector3.forward * 400f, astern) < 0.01f);
        }

        [Fact]
        public void GunBearingsListTurretsFirstThenFixedGunsInTheirArc()
        {
            Play.Start("flight");
            Play.Frames(1);
            SparkShipWeapons weapons = GameObject.Find("Spark_Shuttle").GetComponent<SparkShipWeapons>();
            var lays = new SparkShipWeapons.GunLay[8];
            // Dead ahead: both turrets, then both fixed guns, each from its own muzzle.
            Assert.Equal(4, weapons.CopyBearings(new Vector3(0f, 0f, 500f), lays));
            Assert.Equal("FirePoint", NearestNamed(weapons.transform, lays[0].From));
            Assert.Equal("Spark_MG_Left", NearestNamed(weapons.transform, lays[2].From));
            // A short buffer keeps the turrets.
            var one = new SparkShipWeapons.GunLay[1];
            Assert.Equal(1, weapons.CopyBearings(new Vector3(0f, 0f, 500f), one));
            Assert.Equal("FirePoint", NearestNamed(weapons.transform, one[0].From));
            // Astern or straight above, nothing bears; an empty buffer takes nothing.
            Assert.Equal(0, weapons.CopyBearings(new Vector3(0f, 0f, -500f), lays));
            Assert.Equal(0, weapons.CopyBearings(new Vector3(0f, 500f, 10f), lays));
            Assert.Equal(0, weapons.CopyBearings(Vector3.forward, new SparkShipWeapons.GunLay[0]));
        }

        static string NearestNamed(Transform root, Vector3 p)
        {
            Transform best = root;
            foreach (Transform t in root.GetComponentsInChildren<Transform>())
                if (Vector3.Distance(t.position, p) < Vector3.Distance(best.position, p) - 1e-4f)
                    best = t;
            return best.name;
        }
    }
}
