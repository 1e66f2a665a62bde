/*
 * Drives the SellaNor window the way a user would, with one test per job. Each test builds an App
 * over a fresh settings file in a temporary folder and shows it. It then works the App through
 * reflection: its protected mouse handlers, the tray icon's click handler, the context menu built
 * for a given point, and private fields such as the tick timer. Results are checked on the live
 * form, on pixels from DrawToBitmap, and on the settings file read back through Logic.Load.
 * App.Conf must point into the temp folder before Start creates an App, and Dispose closes every
 * started App before deleting that folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SellaNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job of SellaNor, through App as Main starts it, with App.Conf in a temp folder.
public class JobTests : IDisposable {
    /// <summary>
    /// Reflection flags wide enough to reach private and protected members, both instance and
    /// static, such as the tray field or GetWindowLong.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// A GUID in the folder name gives each test instance its own folder, so one test's settings
    /// file cannot leak into another.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "sellanor-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every App that Start creates is kept here so that Dispose can close any a test left open.
    /// </summary>
    readonly List<App> apps = new List<App>();

    /// <summary>
    /// App.Conf is static, so it is pointed at the temp folder before any App is built; that shared
    /// static is also why the assembly turns off parallel tests.
    /// </summary>
    public JobTests() { Directory.CreateDirectory(dir); App.Conf = Path.Combine(dir, "world-clock.txt"); }
    public void Dispose() {
        // Closing first lets each App finish and release its handles before the folder holding its
        // settings file is deleted.
        foreach (App a in apps) if (!a.IsDisposed) a.Close();
        Directory.Delete(dir, true);
    }

    App Start(string conf = null) {
        // The file is written before the App is constructed, because the constructor is where the
        // settings are read back (Job02 relies on this); with null the App starts from its
        // defaults.
        if (conf != null) File.WriteAllText(App.Conf, conf);
        var a = new App(); apps.Add(a);
        // DoEvents lets the Load and Shown handling run, so the location, size and timers are set
        // before the test asserts on them.
        a.Show(); Application.DoEvents();
        return a;
    }
    static object Call(object o, Type t, string name, params object[] args) {
        return t.GetMethod(name, Any).Invoke(o, args);
    }
    /// <summary>
    /// Calls a protected Control handler such as OnMouseDown by name, with one click and the given
    /// wheel delta; x and y are in client coordinates.
    /// </summary>
    static void Mouse(App a, string on, MouseButtons b, int x, int y, int delta = 0) {
        Call(a, typeof(Control), on, new MouseEventArgs(b, 1, x, y, delta));
    }
    static void Tray(App a, MouseButtons b) {
        var tray = (NotifyIcon)typeof(App).GetField("tray", Any).GetValue(a);
        Call(tray, typeof(NotifyIcon), "OnMouseClick", new MouseEventArgs(b, 1, 0, 0, 0));
    }
    /// <summary>
    /// Asks App.Menu for the menu it would open at client y (x fixed at 20), so y picks the city
    /// row. It then walks the path by item text, returning null as soon as a step is missing.
    /// </summary>
    static ToolStripMenuItem Item(App a, int y, params string[] path) {
        var items = ((ContextMenuStrip)Call(a, typeof(App), "Menu", new Point(20, y))).Items;
        ToolStripMenuItem it = null;
        foreach (string p in path) { it = items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == p); if (it == null) return null; items = it.DropDownItems; }
        return it;
    }
    /// <summary>
    /// PerformClick runs the item's handler directly. The following DoEvents flushes any redraw or
    /// save that the handler posted.
    /// </summary>
    static void Click(App a, int y, params string[] path) { Item(a, y, path).PerformClick(); Application.DoEvents(); }
    static Dictionary<string, string> Saved(out List<City> cities) {
        var opt = new Dictionary<string, string>();
        // Reads back what the App wrote, through the same parser the App uses, so tests check the
        // file format rather than in-memory state.
        cities = Logic.Load(File.ReadAllText(App.Conf), opt);
        return opt;
    }
    static Dictionary<string, string> Saved() { List<City> c; return Saved(out c); }
    static Bitmap Draw(App a) {
        var bmp = new Bitmap(a.Width, a.Height);
        a.DrawToBitmap(bmp, new Rectangle(Point.Empty, a.Size));
        return bmp;
    }
    /// <summary>
    /// Colours match when the summed channel distance is under 30; for example, (115, 205, 118)
    /// against (110, 200, 120) gives 5+5+2 = 12.
    /// </summary>
    static bool Near(Color c, int r, int g, int b) { return Math.Abs(c.R - r) + Math.Abs(c.G - g) + Math.Abs(c.B - b) < 30; }

    [Fact]
    public void Job01_PanelAtBottomRightWithOneRowPerCityAndItsState() {
        App a = Start();
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Start with no file places the panel 16 px inside the bottom-right corner of the primary
        // working area.
        Assert.Equal(new Point(wa.Right - a.Width - 16, wa.Bottom - a.Height - 16), a.Location);
        // The height is a 58 px header, 34 px per city and 8 px below: 58 + 102 + 8 = 168 for the
        // three default cities.
        Assert.Equal(58 + 34 * 3 + 8, a.Height);
        a.FixedNow = new DateTime(2026, 10, 27, 6, 20, 0, DateTimeKind.Utc);   // 台北 14:20 営業中, ロサンゼルス 23:20 夜
        using (Bitmap b = Draw(a)) {
            // The pixel at x 276, 16 px into row 0, is the state mark for 台北; row 2 at 58 + 68 +
            // 16 holds ロサンゼルス, whose 23:20 is 夜.
            Assert.True(Near(b.GetPixel(276, 58 + 16), 110, 200, 120));
            Assert.True(Near(b.GetPixel(276, 58 + 2 * 34 + 16), 130, 120, 200));
        }
        Click(a, 0, "秒を出す");
        // With seconds shown, the tick should come about once a second; NextTick adds 15 ms past
        // the boundary, so the interval stays at or below 1015.
        Assert.True(((Timer)typeof(App).GetField("tick", Any).GetValue(a)).Interval <= 1015);
    }

    [Fact]
    public void Job02_SettingsFileDefaultsAndRestore() {
        App a = Start();
        Assert.Equal(new[] { "台北", "シンガポール", "ロサンゼルス" }, a.cities.Select(c => c.Name));
        Assert.Equal("0", a.opt["sec"]);
        a.Close();
        // The first line holds tab-separated key=value options; each later line is name, zone id,
        // opening hour and closing hour.
        App b = Start("sec=1\th12=1\tscale=1.3\tx=100\ty=120\n東京\tTokyo Standard Time\t8\t17\nロサンゼルス\tPacific Standard Time\t9\t18\n");
        Assert.Equal(new[] { "東京", "ロサンゼルス" }, b.cities.Select(c => c.Name));
        Assert.Equal(8, b.cities[0].Open); Assert.Equal(17, b.cities[0].Close);
        Assert.Equal(new Point(100, 120), b.Location);
        // scale=1.3 widens the 360 px base to (int)(360 * 1.3f) = 468.
        Assert.Equal((int)(360 * 1.3f), b.Width);
        Assert.Equal("1", b.opt["h12"]);
    }

    [Fact]
    public void Job03_AddMoveUpAndRemoveCities() {
        App a = Start();
        int h = a.Height;
        Click(a, 0, "都市を足す", "東京");
        Assert.Equal("東京", a.cities[3].Name);
        Assert.True(a.Height > h);
        // Row 0 is 台北 at y 58 + 5; the first row offers no move-up item, so the lookup returns
        // null.
        Assert.Null(Item(a, 58 + 5, "「台北」を上へ"));
        Click(a, 58 + 34 + 5, "「シンガポール」を上へ");
        // After シンガポール moved up, row 1 holds 台北, so the same y now removes 台北, leaving シンガポール,
        // ロサンゼルス, 東京.
        Click(a, 58 + 34 + 5, "「台北」を消す");
        List<City> saved;
        Saved(out saved);
        Assert.Equal(new[] { "シンガポール", "ロサンゼルス", "東京" }, saved.Select(c => c.Name));
    }

    // The hours dialog is modal: a timer answers it with open and close, then presses 決める.
    void Hours(App a, int open, int close) {
        // The timer keeps ticking while the modal dialog runs its own message loop, which is what
        // lets it find and answer the dialog from inside the blocking Click.
        var t = new Timer { Interval = 200 };
        t.Tick += delegate {
            // The dialog is taken to be the first visible form other than the App; until it
            // appears, the tick does nothing.
            Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != a && x.Visible);
            if (f == null) return;
            t.Stop();
            var n = f.Controls.OfType<NumericUpDown>().ToList();
            // The first NumericUpDown is taken as the opening hour and the second as the closing
            // hour, in control order.
            n[0].Value = open; n[1].Value = close;
            ((Button)f.AcceptButton).PerformClick();
        };
        t.Start();
        // The menu text embeds the current hours, so it must be built from the city's values at
        // call time or the lookup fails.
        Click(a, 58 + 5, "「台北」の営業時間（" + a.cities[0].Open + "〜" + a.cities[0].Close + "時）…");
        t.Dispose();
    }

    [Fact]
    public void Job03_HoursKeptOnlyWhenOpenBeforeClose() {
        App a = Start();
        Hours(a, 10, 20);
        Assert.Equal(10, a.cities[0].Open); Assert.Equal(20, a.cities[0].Close);
        // 15 to 15 has open not before close, so the dialog's answer is dropped and 10 to 20
        // stays.
        Hours(a, 15, 15);
        Assert.Equal(10, a.cities[0].Open); Assert.Equal(20, a.cities[0].Close);
        List<City> saved;
        Saved(out saved);
        Assert.Equal(10, saved[0].Open);
    }

    [Fact]
    public void Job04_DisplayOptionsAreSaved() {
        App a = Start();
        Click(a, 0, "秒を出す");
        Click(a, 0, "午前・午後で出す");
        Click(a, 0, "大きさ", "大");
        Click(a, 0, "透け具合", "55%");
        Click(a, 0, "いつも手前に出す");
        Assert.Equal((int)(360 * 1.3f), a.Width);
        Assert.Equal(0.55, a.Opacity, 2);
        // TopMost is off after the click, so the default is on and the item toggles it; the file
        // records top=0.
        Assert.False(a.TopMost);
        var opt = Saved();
        // Each display option is saved under its own key, with opacity stored as a whole percent.
        Assert.Equal(new[] { "1", "1", "1.3", "55", "0" }, new[] { "sec", "h12", "scale", "opacity", "top" }.Select(k => opt[k]));
    }

    [Fact]
    public void Job05_DragMovesSavesAndComesBackOnScreen() {
        App a = Start();
        Point p = a.Location;
        Mouse(a, "OnMouseDown", MouseButtons.Left, 10, 10);
        // The move ends 100 px left and 50 px up of the press point, so the window shifts by
        // (-100, -50).
        Mouse(a, "OnMouseMove", MouseButtons.Left, -90, -40);
        Mouse(a, "OnMouseUp", MouseButtons.Left, -90, -40);
        Assert.Equal(new Point(p.X - 100, p.Y - 50), a.Location);
        Assert.Equal((p.X - 100).ToString(), Saved()["x"]);
        Mouse(a, "OnMouseDown", MouseButtons.Left, 10, 10);
        // A 5000 px drag pushes the window off every screen. On release it must be pulled back by
        // the fit rule, and the saved x is the corrected one.
        Mouse(a, "OnMouseMove", MouseButtons.Left, 5010, 10);
        Mouse(a, "OnMouseUp", MouseButtons.Left, 5010, 10);
        Assert.Contains(Screen.AllScreens, s => s.WorkingArea.Contains(new Rectangle(a.Location, a.Size)));
        Assert.Equal(a.Location.X.ToString(), Saved()["x"]);
    }

    [Fact]
    public void Job06_RowUnderMouseIsHighlighted() {
        App a = Start();
        // A move with no button hovers over row 1 (y 58 + 34 + 10) without starting a drag.
        Mouse(a, "OnMouseMove", MouseButtons.None, 20, 58 + 34 + 10);
        using (Bitmap b = Draw(a)) {
            // The hovered row 1 is drawn lighter at x 6 than row 0, which keeps the plain row
            // colour.
            Assert.True(Near(b.GetPixel(6, 58 + 34 + 28), 52, 47, 43));
            Assert.True(Near(b.GetPixel(6, 58 + 28), 38, 34, 31));
        }
    }

    [Fact]
    public void Job07_DoubleClickCopiesTheCityTime() {
        App a = Start();
        // The text is computed before and after the double-click, so a minute rolling over
        // mid-test still matches one of them.
        string before = Logic.CopyText(a.cities[2], DateTime.UtcNow);
        Mouse(a, "OnMouseDoubleClick", MouseButtons.Left, 20, 58 + 34 * 2 + 10);
        string text = Clipboard.GetText();
        Assert.StartsWith("ロサンゼルス ", text);
        Assert.Contains(text, new[] { before, Logic.CopyText(a.cities[2], DateTime.UtcNow) });
    }

    [Fact]
    public void Job08_WheelShiftsClampsAndReturns() {
        App a = Start();
        // One wheel notch (delta 120) shifts the shown time by 30 minutes.
        Mouse(a, "OnMouseWheel", MouseButtons.None, 20, 20, 120);
        Assert.Equal(30, a.shift);
        // Sixty notches down would reach 30 - 1800 = -1770; the shift is clamped at -1440, one day
        // back.
        for (int i = 0; i < 60; i++) Mouse(a, "OnMouseWheel", MouseButtons.None, 20, 20, -120);
        Assert.Equal(-1440, a.shift);
        Mouse(a, "OnMouseDown", MouseButtons.Left, 20, 20);
        Mouse(a, "OnMouseUp", MouseButtons.Left, 20, 20);
        // A plain left click clears the shift.
        Assert.Equal(0, a.shift);
        Mouse(a, "OnMouseWheel", MouseButtons.None, 20, 20, 120);
        // Backdating shiftUntil and firing OnTick by hand shows the shift expiring on its own,
        // without waiting.
        typeof(App).GetField("shiftUntil", Any).SetValue(a, DateTime.Now.AddSeconds(-1));
        Call(typeof(App).GetField("tick", Any).GetValue(a), typeof(Timer), "OnTick", EventArgs.Empty);
        Assert.Equal(0, a.shift);
    }

    /// <summary>
    /// Reads the window's extended style through App's own GetWindowLong import at index -20; bit
    /// 0x20 is what the click-through item sets.
    /// </summary>
    static int ExStyle(App a) { return (int)Call(null, typeof(App), "GetWindowLong", a.Handle, -20); }

    [Fact]
    public void Job09_ClickThroughOnFromMenuOffFromTrayAndAgainAtStart() {
        App a = Start();
        Click(a, 0, "クリックを下の窓へ通す（戻す時は通知領域のネコを押す）");
        Assert.Equal(0x20, ExStyle(a) & 0x20);
        Assert.Equal("1", Saved()["through"]);
        Tray(a, MouseButtons.Left);
        Assert.Equal(0, ExStyle(a) & 0x20);
        Assert.Equal("0", Saved()["through"]);
        a.Close();
        // Editing the saved file to through=1 checks that a fresh App applies click-through at
        // start.
        File.WriteAllText(App.Conf, File.ReadAllText(App.Conf).Replace("through=0", "through=1"));
        App b = Start();
        Assert.Equal(0x20, ExStyle(b) & 0x20);
    }

    [Fact]
    public void Job10_StartWithWindowsWritesAndDeletesTheRunValue() {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        App a = Start();
        // Reads the App's value under the current user's Run key, or null when the key or value is
        // absent.
        Func<object> value = () => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run)) return k == null ? null : k.GetValue("SolsavikWorldClock"); };
        bool was = value() != null;
        Click(a, 0, "Windows の起動時に動かす");
        // The test keeps whatever state it found: a value that was already there is deleted by the
        // first click, otherwise the quoted executable path is written.
        Assert.Equal(was ? null : "\"" + Application.ExecutablePath + "\"", value());
        Click(a, 0, "Windows の起動時に動かす");
        Assert.Equal(was, value() != null);
    }

    [Fact]
    public void Job11_TrayTogglesHideAndQuitSaves() {
        App a = Start();
        Tray(a, MouseButtons.Left);
        Assert.False(a.Visible);
        Tray(a, MouseButtons.Left);
        Assert.True(a.Visible);
        Click(a, 0, "隠す（通知領域のネコで出す）");
        Assert.False(a.Visible);
        Tray(a, MouseButtons.Left);
        // The location is set just before quitting, so the saved x = 40 proves quitting writes the
        // settings.
        a.Location = new Point(40, 50);
        Click(a, 0, "終わる");
        Assert.True(a.IsDisposed);
        Assert.Equal("40", Saved()["x"]);
    }

    [Fact]
    public void Job13_SelfTestPassesAndWritesPictures() {
        // SelfTest.Run returns 0 on success and writes its two pictures into the given folder.
        Assert.Equal(0, SelfTest.Run(new[] { "--selftest", dir }));
        Assert.True(File.Exists(Path.Combine(dir, "world_clock.png")));
        Assert.True(File.Exists(Path.Combine(dir, "world_clock_shift.png")));
    }
}
