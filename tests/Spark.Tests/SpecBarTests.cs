// F15: the spec bar's seven slots, clicked through the EventSystem (and the short right click the
// flight controller hands on), run Ready -> Active -> Cooldown and refuse clicks while cooling down.
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Spark.Tests
{
    public class SpecBarTests
    {
        static readonly string[] Slots =
            { "Spec_Aquila", "Spec_Boost", "Spec_Slide", "Spec_Drone", "Spec_Repair", "Spec_Silo", "Spec_Atom" };

        static SparkSpecSlot Slot(string name)
        {
            return GameObject.Find(name).GetComponent<SparkSpecSlot>();
        }

        static Image Fill(string name)
        {
            return GameObject.Find(name).transform.Find("Face/CooldownFill").GetComponent<Image>();
        }

        [Fact]
        public void ClickedSlotFiresItsAbilityAndRefusesClicksDuringCooldown()
        {
            Play.Start("flight");
            Play.Frames(5);
            foreach (string name in Slots)
                Assert.NotNull(Slot(name));
            var ship = Object.FindAnyObjectByType<ShuttleFlightController>();

            // Ctrl+click is the HUD drag gesture: the slot stays Ready.
            Keyboard.current.SetKey(Key.LeftCtrl, true);
            Play.Click(Play.ScreenCentre(Slot("Spec_Slide")));
            Keyboard.current.SetKey(Key.LeftCtrl, false);
            Assert.False(ship.IsSliding);
            Assert.Equal(0f, Fill("Spec_Slide").fillAmount);

            Play.Click(Play.ScreenCentre(Slot("Spec_Slide")));
            Assert.True(ship.IsSliding);
            Assert.Equal(new Color(0.15f, 0.95f, 0.75f, 0.38f), Fill("Spec_Slide").color);

            // The slide ends after 20 s; the slot then cools down (red sweep) for 14 s and a click
            // is refused although the ship itself would slide again.
            EngineHost.Run(21f);
            Assert.False(ship.IsSliding);
            Assert.Equal(new Color(1f, 0.06f, 0.02f, 0.72f), Fill("Spec_Slide").color);
            Assert.InRange(Fill("Spec_Slide").fillAmount, 0.8f, 1f);
            Play.Click(Play.ScreenCentre(Slot("Spec_Slide")));
            Assert.False(ship.IsSliding);

            // A short right click over a slot fires it too.
            Play.Click(Play.ScreenCentre(Slot("Spec_Boost")), 1);
            Assert.True(ship.IsBoosting);

            EngineHost.Run(14f);
            Assert.Equal(0f, Fill("Spec_Slide").fillAmount);
            Play.Click(Play.ScreenCentre(Slot("Spec_Slide")));
            Assert.True(ship.IsSliding);
        }
    }
}
