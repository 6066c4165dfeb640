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
        // A shootable hull placed in the scene, as the drifters and scale references are.
        static SparkGunSightTarget PlaceTarget(string name, Vector3 pos, float size, float hp)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size;
            var t = go.AddComponent<SparkGunSightTarget>();
            t.maxHp = hp;
            t.hp = hp;
            return t;
        }

        static SparkProjectileHit[] Shots(bool rockets)
        {
            return Object.FindObjectsByType<SparkProjectileHit>(FindObjectsSortMode.None).Where(h => h.rocketHit == rockets).ToArray();
        }

        [Fact]
        public void GunsFireOneMuzzleAtATimeAtTheTargetAndDamageIt()
        {
            Play.Start("flight");
            SparkGunSightTarget target = PlaceTarget("Drone_Target", new Vector3(0f, 0f, 260f), 30f, 500f);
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
    }
}
