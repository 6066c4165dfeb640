// Editor room tools in the host's "room" scene: R1 resize.
using Spark.Host;
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    public class RoomTests
    {
        static Transform Plane(string name)
        {
            return GameObject.Find("Fake_Room").transform.Find(name);
        }

        [Fact]
        public void AutoResizeRoomPlacesFloorCeilingAndWalls()
        {
            Play.Start("room");
            new Commands(System.IO.TextWriter.Null).Run("send Fake_Room AutoResizeRoom");
            Assert.Equal(0f, Plane("Plane_Floor").localPosition.y, 3);
            Assert.Equal(8f, Plane("Plane_Ceiling").localPosition.y, 3);
            Assert.Equal(new Vector3(5f, 1f, 5f), Plane("Plane_Ceiling").localScale);
            Assert.Equal(new Vector3(0f, 4f, 25f), Plane("Plane_Wall_N").localPosition);
            Assert.Equal(new Vector3(-25f, 4f, 0f), Plane("Plane_Wall_W").localPosition);
        }

        [Fact]
        public void AutoResizeRoomWarnsWithoutEnoughPlanes()
        {
            Play.Start("room");
            Transform room = GameObject.Find("Fake_Room").transform;
            for (int i = room.childCount - 1; i >= 1; i--)
                Object.DestroyImmediate(room.GetChild(i).gameObject);
            string warning = null;
            Application.LogCallback grab = (c, s, t) => { if (t == LogType.Warning) warning = c; };
            Application.logMessageReceived += grab;
            room.GetComponent<RoomResizer>().AutoResizeRoom();
            Application.logMessageReceived -= grab;
            Assert.Contains("Need at least floor + ceiling", warning);
            Assert.Equal(0f, Plane("Plane_Floor").localPosition.y);
        }
    }
}
