// F32 readouts and tables, F34 language, F28 hull classification: the static rules the HUD prints.
using System.IO;
using UnityEngine;
using Xunit;

namespace Spark.Tests
{
    /// <summary>
    /// Only the language test starts a scene; the other tests call static members directly and need
    /// no player folder.
    /// </summary>
    public class ReadoutTests
    {
        [Fact]
        public void RangeAndLightTimeReadoutsPickTheirUnit()
        {
            // Negative ranges clamp to "0 m"; 999 m stays in metres, 1500 m reads "1.5 km" and
            // 2,500,000 m reads "2.5 Mm".
            Assert.Equal("0 m", SparkWorldScale.FormatRange(-5f));
            Assert.Equal("999 m", SparkWorldScale.FormatRange(999f));
            Assert.Equal("1.5 km", SparkWorldScale.FormatRange(1500f));
            Assert.Equal("2.5 Mm", SparkWorldScale.FormatRange(2_500_000f));
            // Light crosses 100 m in about 0.33 µs, which prints as "<1 µs".
            Assert.Equal("<1 µs", SparkWorldScale.FormatLightTime(100f));
            // 1500 m at light speed is about 5 µs, appended after the range with a "Δt" marker.
            Assert.Equal("1.5 km · Δt 5 µs", SparkWorldScale.FormatRangeWithLight(1500f));
            Assert.Equal("1 s", SparkWorldScale.FormatLightTime(SparkWorldScale.SpeedOfLightMps));
            // 10 scene units must read as 14 metres, so DistanceMeters scales unit distance by
            // 1.4; the comparison uses 3 decimals.
            Assert.Equal(14f, SparkWorldScale.DistanceMeters(Vector3.zero, new Vector3(0f, 0f, 10f)), 3);
        }

        [Fact]
        public void ClassTablesClampAndLockColourParses()
        {
            // Class indexes outside the table clamp to its ends: -1 gets 480 hp and 9 gets 2160.
            Assert.Equal(480f, SparkCombatCanon.HullHpForClass(-1));
            Assert.Equal(2160f, SparkCombatCanon.HullHpForClass(9));
            // Class 3 counts as exhibition-large and class 2 does not.
            Assert.True(SparkCombatCanon.IsExhibitionLargeClass(3));
            Assert.False(SparkCombatCanon.IsExhibitionLargeClass(2));
            Color c = SparkLockStyle.ChosenColor;
            // Each channel is checked as a byte value over 255, to 3 decimals; alpha is 0.95.
            Assert.Equal(0xe3 / 255f, c.r, 3);
            Assert.Equal(0x24 / 255f, c.g, 3);
            Assert.Equal(0.95f, c.a, 3);
        }

        [Fact]
        public void LanguageIsNormalisedStoredAndReadAtBoot()
        {
            // A fresh player folder has no saved language, so boot falls back to "en".
            string dir = Play.Start("room");
            Assert.Equal("en", SparkLocale.Lang);
            // Normalize trims and lowercases its input, maps the uk code to "ua", drops the region
            // from zh-tw, and sends an unsupported language to "en".
            Assert.Equal("ua", SparkLocale.Normalize(" UK-UA "));
            Assert.Equal("zh", SparkLocale.Normalize("zh-tw"));
            Assert.Equal("en", SparkLocale.Normalize("fr"));
            SparkLocale.SetLang("ES");
            Assert.Equal("es", SparkLocale.Lang);
            // SetLang saves its choice under the spark_lang key in playerprefs.json in the player
            // folder.
            Assert.Contains("spark_lang", File.ReadAllText(Path.Combine(dir, "playerprefs.json")));
            SparkLocale.SetLang("zh-CN");
            // Restart keeps the folder but resets statics, so "zh" can only come from the saved
            // pref read at boot; HtmlLang keeps the regional "zh-CN".
            Play.Restart("room");
            Assert.Equal("zh", SparkLocale.Lang);
            Assert.Equal("zh-CN", SparkLocale.HtmlLang);
        }

        [Fact]
        public void HullsAreClassifiedByPartsAndLength()
        {
            var hull = new GameObject("Hull");
            foreach (string n in new[] { "Turret_L", "Gatling_Gun", "Rocket_Pod", "Cargo_Bay", "Engine_Main" })
                new GameObject(n).transform.SetParent(hull.transform, false);
            // Of the turret, gatling and rocket children, Scan counts one as a gun, and the
            // loadout score comes to 3.
            SparkHullYardIntel.Signals sig = SparkHullYardIntel.Scan(hull.transform);
            Assert.Equal(1, sig.Guns);
            Assert.Equal(3, SparkHullYardIntel.LoadoutScore(sig));
            // With a container aboard, a 60-length hull is Industrial; zeroing Containers turns
            // the same hull into a Frigate.
            Assert.Equal(SparkHullYardIntel.CombatClass.Industrial, SparkHullYardIntel.Classify("LightFox", 60f, sig));
            sig.Containers = 0;
            Assert.Equal(SparkHullYardIntel.CombatClass.Frigate, SparkHullYardIntel.Classify("LightFox", 60f, sig));
            Assert.Equal("обвес средний", SparkHullYardIntel.LoadoutTitleRu(sig));
        }
    }
}
