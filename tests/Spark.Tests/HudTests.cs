// The pilot HUD (F13): the holo throttle panel that follows the ship, and the EMP blind; the HUD box drag (F14).
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spark.Tests
{
    public class HudTests
    {
        /// <summary>
        /// Sends one wheel step of dy and then lets a single frame pass, so each step is handled on
        /// its own frame before the next one arrives.
        /// </summary>
        static void Notch(int dy)
        {
            Play.Run("wheel " + dy, "frames 1");
        }

        /// <summary>
        /// Looks the child up by name under Spark_HoloThrottle on every call, so it always reads
        /// the label's current text; a missing panel or child throws.
        /// </summary>
        static Text Label(string name)
        {
            return GameObject.Find("Spark_HoloThrottle").transform.Find(name).GetComponent<Text>();
        }

        [Fact]
        public void ThrottlePanelFollowsForwardNeutralReverseAndSpeed()
        {
            Play.Start("flight");
            Play.Frames(3);
            var flight = Object.FindFirstObjectByType<ShuttleFlightController>();
            var panel = GameObject.Find("Spark_HoloThrottle").transform;
            var fill = (RectTransform)panel.Find("Track/Fill");
            var gate = (RectTransform)panel.Find("Gate/Fill");
            Assert.Equal("N", Label("Gear").text);
            Assert.Equal("0 m/s", Label("Speed").text);

            for (int i = 0; i < 4; i++) Notch(120);
            // Four wheel steps, then the PageWheel fast message and one second of run, leave the
            // throttle at 0.2; the track fill height matches the throttle and the ship has gained
            // speed.
            Play.Run("send Spark_Shuttle PageWheel fast", "run 1");
            Assert.Equal(0.2f, flight.Throttle01, 3);
            Assert.Equal(0.2f, fill.anchorMax.y, 3);
            Assert.Equal("FWD", Label("Gear").text);
            Assert.True(flight.CurrentSpeed > 1f);
            // The expected label is the ship speed converted to metres, formatted by FormatRange,
            // with /s appended.
            Assert.Equal(SparkWorldScale.FormatRange(SparkWorldScale.UnitsToMeters(flight.CurrentSpeed)) + "/s", Label("Speed").text);
            Assert.NotEqual("0 m/s", Label("Speed").text);

            for (int i = 0; i < 6; i++) Notch(-120);   // 4 to neutral, then 2 of 5 gate steps
            Assert.Equal("N", Label("Gear").text);
            Assert.Equal(0f, fill.anchorMax.y, 3);
            // Each gate step adds 0.2 to the gate fill width, so two steps read 0.4.
            Assert.Equal(0.4f, gate.anchorMax.x, 3);

            for (int i = 0; i < 4; i++) Notch(-120);   // gate full, then reverse
            // One more wheel step, sent straight to the shuttle, switches to reverse: the fill
            // shows 0.1, the gate stays full, and a green channel under 0.6 marks the reverse
            // colour.
            Play.Run("send Spark_Shuttle PageWheel -120", "frames 1");
            Assert.Equal("REV", Label("Gear").text);
            Assert.Equal(0.1f, fill.anchorMax.y, 3);
            Assert.Equal(1f, gate.anchorMax.x, 3);
            Assert.True(fill.GetComponent<Image>().color.g < 0.6f);
        }

        [Fact]
        public void EmpBlindFadesTheHudOnlyEverExtendsAndEnds()
        {
            Play.Start("flight");
            Play.Frames(2);
            var group = SparkPilotHud.Instance.GetComponent<CanvasGroup>();
            Assert.Equal(1f, group.alpha);
            // A negative duration must not blind the HUD: alpha is still 1 a frame later.
            SparkPilotHud.ApplyEmpBlind(-1f);
            Play.Frames(1);
            Assert.Equal(1f, group.alpha);

            // The shorter second call must not cut the first short. One second later the HUD is
            // still at 0.05 alpha and takes no input, and after 2.2 s in all it is back.
            SparkPilotHud.ApplyEmpBlind(2f);
            SparkPilotHud.ApplyEmpBlind(0.5f);
            Play.Run("run 1");
            Assert.Equal(0.05f, group.alpha);
            Assert.False(group.blocksRaycasts);
            Assert.False(group.interactable);
            Play.Run("run 1.2");
            Assert.Equal(1f, group.alpha);
            Assert.True(group.blocksRaycasts);
        }
            /// <summary>
            /// Optionally holds LeftCtrl, presses the left button at from, moves to to, waits two
            /// frames and releases; LeftCtrl is sent up whether or not it was held.
            /// </summary>
            static void Drag(Vector2 from, Vector2 to, bool ctrl)
        {
            if (ctrl) Play.Run("key LeftCtrl down");
            Play.Run("mouse " + from.x + " " + from.y, "frames 1", "button left down", "frames 1",
                "mouse " + to.x + " " + to.y, "frames 2", "button left up", "key LeftCtrl up", "frames 1");
        }

        [Fact]
        public void CtrlDragMovesAHudBoxSavesItAndARestartRestoresIt()
        {
            Play.Start("flight");
            Play.Frames(3);
            Transform box = GameObject.Find("Spark_HoloThrottle").transform;
            Vector2 home = box.position;
            // A drag without Ctrl, and a Ctrl drag that starts away from the box, both leave it in
            // place and save nothing.
            Drag(home, new Vector2(900f, 600f), false);
            Assert.Equal(home, (Vector2)box.position);
            Drag(new Vector2(1900f, 20f), new Vector2(900f, 600f), true);   // Ctrl+drag from empty space
            Assert.Equal(home, (Vector2)box.position);
            Assert.Equal("", PlayerPrefs.GetString("spark.hud.throttle", ""));

            // A Ctrl drag from the box moves it to the drop point and stores 0,0.5 under
            // spark.hud.throttle; the drag state has ended once the button is up.
            Drag(home, new Vector2(960f, 810f), true);
            Assert.Equal(new Vector2(960f, 810f), (Vector2)box.position);
            Assert.Equal("0,0.5", PlayerPrefs.GetString("spark.hud.throttle"));
            Assert.False(SparkPilotHud.IsHudDragging());

            Play.Restart("flight");
            Play.Frames(2);
            Assert.Equal(new Vector2(960f, 810f), (Vector2)GameObject.Find("Spark_HoloThrottle").transform.position);

            // With the stored value replaced by left,top, the restarted panel is back at its home
            // position.
            PlayerPrefs.SetString("spark.hud.throttle", "left,top");
            PlayerPrefs.Save();
            Play.Restart("flight");
            Play.Frames(2);
            Assert.Equal(home, (Vector2)GameObject.Find("Spark_HoloThrottle").transform.position);
        }
    }
}
