// The turret's arc rules and the silo hatch's doors, which the guns (F6) and the VLS and repair silos rest on.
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
            SparkGunTurret turret = SparkGunTurret.EnsureHierarchy(mount.transform, false);
            Assert.NotNull(turret.yaw);
            Assert.Same(turret, SparkGunTurret.EnsureHierarchy(mount.transform, true));
            Assert.True(turret.mirrorYaw);
            turret.mirrorYaw = false;
            Assert.True(turret.TryLay(new Vector3(10f, 0f, 100f), out float a));
            Assert.InRange(a, 5f, 6.5f);
            Assert.False(turret.TryLay(new Vector3(100f, 0f, 10f), out _));
            Assert.False(SparkGunTurret.WithinArc(mount.transform, new Vector3(0f, 100f, 10f), 42f, 28f, out _));
            for (int i = 0; i < 120; i++)
            {
                EngineHost.Frame();
                turret.AimAt(new Vector3(100f, 0f, 1f));
            }
            Assert.Equal(42f, turret.yaw.localEulerAngles.y, 1);
        }

        [Fact]
        public void HatchLeavesOpenAndCloseAndABareSiloEndsAtOnce()
        {
            Play.Start("room");
            var silo = new GameObject("Silo");
            var leaf = new GameObject("Iris_01");
            leaf.transform.SetParent(silo.transform, false);
            SparkVlsSiloHatch hatch = silo.AddComponent<SparkVlsSiloHatch>();
            hatch.StartCoroutine(hatch.OpenRoutine(0.5f));
            EngineHost.Run(0.7f);
            Assert.Equal(0.55f, leaf.transform.localPosition.x, 2);
            Assert.Equal(95f, leaf.transform.localEulerAngles.y, 1);
            hatch.StartCoroutine(hatch.CloseAfterRoutine(0.2f, 0.3f));
            EngineHost.Run(0.1f);
            Assert.Equal(0.55f, leaf.transform.localPosition.x, 2);
            EngineHost.Run(0.6f);
            Assert.Equal(0f, leaf.transform.localPosition.x, 2);

            var bare = new GameObject("Bare").AddComponent<SparkVlsSiloHatch>();
            Assert.False(bare.OpenRoutine(1f).MoveNext());
        }
    }
}
