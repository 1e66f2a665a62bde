/*
 * Turns a UTC instant into per-city local times and labels: the offset from the user's own zone,
 * whether the city is on the next or previous day, a four-way business state, clock and date text,
 * and when the offset will next change. It also times redraws, pulls a window back onto the
 * nearest screen, and reads and writes a tab-separated settings text. Logic is stateless and every
 * method takes its inputs as arguments. SelfTest drives an App window in a fixed order (defaults,
 * resize, screen fitting, save and reload, fixed-time drawing) and counts failed checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SellaNor
{
    /// <summary>
    /// Open and Close are local whole hours: Open is inclusive and Close is exclusive in State.
    /// Load clamps Open to 0–23 and Close to 1–24.
    /// </summary>
    public class City { public string Name; public string Tz; public int Open = 9; public int Close = 18; }

    // 乾いた計算の核（Windows API に触れない）
    public static class Logic
    {
        /// <summary>
        /// Keeps ':' and '/' in formatted times and dates independent of the current culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // 選べる都市の一覧
        public static readonly string[][] Cities = {
            new[]{"東京","Tokyo Standard Time"},
            new[]{"ソウル","Korea Standard Time"},
            new[]{"台北","Taipei Standard Time"},
            new[]{"上海・北京","China Standard Time"},
            new[]{"香港","China Standard Time"},
            new[]{"シンガポール","Singapore Standard Time"},
            new[]{"クアラルンプール","Singapore Standard Time"},
            new[]{"マニラ","Singapore Standard Time"},
            new[]{"バンコク","SE Asia Standard Time"},
            new[]{"ホーチミン","SE Asia Standard Time"},
            new[]{"ジャカルタ","SE Asia Standard Time"},
            new[]{"デリー","India Standard Time"},
            new[]{"ドバイ","Arabian Standard Time"},
            new[]{"シドニー","AUS Eastern Standard Time"},
            new[]{"オークランド","New Zealand Standard Time"},
            new[]{"ロンドン","GMT Standard Time"},
            new[]{"パリ・ベルリン","W. Europe Standard Time"},
            new[]{"モスクワ","Russian Standard Time"},
            new[]{"ニューヨーク","Eastern Standard Time"},
            new[]{"シカゴ","Central Standard Time"},
            new[]{"デンバー","Mountain Standard Time"},
            new[]{"ロサンゼルス","Pacific Standard Time"},
            new[]{"ハワイ","Hawaiian Standard Time"},
            new[]{"サンパウロ","E. South America Standard Time"},
            new[]{"UTC（協定世界時）","UTC"}
        };

        /// <summary>
        /// Any id the converter cannot resolve gives null instead of an exception. Load relies on
        /// this to drop settings lines with unknown zones.
        /// </summary>
        public static TimeZoneInfo Zone(string id)
        {
            try { return TimeZoneConverter.TZConvert.GetTimeZoneInfo(id); }
            catch (Exception) { return null; }
        }
        public static DateTime At(DateTime utc, string tz)
        {
            TimeZoneInfo z = Zone(tz);
            // SpecifyKind is needed because ConvertTimeFromUtc rejects a Local-kind value. An
            // unknown zone falls back to the UTC value unchanged.
            return z != null ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), z) : utc;
        }

        // 自分との差（分単位で丸めた文章）
        public static string Diff(DateTime utc, string tz, string mine)
        {
            // Example: Delhi against Tokyo is -3.5 h, so -210 min gives "-3時間30分". A lag under an
            // hour keeps the sign, so -30 min gives "-0時間30分".
            TimeSpan d = At(utc, tz) - At(utc, mine);
            // Anything under one minute counts as equal, which avoids a "+0時間" label.
            if (Math.Abs(d.TotalMinutes) < 1) return "同じ";
            int m = (int)Math.Round(d.TotalMinutes);
            string sgn = m > 0 ? "+" : "-";
            m = Math.Abs(m);
            return sgn + (m / 60) + "時間" + (m % 60 != 0 ? (m % 60) + "分" : "");
        }

        // 自分の日付より先か後か（翌日・前日）
        public static string Day(DateTime utc, string tz, string mine)
        {
            // Only calendar dates are compared, so a zone several hours ahead shows 翌日 only once
            // it has passed midnight relative to mine.
            DateTime a = At(utc, tz).Date, b = At(utc, mine).Date;
            return a > b ? "翌日" : (a < b ? "前日" : "");
        }

        // 4 状態（夜・週末・時間外・営業中）
        public static int State(DateTime local, City c)
        {
            // The order of checks decides the result: night (22:00–5:59) beats weekend, and
            // weekend beats office hours. Saturday 23:00 gives 3, Saturday 10:00 gives 2, and a
            // weekday 18:00 with Close 18 gives 1.
            if (local.Hour >= 22 || local.Hour < 6) return 3;
            if (local.DayOfWeek == DayOfWeek.Saturday || local.DayOfWeek == DayOfWeek.Sunday) return 2;
            if (local.Hour < c.Open || local.Hour >= c.Close) return 1;
            return 0;
        }
        /// <summary>
        /// Any value other than 0, 1 or 2 reads as 夜.
        /// </summary>
        public static string StateText(int s) { return s == 0 ? "営業中" : s == 1 ? "時間外" : s == 2 ? "週末" : "夜"; }

        // 時刻の表し方（24 時 / 12 時、秒）
        public static string Clock(DateTime t, bool sec, bool h12)
        {
            // Hour 0 shows as 午前12 and hour 13 as 午後1. Only the minutes and seconds come from the
            // format string.
            if (h12) return (t.Hour < 12 ? "午前" : "午後") + (t.Hour % 12 == 0 ? 12 : t.Hour % 12) + t.ToString(sec ? ":mm:ss" : ":mm", Inv);
            return t.ToString(sec ? "H:mm:ss" : "H:mm", Inv);
        }
        public static string Date(DateTime t)
        {
            // DayOfWeek numbers Sunday as 0, which matches the first entry of the array.
            return t.ToString("M/d", Inv) + "（" + new[] { "日", "月", "火", "水", "木", "金", "土" }[(int)t.DayOfWeek] + "）";
        }

        // 次の描き時刻までのミリ秒（境目を少し過ぎてから描く）
        public static int NextTick(DateTime now, bool sec)
        {
            // Example: with seconds hidden at 10:15:42.300, the wait is (60-42)*1000-300 = 17700,
            // plus 15 gives 17715 ms, landing just past the minute. The result is never under 15
            // ms.
            int wait = sec ? 1000 - now.Millisecond : (60 - now.Second) * 1000 - now.Millisecond;
            return Math.Max(15, wait + 15);
        }

        public static Point Fit(Point p, Size s, IList<Rectangle> screens)
        {
            if (screens.Count == 0) return p;
            Rectangle r = new Rectangle(p, s);
            // The window counts as reachable if a strip 20 px high near its top edge, inset 20 px
            // left and right and 10 px down, touches any screen. Width is floored at 1 so tiny
            // windows still test a strip.
            if (screens.Any(x => x.IntersectsWith(new Rectangle(r.X + 20, r.Y + 10, Math.Max(1, r.Width - 40), 20)))) return p;
            // Otherwise the screen closest to the window's top-left point is chosen, and the
            // window is clamped inside it. Left and Top win when the window is larger than that
            // screen.
            Rectangle t = screens.OrderBy(x => Dist(x, p)).First();
            return new Point(Math.Max(t.Left, Math.Min(p.X, t.Right - s.Width)), Math.Max(t.Top, Math.Min(p.Y, t.Bottom - s.Height)));
        }
        static double Dist(Rectangle r, Point p)
        {
            // The gap on an axis is 0 when the point lies within the rectangle's span on that
            // axis. Squared distance is enough for ordering.
            double dx = Math.Max(0, Math.Max(r.Left - p.X, p.X - r.Right));
            double dy = Math.Max(0, Math.Max(r.Top - p.Y, p.Y - r.Bottom));
            return dx * dx + dy * dy;
        }

        // 設定。1 行目はオプション、2 行目以降は都市
        public static string Save(Dictionary<string, string> opt, IEnumerable<City> cities)
        {
            StringBuilder sb = new StringBuilder(string.Join("\t", opt.Select(kv => kv.Key + "=" + kv.Value.Replace("\t", " "))) + "\n");
            foreach (City c in cities) sb.Append(c.Name.Replace("\t", " ")).Append('\t').Append(c.Tz).Append('\t').Append(c.Open).Append('\t').Append(c.Close).Append('\n');
            return sb.ToString();
        }
        public static List<City> Load(string text, Dictionary<string, string> opt)
        {
            List<City> r = new List<City>();
            // Null reads as empty text. Split always returns at least one element, so lines[0]
            // exists.
            string[] lines = (text ?? "").Split('\n');
            if (lines.Length > 0)
                foreach (string kv in lines[0].TrimEnd('\r').Split('\t'))
                {
                    int i = kv.IndexOf('=');
                    // Requiring i > 0 skips empty keys. The split is at the first '=', so values
                    // may contain '='. A repeated key overwrites the earlier one.
                    if (i > 0) opt[kv.Substring(0, i)] = kv.Substring(i + 1);
                }
            foreach (string l in lines.Skip(1))
            {
                string[] f = l.TrimEnd('\r').Split('\t');
                // Lines with fewer than two fields, an empty name or an unresolvable zone are
                // skipped. This includes the empty piece after the final "\n".
                if (f.Length >= 2 && f[0].Length > 0 && Zone(f[1]) != null)
                {
                    int op = 9, cl = 18;
                    // Lines with two or three fields keep 9 and 18. TryParse writes 0 on failure,
                    // so an unreadable hour becomes Open 0 or, after clamping, Close 1.
                    if (f.Length >= 4) { int.TryParse(f[2], out op); int.TryParse(f[3], out cl); }
                    r.Add(new City { Name = f[0], Tz = f[1], Open = Math.Max(0, Math.Min(23, op)), Close = Math.Max(1, Math.Min(24, cl)) });
                }
            }
            return r;
        }

        public static List<City> Defaults()
        {
            return new List<City> {
                new City { Name = "台北", Tz = "Taipei Standard Time" },
                new City { Name = "シンガポール", Tz = "Singapore Standard Time" },
                new City { Name = "ロサンゼルス", Tz = "Pacific Standard Time" }
            };
        }

        // 差が変わる近い期日（6 時間刻みで 1 週間先まで探す）
        public static string DiffSoon(DateTime utc, string tz, string mine)
        {
            // Steps forward 6 h at a time for up to 168 h (one week) looking for a different
            // offset label. It returns "" if none is found.
            string now = Diff(utc, tz, mine);
            for (int h = 6; h <= 168; h += 6)
            {
                DateTime t2 = utc.AddHours(h);
                if (Diff(t2, tz, mine) != now)
                {
                    // 1 時間刻みで戻って最初の変わり目を取る
                    DateTime r = At(t2, mine);
                    // The rescan starts at h-6, where the label was still the old one, so the
                    // first hour that differs lies in (h-6, h]. r is only a fallback because hour
                    // h always differs.
                    for (int i = h - 6; i <= h; i++)
                    {
                        DateTime s = utc.AddHours(i);
                        if (Diff(s, tz, mine) != now) { r = At(s, mine); break; }
                    }
                    // The text is the change date in my zone plus the new label, e.g. "3/8〜
                    // -15時間". The label is taken at t2.
                    return r.ToString("M/d", Inv) + "〜 " + Diff(t2, tz, mine);
                }
            }
            return "";
        }

        // コピー用の文字列（都市名・日付・時刻）
        public static string CopyText(City c, DateTime utc)
        {
            DateTime t = At(utc, c.Tz);
            // Example: Taipei at 2026-10-27 06:20 UTC gives "台北 10/27（火）14:20", with no space
            // between date and time.
            return c.Name + " " + Date(t) + Clock(t, false, false);
        }

        // 時刻をずらす分を、人に読ませる文章にする（0 は空）
        public static string ShiftText(int min)
        {
            // Examples: 90 gives "+1時間30分 先の時刻", -45 gives "-45分 先の時刻", and 120 gives "+2時間 先の時刻".
            if (min == 0) return "";
            string sgn = min > 0 ? "+" : "-";
            int m = Math.Abs(min);
            return sgn + (m / 60 > 0 ? (m / 60) + "時間" : "") + (m % 60 != 0 ? (m % 60) + "分" : "") + " 先の時刻";
        }
    }

    // ======== 自己テスト ========
    internal static class SelfTest
    {
        public static int Run(string[] args)
        {
            Stopwatch sw = Stopwatch.StartNew();
            int ng = 0;
            // Prints OK or NG for each check and counts the failures in ng.
            Action<bool, string> t = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };
            // The settings path goes under the folder in args[1], and any old file is removed
            // before the window is constructed. The first check expects the three default cities.
            App.Conf = Path.Combine(args[1], "solsavik-world-clock-test.txt");
            if (File.Exists(App.Conf)) File.Delete(App.Conf);
            App a = new App();
            a.Show();
            // Pumps pending messages so the shown window settles before its size and position are
            // checked.
            Application.DoEvents();
            Console.WriteLine("窓まで " + sw.ElapsedMilliseconds + " ms");
            t(a.cities.Count == 3 && a.cities[0].Name == "台北", "はじめは 台北・シンガポール・ロサンゼルス");
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            t(wa.Contains(new Rectangle(a.Location, a.Size)), "はじめは画面の右下の中");
            int h0 = a.Height;
            a.cities.Add(new City { Name = "ニューヨーク", Tz = "Eastern Standard Time" });
            a.Relayout();
            t(a.Height > h0, "都市を足すと窓が伸びる");
            // モニターの外へ置いて、画面の中へ戻るのを確かめる
            a.Location = new Point(wa.Right + 3000, 200);
            // FitScreen は非公開。反射で呼ぶ
            typeof(App).GetMethod("FitScreen", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(a, null);
            // Passes if the window overlaps the working area of any screen after FitScreen.
            t(Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(a.Location, a.Size))), "外したモニターの位置からは画面の中へ戻す");
            // 設定の保存と読み戻し
            a.SaveConf();
            List<City> back = Logic.Load(File.ReadAllText(App.Conf), new Dictionary<string, string>());
            // Expects the four cities to come back with New York last, confirming the Save/Load
            // round trip.
            t(back.Count == 4 && back[3].Tz == "Eastern Standard Time", "保存して読み戻す");
            // 決まった時刻で描いて絵にする
            a.FixedNow = new DateTime(2026, 10, 27, 6, 20, 0, DateTimeKind.Utc);   // 台北 14:20 / ニューヨーク 02:20
            // 上海・北京を 3 行目に足す
            a.cities.Insert(2, new City { Name = "上海・北京", Tz = "China Standard Time" });
            a.Relayout();
            a.Location = new Point(-5000, -5000);
            a.Invalidate();
            Application.DoEvents();
            // 06:20 UTC is Tuesday 14:20 in Taipei, which is state 0. After the insert at index 2,
            // cities[3] is Los Angeles, at Monday 23:20 local time, which is state 3.
            t(Logic.State(Logic.At(a.FixedNow.Value, "Taipei Standard Time"), a.cities[0]) == 0, "台北 14:20 は営業中");
            t(Logic.State(Logic.At(a.FixedNow.Value, "Pacific Standard Time"), a.cities[3]) == 3, "ロサンゼルス 23:20 は夜");
            using (Bitmap bmp = new Bitmap(a.Width, a.Height)) { a.DrawToBitmap(bmp, new Rectangle(0, 0, a.Width, a.Height)); bmp.Save(Path.Combine(args[1], "world_clock.png")); }
            // shift is in minutes, and the second image captures the display shifted ahead.
            a.shift = 120;   // 表示を 2 時間先へずらす
            a.Invalidate();
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(a.Width, a.Height)) { a.DrawToBitmap(bmp, new Rectangle(0, 0, a.Width, a.Height)); bmp.Save(Path.Combine(args[1], "world_clock_shift.png")); }
            Console.WriteLine("メモリ " + (Process.GetCurrentProcess().WorkingSet64 / 1048576) + " MB");
            a.Close();
            try { File.Delete(App.Conf); } catch (Exception) { }
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            // Returns the number of failed checks, 0 when all pass.
            return ng;
        }
    }
}
