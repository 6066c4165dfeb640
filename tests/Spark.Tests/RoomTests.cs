// Editor room tools in the host's "room" scene: R1 resize, R2 fit ceiling, R3 wall monitor, R4 dropdown sample.
using System.Linq;
using Spark.Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spark.Tests
{
    /// <summary>
    /// Each test boots the room scene in a new player folder, drives Fake_Room or Wall_Monitor by
    /// the send command or a direct call, then checks transforms, canvases and logged lines.
    /// </summary>
    public class RoomTests
    {
        static Transform Plane(string name)
        {
            // Transform.Find searches direct children only and returns null when the name is
            // absent, so a missing plane makes the caller throw.
            return GameObject.Find("Fake_Room").transform.Find(name);
        }

        [Fact]
        public void AutoResizeRoomPlacesFloorCeilingAndWalls()
        {
            Play.Start("room");
            // A Commands built on a null writer discards its output, as Play.Run does.
            new Commands(System.IO.TextWriter.Null).Run("send Fake_Room AutoResizeRoom");
            Assert.Equal(0f, Plane("Plane_Floor").localPosition.y, 3);
            Assert.Equal(8f, Plane("Plane_Ceiling").localPosition.y, 3);
            // Unity's Plane mesh is 10 units across, so scale 5 spans 50; the walls sit at ±25,
            // half of that, and at y 4, half the ceiling height 8.
            Assert.Equal(new Vector3(5f, 1f, 5f), Plane("Plane_Ceiling").localScale);
            Assert.Equal(new Vector3(0f, 4f, 25f), Plane("Plane_Wall_N").localPosition);
            Assert.Equal(new Vector3(-25f, 4f, 0f), Plane("Plane_Wall_W").localPosition);
        }

        [Fact]
        public void AutoResizeRoomWarnsWithoutEnoughPlanes()
        {
            Play.Start("room");
            Transform room = GameObject.Find("Fake_Room").transform;
            // Walking backwards keeps the remaining indexes valid; DestroyImmediate lowers
            // childCount at once, leaving only child 0.
            for (int i = room.childCount - 1; i >= 1; i--)
                Object.DestroyImmediate(room.GetChild(i).gameObject);
            string warning = null;
            // Only the warning text is kept, and the handler is removed after the call because
            // logMessageReceived is static and would outlive the test.
            Application.LogCallback grab = (c, s, t) => { if (t == LogType.Warning) warning = c; };
            Application.logMessageReceived += grab;
            room.GetComponent<RoomResizer>().AutoResizeRoom();
            Application.logMessageReceived -= grab;
            Assert.Contains("Need at least floor + ceiling", warning);
            // The one remaining plane is not moved when the resize refuses.
            Assert.Equal(0f, Plane("Plane_Floor").localPosition.y);
        }

        // The screen point (through Camera.main) at the centre of a UI element on a world-space canvas.
        static Vector2 OnScreen(string name)
        {
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find(name).transform).GetWorldCorners(corners);
            // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the rect centre,
            // projected through the main camera.
            Vector3 p = Camera.main.WorldToScreenPoint((corners[0] + corners[2]) * 0.5f);
            return new Vector2(p.x, p.y);
        }

        [Fact]
        public void FitCeilingToFloorTakesTheFloorFootprintAtTheWallTops()
        {
            Play.Start("room");
            // Every plane lies flat: no walls, so the ceiling goes to the fixed height 5.
            Plane("Plane_Floor").localPosition = new Vector3(2f, 0f, 3f);
            // The ceiling takes the floor's x, z and scale; only its height comes from elsewhere.
            Plane("Plane_Floor").localScale = new Vector3(3f, 1f, 4f);
            Play.Run("send Fake_Room FitCeilingToFloor");
            Assert.Equal(new Vector3(2f, 5f, 3f), Plane("Plane_Ceiling").localPosition);
            Assert.Equal(new Vector3(3f, 1f, 4f), Plane("Plane_Ceiling").localScale);

            // Standing walls (centre 4, half height 5 × 0.8) put it on their tops.
            Play.Run("send Fake_Room AutoResizeRoom");
            // The ceiling is moved away first, so the result shows the fit recomputes its
            // position.
            Plane("Plane_Ceiling").localPosition = new Vector3(1f, 12f, 1f);
            Play.Run("send Fake_Room FitCeilingToFloor");
            // Wall top is 4 + 5 × 0.8 = 8; x and z follow the floor at the origin, and scale 5
            // matches the floor.
            Assert.Equal(new Vector3(0f, 8f, 0f), Plane("Plane_Ceiling").localPosition);
            Assert.Equal(new Vector3(5f, 1f, 5f), Plane("Plane_Ceiling").localScale);
            // The fit moves only the ceiling; the north wall keeps its z of 25.
            Assert.Equal(25f, Plane("Plane_Wall_N").localPosition.z);
        }

        [Fact]
        public void FitCeilingPrefersThePlanENameAndWarnsWithoutAFloor()
        {
            Play.Start("room");
            // The wall renamed PlanE is used as the floor; afterwards it stands at y 5 and the
            // ceiling at 6.
            Plane("Plane_Wall_S").name = "PlanE";
            Play.Run("send Fake_Room FitCeilingToFloor");
            Assert.Equal(5f, Plane("PlanE").localPosition.y);
            Assert.Equal(6f, Plane("Plane_Ceiling").localPosition.y);

            // With one plane left by name there is no ceiling: a warning, and nothing moves.
            Transform room = GameObject.Find("Fake_Room").transform;
            // Every child but the ceiling gets a Board_ name, so no floor is found by name.
            for (int i = 0; i < room.childCount; i++)
                if (room.GetChild(i).name != "Plane_Ceiling")
                    room.GetChild(i).name = "Board_" + i;
            Play.Run("send Fake_Room FitCeilingToFloor");
            Assert.Contains("[FitCeiling] Need both floor and ceiling Planes under Fake_Room.", Play.Log);
            // The ceiling keeps the 6 from the previous fit.
            Assert.Equal(6f, Plane("Plane_Ceiling").localPosition.y);
        }

        [Fact]
        public void WallMonitorButtonsLogWhenClickedThroughTheCamera()
        {
            Play.Start("room");
            // Setup runs twice, and the single child asserted below shows the second run adds no
            // canvas; one frame lets the new canvas take input.
            Play.Run("send Wall_Monitor SetupWallMonitor", "send Wall_Monitor SetupWallMonitor", "frames 1");
            Transform monitor = GameObject.Find("Wall_Monitor").transform;
            Transform canvas = Assert.Single(Enumerable.Range(0, monitor.childCount).Select(i => monitor.GetChild(i)));
            Assert.Equal("Canvas_Screen", canvas.name);
            Assert.Equal(RenderMode.WorldSpace, canvas.GetComponent<Canvas>().renderMode);
            Assert.Equal("SPARK COMMAND BRIDGE - SYSTEM ONLINE", canvas.Find("Title").GetComponent<Text>().text);
            // Three buttons each carry a click stub.
            Assert.Equal(3, canvas.GetComponentsInChildren<WallMonitorClickStub>().Length);

            Play.Click(OnScreen("Btn_Map"));
            Assert.Contains("Нажата кнопка Карта сектора", Play.Log);
            // The Ангар line must be absent: a click on the map button logs only its own entry.
            Assert.DoesNotContain("Нажата кнопка Ангар", Play.Log);
            Play.Click(OnScreen("Btn_Xrpl"));
            Assert.Contains("Нажата кнопка Терминал XRPL", Play.Log);

            // The background between the title and the first button catches the click: nothing logs.
            int logged = Play.Log.Count;
            // A point 0.28 of the canvas height above its centre, in canvas local space, lies
            // between the title and the first button; the click hits background, so the log count
            // must not change.
            Vector3 gap = canvas.TransformPoint(new Vector3(0f, 0.28f * ((RectTransform)canvas).rect.height, 0f));
            Vector3 p = Camera.main.WorldToScreenPoint(gap);
            Play.Click(new Vector2(p.x, p.y));
            Assert.Equal(logged, Play.Log.Count);
        }

        [Fact]
        public void WallMonitorCanvasCoversTheScaledPlane()
        {
            Play.Start("room");
            Play.Run("send Wall_Monitor SetupWallMonitor");
            Transform monitor = GameObject.Find("Wall_Monitor").transform;
            var corners = new Vector3[4];
            ((RectTransform)monitor.Find("Canvas_Screen")).GetWorldCorners(corners);
            // The Plane mesh spans ±5 local units; the canvas lies 0.01 above it.
            Vector3[] mesh =
            {
                monitor.TransformPoint(new Vector3(-5f, 0.01f, -5f)), monitor.TransformPoint(new Vector3(-5f, 0.01f, 5f)),
                monitor.TransformPoint(new Vector3(5f, 0.01f, 5f)), monitor.TransformPoint(new Vector3(5f, 0.01f, -5f)),
            };
            for (int i = 0; i < 4; i++)
                Assert.True(Vector3.Distance(mesh[i], corners[i]) < 0.001f, "corner " + i + ": " + corners[i] + " vs " + mesh[i]);
        }

        [Fact]
        public void DropdownSampleShowsBothValuesOrAsksForAPick()
        {
            Play.Start("room");
            var result = GameObject.Find("Result_Text").GetComponent<TextMeshProUGUI>();
            // A click at (100, 100) misses the sample's controls, so the result stays empty; null
            // text counts as empty.
            Play.Click(new Vector2(100f, 100f));
            Assert.Equal("", result.text ?? "");
            Play.Click(Play.ScreenCentre(GameObject.Find("Submit_Button").transform));
            // Submitting with both dropdowns at their start values yields the selection error.
            Assert.Equal("Error: Please make a selection", result.text);

            // Values set in code; the result prints both after a header line, as "2 - 1".
            GameObject.Find("Dropdown").GetComponent<TMP_Dropdown>().value = 2;
            GameObject.Find("Dropdown_Placeholder").GetComponent<TMP_Dropdown>().value = 1;
            Play.Click(Play.ScreenCentre(GameObject.Find("Submit_Button").transform));
            Assert.Equal("Selected values:\n2 - 1", result.text);
        }
    }
}
