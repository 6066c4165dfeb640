// Parts of the flight page that run beside the pilot: the enemy mobs (F24), cabin fixtures (F25), the hull yard
// (F28), combat effects and hull measures (F33), the retired parts whose calls still work (F36), the HUD graphics.
using System.Linq;
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    public class PartsTests
    {
        static void PutPlayer(Vector3 at)
        {
            var ship = Object.FindFirstObjectByType<ShuttleFlightController>();
            ship.GetComponent<Rigidbody>().position = at;
            ship.transform.position = at;
        }

        [Fact]
        public void OneMobAClassPatrolsTakesAggroTurnsToThePlayerAndDropsIt()
        {
            Play.Start("flight");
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
            SparkTargetDrifters.Ensure();
            Assert.Equal(mobs, root.GetComponentsInChildren<SparkExhibitionMob>());
            Assert.Single(Object.FindObjectsByType<SparkExhibitionMob>(FindObjectsSortMode.None).Select(m => m.transform.parent).Distinct());

            SparkExhibitionMob mob = mobs[0];
            Vector3 start = mob.transform.position;
            Play.Run("run 3");
            Assert.False(mob.IsAggro);
            Assert.True(Vector3.Distance(start, mob.transform.position) > 20f);
            Assert.True(Vector3.Distance(mob.Home, mob.transform.position) < SparkWorldScale.MetersToUnits(3200f));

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
            Assert.True(after < before - 20f);

            PutPlayer(mob.Home + Vector3.up * SparkWorldScale.MetersToUnits(9000f));
            Play.Run("frames 2");   // beyond every leash: allies no longer hold each other in combat
            Assert.DoesNotContain(mobs, m => m.IsAggro);
        }
    }
}
