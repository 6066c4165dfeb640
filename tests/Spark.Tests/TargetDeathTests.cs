// Target damage and death (F22): hits take a target to 0 hp, the death runner takes the hull, which then
// drifts off as a wreck; and the giant-hull pin that must keep a hull's world size through the run.
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    /// <summary>
    /// Each test starts its own flight scene, so hp, death state and the lock begin fresh.
    /// </summary>
    public class TargetDeathTests
    {
        // A gun shot fired at the target from 40 units off its side, through the game's hit script.
        static void Shoot(Transform target, float damage)
        {
            // At 400 units per second the shot crosses the 40 units in 0.1 s, which the 12 frames
            // must cover for the hit to land before Shoot returns.
            var shot = new GameObject("Shot");
            shot.transform.position = target.position + Vector3.left * 40f;
            var hit = shot.AddComponent<SparkProjectileHit>();
            hit.damage = damage;
            // The Rigidbody read here is there once the hit script has been added.
            shot.GetComponent<Rigidbody>().linearVelocity = Vector3.right * 400f;
            Play.Frames(12);
        }

        [Fact]
        public void HitsToZeroHpStartOneDeathRunAndTheWreckDriftsOff()
        {
            Play.Start("flight");
            Play.Frames(3);
            Transform ship = GameObject.Find("Spark_DrifterShip_C1").transform;
            var target = ship.GetComponent<SparkGunSightTarget>();
            // 480 hp: one 300 shot leaves 180, and the second takes it to 0 rather than to -120.
            Assert.Equal(480f, target.hp);

            Shoot(ship, 300f);
            Assert.Equal(180f, target.hp);
            // Negative damage is ignored rather than healing the target.
            target.ApplyDamage(-50f);
            Assert.Equal(180f, target.hp);
            Assert.Null(GameObject.Find("Spark_AquilaDeathFx"));

            Shoot(ship, 300f);
            Assert.Equal(0f, target.hp);
            Assert.NotNull(GameObject.Find("Spark_AquilaDeathFx"));
            Assert.False(ship.GetComponent<Collider>().enabled);
            Assert.False(target.enabled);
            Assert.False(ship.GetComponent<SparkExhibitionMob>().enabled);
            Assert.True(ship.GetComponent<SparkTargetable>().IsDestroyed);

            // After death, both damage and repair leave hp at 0 and start no second death runner.
            target.ApplyDamage(100f);
            target.ApplyRepair(100f);
            Assert.Equal(0f, target.hp);
            Assert.Single(Object.FindObjectsByType<SparkAquilaDeathFxRunner>(FindObjectsSortMode.None));

            // The wreck holds still through the first 3 s of the run and only drifts by the sixth
            // second.
            Vector3 deadAt = ship.position;
            Play.Run("run 3");
            Assert.Equal(deadAt, ship.position);
            Play.Run("run 3");
            Assert.True(Vector3.Distance(deadAt, ship.position) > 0.5f);
        }

        [Fact]
        public void AGiantHullUnderAScaledParentKeepsItsWorldSizeThroughTheDeathRun()
        {
            Play.Start("flight");
            Play.Frames(2);
            var parent = new GameObject("Fleet");
            parent.transform.localScale = Vector3.one * 2f;
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.name = "Aquila_Hulk";
            hull.transform.SetParent(parent.transform, false);
            hull.transform.localScale = new Vector3(10f, 4f, 60f);
            var target = hull.AddComponent<SparkGunSightTarget>();
            // Damage equal to the full hp kills the hull at once, and the death run unparents it.
            target.ApplyDamage(target.hp);
            Assert.Null(hull.transform.parent);
            for (int i = 0; i < 4; i++)
            {
                Play.Run("run 1");
                // Parent scale 2 times local (10, 4, 60) gives world size (20, 8, 120), which must
                // hold after unparenting and through each second of the run.
                Assert.Equal(new Vector3(20f, 8f, 120f), hull.transform.lossyScale);
            }
        }
    }
}
