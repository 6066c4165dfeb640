// The turret's arc rules, the silo hatch's doors and the atom bay's doors, which the guns (F6), the VLS and
// repair silos and the atom bomb (F19) rest on.
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    public class TurretAndHatchTests
    {
        [Fact]
        public void TurretLaysOnlyInsideItsArcAndHoldsAtTheLimit()
        {
            Play.Start("room");
            var mount = new GameObject("Spark_Turret_Left");
            // Passing false here and true on the second call below shows that a repeat call on the
            // same mount returns the existing turret and takes the new mirror flag.
            SparkGunTurret turret = SparkGunTurret.EnsureHierarchy(mount.transform, false);
            Assert.NotNull(turret.yaw);
            Assert.Same(turret, SparkGunTurret.EnsureHierarchy(mount.transform, true));
            Assert.True(turret.mirrorYaw);
            // Mirroring is turned off so that the lay angles below are unmirrored.
            turret.mirrorYaw = false;
            // A point 10 across and 100 ahead lies atan(10/100), about 5.7 degrees, off the nose.
            Assert.True(turret.TryLay(new Vector3(10f, 0f, 100f), out float a));
            Assert.InRange(a, 5f, 6.5f);
            Assert.False(turret.TryLay(new Vector3(100f, 0f, 10f), out _));
            // The point sits about 84 degrees above the nose, well past the 28 passed here.
            Assert.False(SparkGunTurret.WithinArc(mount.transform, new Vector3(0f, 100f, 10f), 42f, 28f, out _));
            // About 89 degrees off the nose is past the arc, so 120 frames of aiming should drive
            // the yaw to its 42-degree stop and hold it there.
            for (int i = 0; i < 120; i++)
            {
                EngineHost.Frame();
                turret.AimAt(new Vector3(100f, 0f, 1f));
            }
            Assert.Equal(42f, turret.yaw.localEulerAngles.y, 1);

            // A Turret nested under the mount's base: the base holding it stays, the barrel goes under pitch.
            var kit = new GameObject("Spark_Turret_Right");
            var baseTf = new GameObject("Base").transform;
            baseTf.SetParent(kit.transform, false);
            new GameObject("Turret").transform.SetParent(baseTf, false);
            var barrel = new GameObject("Barrel").transform;
            barrel.SetParent(kit.transform, false);
            // The existing Base, Turret and Barrel nodes are reused rather than duplicated, and no
            // reparenting error is logged.
            SparkGunTurret nested = SparkGunTurret.EnsureHierarchy(kit.transform, false);
            Assert.Same(baseTf, nested.yaw.parent);
            Assert.Same(nested.pitch, barrel.parent);
            Assert.Same(kit.transform, baseTf.parent);
            Assert.DoesNotContain(Play.Log, l => l.StartsWith("Cannot parent"));
        }

        [Fact]
        public void HatchLeavesOpenAndCloseAndABareSiloEndsAtOnce()
        {
            Play.Start("room");
            var silo = new GameObject("Silo");
            var leaf = new GameObject("Iris_01");
            leaf.transform.SetParent(silo.transform, false);
            SparkVlsSiloHatch hatch = silo.AddComponent<SparkVlsSiloHatch>();
            // The 0.7 s run covers the whole 0.5 s opening, so the leaf must end at its fully open
            // pose.
            hatch.StartCoroutine(hatch.OpenRoutine(0.5f));
            EngineHost.Run(0.7f);
            Assert.Equal(0.55f, leaf.transform.localPosition.x, 2);
            Assert.Equal(95f, leaf.transform.localEulerAngles.y, 1);
            // The leaves stay open through the 0.2 s delay, which the 0.1 s check confirms, then
            // close over 0.3 s and are back at rest well inside the next 0.6 s.
            hatch.StartCoroutine(hatch.CloseAfterRoutine(0.2f, 0.3f));
            EngineHost.Run(0.1f);
            Assert.Equal(0.55f, leaf.transform.localPosition.x, 2);
            EngineHost.Run(0.6f);
            Assert.Equal(0f, leaf.transform.localPosition.x, 2);

            var bare = new GameObject("Bare").AddComponent<SparkVlsSiloHatch>();
            // With no iris leaves, the routine should finish on its first step.
            Assert.False(bare.OpenRoutine(1f).MoveNext());
        }

        [Fact]
        public void AtomBayHangsUnderTheShipInMetresAndItsDoorsOpenAndClose()
        {
            Play.Start("room");
            var ship = new GameObject("Ship");
            // Because the ship is scaled by 2, the unscaled position and unit lossy scale show
            // that the bay's offset and size are kept in metres.
            ship.transform.localScale = Vector3.one * 2f;
            SparkAtomBay bay = SparkAtomBay.Ensure(ship.transform);
            Assert.Equal(new Vector3(0f, -1.15f, -0.35f), bay.transform.position);
            Assert.Equal(Vector3.one, bay.transform.lossyScale);
            Transform door = bay.transform.Find("Door_L");
            Quaternion closed = door.localRotation;
            bay.BeginOpen(0.5f);
            // A quarter second into the 0.5 s opening, the door should be partway along its
            // 112-degree swing.
            EngineHost.Run(0.25f);
            float half = Quaternion.Angle(closed, door.localRotation);
            Assert.InRange(half, 20f, 92f);
            EngineHost.Run(0.4f);
            Assert.Equal(112f, Quaternion.Angle(closed, door.localRotation), 1);
            bay.BeginClose(0.3f);
            EngineHost.Run(0.4f);
            Assert.Equal(0f, Quaternion.Angle(closed, door.localRotation), 1);
            // A second Ensure returns the same bay and adds no second child.
            Assert.Same(bay, SparkAtomBay.Ensure(ship.transform));
            Assert.Equal(1, ship.transform.childCount);
        }
    }
}
