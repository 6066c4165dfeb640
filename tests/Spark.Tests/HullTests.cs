// F21: the player hull (mob shots, counter-strike tiers, death, repair) and F23: hull fire sites
// lit, fed, escalated, put out and cleared through SparkHullFireHost's static calls.
using System.Linq;
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    public class HullTests
    {
        static Transform StartShip()
        {
            Play.Start("flight");
            EngineHost.Frames(5);
            return Object.FindAnyObjectByType<ShuttleFlightController>().transform;
        }

        // One of the player's own rounds flying at the ship from 60 units ahead.
        static void ShootOwnRound(Transform ship)
        {
            var go = new GameObject("OwnShot");
            go.transform.position = ship.position + ship.forward * 60f;
            go.AddComponent<SparkProjectileHit>().damage = 100f;
            go.GetComponent<Rigidbody>().linearVelocity = -ship.forward * 200f;
            EngineHost.Run(1f);
        }

        [Fact]
        public void MobShotsWearTheHullDownAndItStopsAtZeroDead()
        {
            Transform ship = StartShip();
            SparkShipHull hull = ship.GetComponent<SparkShipHull>();
            // The player's own rounds pass through its hull.
            ShootOwnRound(ship);
            Assert.False(SparkShipHull.ShipNeedsRepair(ship));

            // The shuttle held 300 m ahead of the lightest mob once its spawn grace is over.
            EngineHost.Run(2.5f);
            SparkExhibitionMob mob = Object.FindObjectsByType<SparkExhibitionMob>(FindObjectsSortMode.None).Single(m => m.ClassIndex == 0);
            Vector3 at = mob.transform.position + mob.transform.forward * SparkWorldScale.MetersToUnits(300f);
            ship.GetComponent<Rigidbody>().position = at;
            ship.position = at;
            EngineHost.Run(2f);
            Assert.True(mob.IsAggro);
            Assert.True(hull.Hp < 300f);
            Assert.True(SparkShipHull.ShipNeedsRepair(ship));

            hull.ApplyDamageAmount(400f);
            Assert.Equal(0f, hull.Hp);
            Assert.True(hull.IsDead);
            Assert.False(SparkShipHull.ShipNeedsRepair(ship));
            Assert.False(hull.TryRepairStep(50f));
            Assert.Equal(0f, hull.Hp);
            EngineHost.Frames(1);
            Assert.False(mob.IsAggro);   // with the player dead the mob stands down
        }

        [Fact]
        public void CounterStrikesGiveLightMediumHeavyDeadAndRepairStopsAtTheTierCap()
        {
            Transform ship = StartShip();
            SparkShipHull hull = ship.GetComponent<SparkShipHull>();
            GameObject.Find("Spark_TargetDrifters").SetActive(false);   // no mob fire on the hull these 12 s
            hull.ApplyDamageAmount(40f);
            Assert.True(hull.TryRepairStep(10f));
            Assert.Equal(270f, hull.Hp);

            SparkAtomRetaliation.OnAtomDetonated(ship, null);
            EngineHost.Run(3f);
            Assert.Equal(225f, hull.Hp);
            Assert.False(SparkShipHull.ShipNeedsRepair(ship));
            Assert.False(hull.TryRepairStep(10f));
            hull.ApplyDamageAmount(100f);
            Assert.True(hull.TryRepairStep(500f));
            Assert.Equal(225f, hull.Hp);

            SparkAtomRetaliation.OnAtomDetonated(ship, null);
            EngineHost.Run(3f);
            Assert.Equal(150f, hull.Hp);
            SparkAtomRetaliation.OnAtomDetonated(ship, null);
            EngineHost.Run(3f);
            Assert.Equal(75f, hull.Hp);
            Assert.False(hull.IsDead);
            SparkAtomRetaliation.OnAtomDetonated(ship, null);
            EngineHost.Run(3f);
            Assert.True(hull.IsDead);
            Assert.Equal(0f, hull.Hp);
        }

        // Fire art as the kit would give it (blank here).
        static GameObject Fire(string name)
        {
            var go = new GameObject(name);
            EngineHost.MakeAsset(go);
            return go;
        }

        [Fact]
        public void HullFiresGrowEscalateGoOutOnRepairAndClear()
        {
            Play.Start("flight");
            GameObject hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.transform.localScale = new Vector3(40f, 10f, 120f);
            Transform root = hull.transform;
            Vector3 top = new Vector3(0f, 5f, 20f);
            SparkHullFireSite[] Sites() => root.GetComponentsInChildren<SparkHullFireSite>();
            GameObject small = Fire("FireSmall"), med = Fire("FireMedium"), big = Fire("FireBig");

            SparkHullFireHost.TryIgnite(root, top, Vector3.up, 60f, 300f, null, small, med, big, false, false, true, true);
            SparkHullFireSite first = Assert.Single(Sites());
            float heat = first.Intensity;
            // A second hit a few units away feeds the same site.
            SparkHullFireHost.TryIgnite(root, top + Vector3.right * 3f, Vector3.up, 50f, 300f, null, small, med, big, false, false, true, true);
            Assert.Same(first, Assert.Single(Sites()));
            Assert.True(first.Intensity > heat);
            // One far along the hull lights another.
            SparkHullFireHost.TryIgnite(root, top - Vector3.forward * 50f, Vector3.up, 50f, 300f, null, small, med, big, false, false, true, true);
            Assert.Equal(2, Sites().Length);

            SparkHullFireHost.EscalateAll(root);
            Assert.All(Sites(), s => Assert.Equal(3, s.Stage));

            SparkHullFireHost.OnRepaired(root, 300f, 300f);
            EngineHost.Frames(1);
            Assert.Empty(Sites());

            SparkHullFireHost.ForceIgnite(root, top, Vector3.up, 30f, 300f, false, null, small, med, big);
            Assert.Single(Sites());
            SparkHullFireHost.ClearAll(root);
            EngineHost.Frames(1);
            Assert.Empty(Sites());
            // Calls on a hull that never burned do nothing.
            SparkHullFireHost.EscalateAll(GameObject.CreatePrimitive(PrimitiveType.Cube).transform);
        }
    }
}
