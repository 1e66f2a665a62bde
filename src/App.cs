/*
 * Shows a borderless desktop panel with the local time and, for each saved city, its time, offset,
 * day difference and open or closed state, all drawn in OnPaint from the city list and the options
 * dictionary. Cities and options come from a text file through Logic.Load at startup, and SaveConf
 * writes them back after any move or setting change. A timer re-arms itself after every repaint,
 * and the mouse wheel shifts all shown times in 30-minute steps until the shift expires or the
 * panel is grabbed. Right-click builds a new context menu each time, and the tray icon toggles
 * visibility and is the way out of click-through mode. Main either runs the self-test or starts a
 * single instance guarded by a named mutex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SellaNor {
    internal class App : Form {
        /// <summary>
        /// The per-user startup list under the current-user hive; StartupOn and SetStartup read and
        /// write one value here.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// SaveConf creates this folder before every write, so the path may point at a folder that
        /// does not exist yet.
        /// </summary>
        public static string Conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolsavikTools", "world-clock.txt");
        private static readonly Color Bg = Color.FromArgb(38, 34, 31), Fg = Color.FromArgb(250, 244, 232),
            Sub = Color.FromArgb(180, 168, 150), Amber = Color.FromArgb(255, 190, 90);
        /// <summary>
        /// Indexed by the value Logic.State returns, so that value must be 0 to 3 for OnPaint to
        /// find a colour.
        /// </summary>
        private static readonly Color[] StateColor = {
            Color.FromArgb(110, 200, 120), Color.FromArgb(150, 140, 128),
            Color.FromArgb(120, 160, 230), Color.FromArgb(130, 120, 200) };

        public List<City> cities = new List<City>();
        /// <summary>
        /// Every setting is kept as a string: sec, h12, scale, opacity, top, through, x and y are
        /// read here, and Opt turns a missing key into "".
        /// </summary>
        public Dictionary<string, string> opt = new Dictionary<string, string>();
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        private readonly NotifyIcon tray = new NotifyIcon { Text = "ネコ世界時計", Visible = true };
        /// <summary>
        /// Minutes added to UTC for every shown time; the wheel handler keeps it within one day
        /// either way, and any nonzero value paints times in amber.
        /// </summary>
        public int shift = 0;                 // 今からズラす分
        /// <summary>
        /// Local wall-clock moment after which the tick handler drops shift back to zero.
        /// </summary>
        private DateTime shiftUntil;
        private Point drag;
        private bool dragging;
        /// <summary>
        /// Row under the pointer, or -1 when none; OnPaint highlights it.
        /// </summary>
        private int hoverRow = -1;
        private ContextMenuStrip menu;
        /// <summary>
        /// When set, OnPaint draws from this moment in place of UtcNow; the double-click copy still
        /// uses the real clock.
        /// </summary>
        public DateTime? FixedNow;            // 自己テスト用

        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);

        private bool Sec { get { return Opt("sec") == "1"; } }
        private bool H12 { get { return Opt("h12") == "1"; } }
        /// <summary>
        /// Parsed with the invariant culture so "1.3" reads the same under any locale; out-of-range
        /// values are clamped (for example "5" gives 3) and unreadable or missing ones give 1.
        /// </summary>
        private float Scale {
            get {
                float v;
                return float.TryParse(Opt("scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    ? Math.Max(0.7f, Math.Min(3f, v)) : 1f;
            }
        }
        private string Opt(string k) { string v; return opt.TryGetValue(k, out v) ? v : ""; }

        public App() {
            Text = "ネコ世界時計";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Bg;
            DoubleBuffered = true;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Icon = Icon; } catch { }

            // If the file exists but Load throws, cities keeps its empty list; options Load
            // already filled stay in opt.
            try {
                cities = Logic.Load(File.Exists(Conf) ? File.ReadAllText(Conf) : "", opt);
            } catch { }
            // With no file at all the default cities are used and seconds start off.
            if (!File.Exists(Conf)) { cities = Logic.Defaults(); opt["sec"] = "0"; }

            // Always-on-top stays on unless the option is exactly "0".
            TopMost = Opt("top") != "0";
            Opacity = Op();
            // Must run before positioning, because the default corner uses Width and Height: at
            // scale 1 with three cities Height is 58 + 3·34 + 8 = 168, so y = wa.Bottom − 184.
            Relayout();
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int x, y;
            Location = int.TryParse(Opt("x"), out x) && int.TryParse(Opt("y"), out y)
                ? new Point(x, y) : new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);
            // Pulls a saved position back onto a present screen if monitors changed, and saves the
            // corrected spot.
            FitScreen();

            // The timer is stopped and re-armed on each fire so Arm can recompute the interval
            // from the current time.
            tick.Tick += delegate {
                tick.Stop();
                if (shift != 0 && DateTime.Now > shiftUntil) shift = 0;
                Invalidate();
                Arm();
            };
            MouseDown += delegate(object o, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) {
                    if (shift != 0) { shift = 0; Invalidate(); }   // 掴むとズラしをやめて今に戻る
                    drag = e.Location; dragging = true;
                }
            };
            MouseMove += delegate(object o, MouseEventArgs e) {
                // The grab point is in client coordinates and the window moves with the pointer,
                // so the offset between them stays fixed during the drag.
                if (dragging) Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y);
                int r = RowAt(e.Y);
                if (r != hoverRow) { hoverRow = r; Invalidate(); }
            };
            MouseUp += delegate {
                if (dragging) { dragging = false; FitScreen(); SaveConf(); }
            };
            MouseLeave += delegate { hoverRow = -1; Invalidate(); };
            MouseDoubleClick += delegate(object o, MouseEventArgs e) {      // その土地の時刻をコピーする
                int r = RowAt(e.Y);
                if (r < 0) return;
                try {
                    // Any clipboard or balloon failure is swallowed, so a failed copy shows
                    // nothing.
                    Clipboard.SetText(Logic.CopyText(cities[r], DateTime.UtcNow.AddMinutes(shift)));
                    tray.ShowBalloonTip(1500, "ネコ世界時計", "コピーしました: " + Logic.CopyText(cities[r], DateTime.UtcNow.AddMinutes(shift)), ToolTipIcon.None);
                } catch { }
            };
            MouseWheel += delegate(object o, MouseEventArgs e) {            // 30 分ずつ時刻をズラす
                // Only the sign of Delta is used, so each notch moves 30 minutes; 48 notches reach
                // the ±1440 clamp, and every notch restarts the 15-second expiry.
                shift += e.Delta > 0 ? 30 : -30;
                shift = Math.Max(-1440, Math.Min(1440, shift));
                shiftUntil = DateTime.Now.AddSeconds(15);
                Invalidate();
            };
            MouseClick += delegate(object o, MouseEventArgs e) {
                // The menu is built at the click point so RowAt can tell which city row was
                // clicked.
                if (e.Button == MouseButtons.Right) Menu(e.Location).Show(this, e.Location);
            };
            tray.MouseClick += delegate(object o, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) {
                    // While click-through is on the panel cannot receive mouse input, so the tray
                    // icon is the only way back: it turns the mode off, and a visible panel stays
                    // shown.
                    if (Opt("through") == "1") { SetThrough(false); if (Visible) return; }   // 通し中は触れないので先に自分で戻す
                    Visible = !Visible; if (Visible) { Activate(); FitScreen(); }
                } else Menu(Point.Empty).Show(Cursor.Position);
            };
            // This event is not raised on the UI thread, so FitScreen is marshalled back with
            // BeginInvoke.
            SystemEvents.DisplaySettingsChanged += delegate { BeginInvoke(new Action(FitScreen)); };
            FormClosing += delegate { SaveConf(); tray.Visible = false; };
            Shown += delegate {
                // The saved click-through mode is put back once the window exists and is shown.
                if (Opt("through") == "1") SetThrough(true);
                Arm();
                // 起動後しばらくしてから使用メモリを減らす
                var t = new System.Windows.Forms.Timer { Interval = 3000 };
                t.Tick += delegate {
                    t.Stop(); t.Dispose();
                    try { GC.Collect();
                        SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle,
                            new IntPtr(-1), new IntPtr(-1)); } catch { }
                };
                t.Start();
            };
        }

        /// <summary>
        /// Opacity percent clamped to 30–100 and scaled to 0..1, so "10" gives 0.30; missing or
        /// unreadable gives 0.92.
        /// </summary>
        private double Op() { int v; return int.TryParse(Opt("opacity"), out v) ? Math.Max(30, Math.Min(100, v)) / 100.0 : 0.92; }

        private void Arm() {
            // The flag is true while seconds are shown or a shift is pending, and the interval is
            // recomputed on every arm.
            tick.Interval = Logic.NextTick(DateTime.Now, Sec || shift != 0);
            tick.Start();
        }

        protected override CreateParams CreateParams {
            get {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80;                // ツールウィンドウ（Alt+Tab に出さない）
                return cp;
            }
        }

        /// <summary>
        /// Header and row heights grow with Scale; at 1.3 they are 75 and 44.
        /// </summary>
        private int Head { get { return (int)(58 * Scale); } }
        private int RowH { get { return (int)(34 * Scale); } }

        private int RowAt(int y) {
            // The y ≥ Head test is needed because integer division truncates toward zero: y = 40
            // at scale 1 gives −18 / 34 = 0, which would wrongly pick the first row.
            int r = (y - Head) / RowH;
            return y >= Head && r < cities.Count ? r : -1;
        }

        public void Relayout() {
            Size = new Size((int)(360 * Scale), Head + RowH * cities.Count + (int)(8 * Scale));
            // The previous region is disposed only after the new one is assigned.
            Region old = Region;
            Region = Round(new Rectangle(Point.Empty, Size), (int)(12 * Scale));
            if (old != null) old.Dispose();
            Invalidate();
        }

        /// <summary>
        /// Four quarter arcs go clockwise from the top-left, each inside a 2·rad square, and
        /// CloseFigure joins them with straight edges.
        /// </summary>
        private static Region Round(Rectangle r, int rad) {
            using (var p = new GraphicsPath()) {
                p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90); p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
                p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
                p.CloseFigure();
                return new Region(p);
            }
        }

        private void FitScreen() {
            var at = Logic.Fit(Location, Size, Screen.AllScreens.Select(s => s.WorkingArea).ToList());
            if (at != Location) { Location = at; SaveConf(); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            float s = Scale;
            // Every shown time comes from this one instant through Logic.At with a zone id, so
            // header and rows always agree.
            DateTime now = (FixedNow ?? DateTime.UtcNow).AddMinutes(shift);
            string here = TimeZoneInfo.Local.Id;
            DateTime hereT = Logic.At(now, here);

            using (Font big = new Font("Yu Gothic UI", 24 * s, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font mid = new Font("Yu Gothic UI", 15 * s, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font tiny = new Font("Yu Gothic UI", 11.5f * s, GraphicsUnit.Pixel))
            using (Brush fg = new SolidBrush(Fg), sub = new SolidBrush(Sub), amb = new SolidBrush(Amber)) {
                g.DrawString(Logic.Clock(hereT, Sec, H12), big, shift != 0 ? amb : fg, 12 * s, 8 * s);
                string line2 = shift != 0 ? Logic.ShiftText(shift) + "（クリックで今に戻す）"
                    : Logic.Date(hereT) + "　こちら";
                g.DrawString(line2, tiny, shift != 0 ? amb : sub, 14 * s, 38 * s);
                using (Pen rule = new Pen(Color.FromArgb(70, 64, 58)))
                    g.DrawLine(rule, 10 * s, Head - 4 * s, Width - 10 * s, Head - 4 * s);

                for (int i = 0; i < cities.Count; i++) {
                    City c = cities[i];
                    DateTime t = Logic.At(now, c.Tz);
                    float y = Head + i * RowH;
                    int state = Logic.State(t, c);
                    // The highlight is filled before the row's text so the text stays on top.
                    if (i == hoverRow)
                        using (Brush hl = new SolidBrush(Color.FromArgb(52, 47, 43)))
                            g.FillRectangle(hl, 0, y - 2 * s, Width, RowH);
                    g.DrawString(c.Name, tiny, fg, 12 * s, y + 3 * s);
                    // The upcoming-change note is left out while shifted; when present it turns
                    // the whole detail line amber.
                    string soon = shift == 0 ? Logic.DiffSoon(now, c.Tz, here) : "";
                    g.DrawString(Logic.Diff(now, c.Tz, here) + " " + Logic.Day(now, c.Tz, here)
                        + (soon.Length > 0 ? "　" + soon : ""), tiny, soon.Length > 0 ? amb : sub, 12 * s, y + 18 * s);
                    string whenT = Logic.Clock(t, Sec, H12);
                    // The time is measured so its right edge lands at 262·s, just left of the
                    // state dot.
                    SizeF sz = g.MeasureString(whenT, mid);
                    g.DrawString(whenT, mid, shift != 0 ? amb : fg, 262 * s - sz.Width, y + 5 * s);
                    using (Brush dot = new SolidBrush(StateColor[state])) {
                        g.FillEllipse(dot, 272 * s, y + 12 * s, 8 * s, 8 * s);
                        g.DrawString(Logic.StateText(state), tiny, dot, 284 * s, y + 7 * s);
                    }
                }
            }
        }

        private ContextMenuStrip Menu(Point at) {
            // The menu before this one is released with its submenus, which Mono's Dispose leaves
            // alive; only the newest lives.
            if (menu != null) {
                foreach (ToolStripMenuItem i in menu.Items.OfType<ToolStripMenuItem>()) if (i.HasDropDownItems) i.DropDown.Dispose();
                menu.Dispose();
            }
            // Kept in the field so the next call can release it.
            var m = menu = new ContextMenuStrip();
            int row = RowAt(at.Y);
            var add = new ToolStripMenuItem("都市を足す");
            foreach (string[] c in Logic.Cities) {
                // The foreach variable is fresh per iteration, so each item adds its own city.
                add.DropDownItems.Add(c[0], null, delegate {
                    cities.Add(new City { Name = c[0], Tz = c[1] });
                    Relayout(); FitScreen(); SaveConf();
                });
            }
            m.Items.Add(add);
            if (row >= 0) {
                // The city and row are captured when the menu opens; the move-up item acts on that
                // row.
                City c = cities[row];
                m.Items.Add("「" + c.Name + "」の営業時間（" + c.Open + "〜" + c.Close + "時）…", null,
                    delegate { Hours(c); });
                // Moving up removes the city and reinserts it one place earlier, so it is offered
                // only below the first row.
                if (row > 0) m.Items.Add("「" + c.Name + "」を上へ", null, delegate {
                    cities.RemoveAt(row); cities.Insert(row - 1, c); Invalidate(); SaveConf();
                });
                m.Items.Add("「" + c.Name + "」を消す", null, delegate { cities.Remove(c); Relayout(); SaveConf(); });
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Check("秒を出す", Sec, () => Toggle("sec")));
            m.Items.Add(Check("午前・午後で出す", H12, () => Toggle("h12")));
            var size = new ToolStripMenuItem("大きさ");
            // The label test compares the loop value with the same literals, so exact equality
            // holds; the check mark uses a 0.01 tolerance because Scale comes from parsed text.
            foreach (float v in new[] { 0.8f, 1f, 1.3f, 1.7f, 2.2f }) {
                size.DropDownItems.Add(Check(v == 0.8f ? "小" : v == 1f ? "ふつう"
                    : v == 1.3f ? "大" : v == 1.7f ? "特大（サブモニター向け）" : "いちばん大きい",
                    Math.Abs(Scale - v) < 0.01, delegate {
                        opt["scale"] = v.ToString(CultureInfo.InvariantCulture);
                        Relayout(); FitScreen(); SaveConf();
                    }));
            }
            m.Items.Add(size);
            var op = new ToolStripMenuItem("透け具合");
            foreach (int v in new[] { 100, 92, 75, 55 }) {
                // A saved opacity that matches no preset, such as 80, leaves every item unchecked.
                op.DropDownItems.Add(Check(v + "%", (int)Math.Round(Op() * 100) == v, delegate {
                    opt["opacity"] = v.ToString(); Opacity = Op(); SaveConf();
                }));
            }
            m.Items.Add(op);
            m.Items.Add(Check("いつも手前に出す", TopMost, delegate { TopMost = !TopMost; opt["top"] = TopMost ? "1" : "0"; SaveConf(); }));
            m.Items.Add(Check("クリックを下の窓へ通す（戻す時は通知領域のネコを押す）", Opt("through") == "1",
                delegate { SetThrough(Opt("through") != "1"); }));
            // The registry is read each time the menu is built, so the check follows outside
            // changes.
            m.Items.Add(Check("Windows の起動時に動かす", StartupOn(), delegate { SetStartup(!StartupOn()); }));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("隠す（通知領域のネコで出す）", null, delegate { Hide(); });
            m.Items.Add("終わる", null, delegate { Close(); });
            return m;
        }

        private static ToolStripMenuItem Check(string t, bool on, Action a) {
            return new ToolStripMenuItem(t, null, delegate { a(); }) { Checked = on };
        }

        /// <summary>
        /// A missing key counts as off, so the first toggle writes "1"; Arm is called again because
        /// seconds change the tick interval.
        /// </summary>
        private void Toggle(string k) { opt[k] = Opt(k) == "1" ? "0" : "1"; Invalidate(); Arm(); SaveConf(); }

        private void Hours(City c) {
            using (var f = new Form {
                Text = c.Name + " の営業時間（その土地の時刻）", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(330, 50),
                MinimizeBox = false, MaximizeBox = false, TopMost = true, Font = new Font("Yu Gothic UI", 9.5f) })
            using (var a = new NumericUpDown { Minimum = 0, Maximum = 23, Value = c.Open, Location = new Point(10, 12), Width = 60 })
            using (var b = new NumericUpDown { Minimum = 1, Maximum = 24, Value = c.Close, Location = new Point(110, 12), Width = 60 })
            using (var ok = new Button { Text = "決める", DialogResult = DialogResult.OK, Location = new Point(230, 10) }) {
                f.Controls.AddRange(new Control[] { a, new Label { Text = "時 〜", Location = new Point(74, 15), AutoSize = true },
                    b, new Label { Text = "時", Location = new Point(174, 15), AutoSize = true }, ok });
                f.AcceptButton = ok;
                // Accepted only when opening is before closing: 9 to 17 is saved, while 22 to 6 or
                // a cancel leaves the hours unchanged.
                if (f.ShowDialog() == DialogResult.OK && a.Value < b.Value) {
                    c.Open = (int)a.Value; c.Close = (int)b.Value; Invalidate(); SaveConf();
                }
            }
        }

        private void SetThrough(bool on) {
            opt["through"] = on ? "1" : "0";
            // −20 selects the extended window style.
            int ex = GetWindowLong(Handle, -20);
            // Turning off clears only the transparent bit; the layered bit stays set.
            ex = on ? (ex | 0x20 | 0x00080000) : (ex & ~0x20);   // TRANSPARENT | LAYERED
            SetWindowLong(Handle, -20, ex);
            Opacity = Op();                                      // LAYERED は Opacity を書き直す
            if (on) tray.ShowBalloonTip(4000, "ネコ世界時計", "クリックが下の窓へ通るようにしました。元に戻す時は通知領域のネコを押します", ToolTipIcon.Info);
            SaveConf();
        }

        private static bool StartupOn() {
            try {
                // A missing key, a missing value or any registry error reads as off.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("SolsavikWorldClock") != null;
            } catch { return false; }
        }

        private void SetStartup(bool on) {
            try {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                    // The path is quoted so a folder with spaces still starts.
                    if (on) k.SetValue("SolsavikWorldClock", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("SolsavikWorldClock", false);
                }
            } catch { }
        }

        public void SaveConf() {
            // Position is written on every save, so any setting change also records where the
            // panel sits.
            opt["x"] = Location.X.ToString(); opt["y"] = Location.Y.ToString();
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(Conf));
                File.WriteAllText(Conf, Logic.Save(opt, cities));
            } catch { }
        }

        [STAThread]
        static int Main(string[] args) {
            // −4 asks for per-monitor DPI awareness; on systems without this function the call
            // fails and is ignored.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The self-test needs at least two arguments, returns its own exit code and skips the
            // single-instance check.
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);
            bool first;
            // first is false when another process already owns the named mutex; the using block
            // holds it while the panel runs.
            using (new System.Threading.Mutex(true, "SolsavikWorldClock", out first)) {
                if (!first) return 0;           // 二重起動しない
                Application.Run(new App());
            }
            return 0;
        }
    }
}
