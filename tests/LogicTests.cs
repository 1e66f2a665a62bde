/*
 * Checks the pure rules in Logic directly, with no window: zone difference and day labels,
 * business state, 12-hour clock text, the delay to the next tick, keeping a window on screen, the
 * settings text format, an upcoming clock change, and the wheel-shift label. Every date used is
 * fixed, so the results do not depend on the machine's clock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SellaNor;
using Xunit;

// The rules of Logic that SellaNor's jobs rest on.
public class LogicTests {
    /// <summary>
    /// 06:20 UTC is 14:20 in Taipei and 23:20 of the day before in Los Angeles; the same instant is
    /// used in JobTests.
    /// </summary>
    static readonly DateTime Oct27 = new DateTime(2026, 10, 27, 6, 20, 0, DateTimeKind.Utc);

    [Fact]
    public void DiffAndDayGiveSignMinutesSameAndDate() {
        Assert.Equal("+8時間", Logic.Diff(Oct27, "Taipei Standard Time", "UTC"));
        Assert.Equal("-7時間", Logic.Diff(Oct27, "Pacific Standard Time", "UTC"));
        // A half-hour offset gives both parts, and equal offsets give 同じ.
        Assert.Equal("+5時間30分", Logic.Diff(Oct27, "India Standard Time", "UTC"));
        Assert.Equal("同じ", Logic.Diff(Oct27, "China Standard Time", "Taipei Standard Time"));
        DateTime late = new DateTime(2026, 10, 27, 20, 0, 0, DateTimeKind.Utc);
        // 20:00 UTC is 05:00 the next day in Tokyo, so Tokyo is 翌日 seen from UTC, and UTC is 前日
        // seen from Tokyo.
        Assert.Equal("翌日", Logic.Day(late, "Tokyo Standard Time", "UTC"));
        Assert.Equal("前日", Logic.Day(late, "UTC", "Tokyo Standard Time"));
        Assert.Equal("", Logic.Day(Oct27, "Tokyo Standard Time", "UTC"));
    }

    [Fact]
    public void StateNightOverWeekendOverHoursWithCloseExclusive() {
        var c = new City { Open = 9, Close = 18 };
        // The date is passed as the city's own wall time; 10/24 is a Saturday, so 10/27 is a
        // Tuesday.
        Func<int, int, int, int> at = (day, h, m) => Logic.State(new DateTime(2026, 10, day, h, m, 0), c);   // 10/24 is a Saturday
        // Saturday 23:00 is 夜 (3), not 週末, so night outranks the weekend, and the weekend in turn
        // outranks the hours.
        Assert.Equal(3, at(24, 23, 0));
        Assert.Equal(2, at(24, 10, 0));
        Assert.Equal(0, at(27, 17, 59));
        // Close is exclusive: 17:59 is 営業中 (0), while 18:00 and 08:59 are 時間外 (1).
        Assert.Equal(1, at(27, 18, 0));
        Assert.Equal(1, at(27, 8, 59));
        Assert.Equal(new[] { "営業中", "時間外", "週末", "夜" }, Enumerable.Range(0, 4).Select(Logic.StateText));
    }

    [Fact]
    public void ClockIn12HoursAtMidnightAndNoon() {
        // Hour 0 reads as 午前12 and hour 12 as 午後12; 24-hour mode gives no leading zero.
        Assert.Equal("午前12:05", Logic.Clock(new DateTime(2026, 1, 1, 0, 5, 0), false, true));
        Assert.Equal("午後12:00:09", Logic.Clock(new DateTime(2026, 1, 1, 12, 0, 9), true, true));
        Assert.Equal("7:05", Logic.Clock(new DateTime(2026, 1, 1, 7, 5, 0), false, false));
    }

    [Fact]
    public void NextTickLandsJustPastTheBoundary() {
        DateTime t = new DateTime(2026, 1, 1, 12, 0, 41, 300);
        // From 12:00:41.300 the next minute is 18 700 ms away, plus 15 ms gives 18715; the next
        // second is 700 + 15 = 715.
        Assert.Equal(18715, Logic.NextTick(t, false));
        Assert.Equal(715, Logic.NextTick(t, true));
    }

    [Fact]
    public void FitKeepsVisiblePullsBackLostAndPinsOversized() {
        var screens = new List<Rectangle> { new Rectangle(0, 0, 1000, 800) };
        Assert.Equal(new Point(500, 500), Logic.Fit(new Point(500, 500), new Size(360, 200), screens));
        // A window lost off the only screen is clamped to 1000 - 360 = 640 and 800 - 200 = 600;
        // one larger than the screen is pinned at its top-left.
        Assert.Equal(new Point(640, 600), Logic.Fit(new Point(4000, 900), new Size(360, 200), screens));
        Assert.Equal(new Point(0, 0), Logic.Fit(new Point(-3000, -50), new Size(1200, 900), screens));
    }

    [Fact]
    public void SaveAndLoadRoundTripTabsCrlfUnknownZoneAndClampedHours() {
        var opt = new Dictionary<string, string> { { "sec", "1" }, { "x", "a\tb" } };
        var cities = new List<City> { new City { Name = "東\t京", Tz = "Tokyo Standard Time", Open = 7, Close = 20 } };
        var back = new Dictionary<string, string>();
        // Tabs inside names or values become spaces on save, so the tab-separated lines still
        // parse.
        List<City> r = Logic.Load(Logic.Save(opt, cities), back);
        Assert.Equal("東 京", r.Single().Name);
        Assert.Equal(7, r[0].Open); Assert.Equal(20, r[0].Close);
        Assert.Equal("a b", back["x"]);
        // An option splits only at the first '=', and CRLF lines are accepted. The unknown zone
        // drops city A, hours -3 and 30 clamp to 0 and 24, and non-numbers give 0 and 1.
        r = Logic.Load("sec=0=1\r\nA\tNowhere Standard Time\r\nB\tUTC\t-3\t30\r\nC\tUTC\tx\ty\r\n", back);
        Assert.Equal("0=1", back["sec"]);
        Assert.Equal(new[] { "B", "C" }, r.Select(c => c.Name));
        Assert.Equal(new[] { 0, 24, 0, 1 }, new[] { r[0].Open, r[0].Close, r[1].Open, r[1].Close });
    }

    [Fact]
    public void DiffSoonFindsTheClockChangeWithinAWeek() {
        // Pacific time leaves daylight saving on 11/1, within a week of Oct27, so the label gives
        // that date and the new -8時間; Taipei has no change and gets an empty string.
        Assert.Equal("11/1〜 -8時間", Logic.DiffSoon(Oct27, "Pacific Standard Time", "UTC"));
        Assert.Equal("", Logic.DiffSoon(Oct27, "Taipei Standard Time", "UTC"));
    }

    [Fact]
    public void ShiftTextReadsHoursAndMinutes() {
        // Zero shift gives an empty label; 90 minutes reads as +1時間30分.
        Assert.Equal("", Logic.ShiftText(0));
        Assert.Equal("+1時間30分 先の時刻", Logic.ShiftText(90));
        Assert.Equal("-30分 先の時刻", Logic.ShiftText(-30));
    }
}
