/*
 * Samples system load and shows it in a small always-on-top window pinned to a corner of the
 * primary screen, where clicks pass through it. MiniOverlay runs everything from a 500 ms
 * DispatcherTimer. Each tick reads the foreground process's frame stats from FpsCounter and
 * redraws FPS, the 1% low and a frame-time line. Every second tick it also reads CPU from a
 * performance counter, GPU and RAM from GpuSampler and RamSampler, and VRAM from VramSampler.
 * OverlaySettings loads layout choices from the current user's registry once; after changing them,
 * call ApplySettings to rebuild, rescale and re-place the window.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Management;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;

namespace EllaVan
{
    // VRAM read — NVIDIA/AMD/Intel (GPU Adapter Memory perf counter).
    internal static class VramSampler
    {
        /// <summary>
        /// Keyed by GPU Adapter Memory instance name. Entries are only ever added, so a counter
        /// whose instance disappears stays here, and its NextValue failure is swallowed in Read.
        /// </summary>
        private static readonly Dictionary<string, PerformanceCounter> counters
            = new Dictionary<string, PerformanceCounter>();
        /// <summary>
        /// MinValue makes the first Read scan for instances right away instead of waiting ten
        /// seconds.
        /// </summary>
        private static DateTime lastScan = DateTime.MinValue;
        /// <summary>
        /// -1 means the total is not computed yet. TotalGb returns 0 when it finds nothing, and 0
        /// is cached too, so such a machine never retries and Read returns false for the rest of
        /// the process.
        /// </summary>
        private static double totalGb = -1;

        /// <summary>
        /// Reports the largest Dedicated Usage across adapter instances in GiB. For example,
        /// 3221225472 bytes becomes 3.0. It returns false when the registry total is below 1 GB or
        /// the category read throws; total is filled in either way.
        /// </summary>
        public static bool Read(out double usedGb, out double total)
        {
            usedGb = 0;
            if (totalGb < 0) totalGb = TotalGb();
            total = totalGb;
            if (totalGb < 1) return false;
            try
            {
                // Instances are rescanned at most every ten seconds to pick up new adapters, and
                // existing keys are skipped so their counters are not recreated.
                if ((DateTime.Now - lastScan).TotalSeconds > 10)
                {
                    lastScan = DateTime.Now;
                    var pcc = new PerformanceCounterCategory("GPU Adapter Memory");
                    foreach (var n in pcc.GetInstanceNames())
                        if (!counters.ContainsKey(n))
                        {
                            // A counter that fails to construct is not stored, so the next scan
                            // tries that instance again.
                            try { counters[n] = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", n); } catch { }
                        }
                }
                double sum = 0;
                foreach (var pc in counters.Values)
                    try { sum = Math.Max(sum, pc.NextValue()); } catch { }
                usedGb = sum / (1024.0 * 1024.0 * 1024.0);
                return true;
            }
            catch { return false; }
        }

        // Adapter RAM from the display driver class (HardwareInformation.qwMemorySize)
        private static double TotalGb()
        {
            double best = 0;
            try
            {
                // Each subkey of the display adapter device class is one driver instance. A
                // missing class key yields 0, which makes Read report no VRAM.
                using (RegistryKey ck = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (ck == null) return 0;
                    foreach (string sub in ck.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey k = ck.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                // The 64-bit qwMemorySize value is preferred, and MemorySize is
                                // the fallback.
                                object v = k.GetValue("HardwareInformation.qwMemorySize") ?? k.GetValue("HardwareInformation.MemorySize");
                                double b = 0;
                                // QWORD values arrive as long. DWORD values arrive as int and are
                                // reinterpreted as uint so sizes above int.MaxValue stay positive.
                                // Binary values of 8 bytes or more are read as Int64, and 4 to 7
                                // bytes as UInt32.
                                if (v is long) b = (long)v;
                                else if (v is int) b = (uint)(int)v;
                                else if (v is byte[] && ((byte[])v).Length >= 4)
                                    b = ((byte[])v).Length >= 8 ? BitConverter.ToInt64((byte[])v, 0) : BitConverter.ToUInt32((byte[])v, 0);
                                // Keeps the largest adapter. The divisor is 2^30, so 8589934592
                                // bytes gives 8.0.
                                if (b / 1073741824.0 > best) best = b / 1073741824.0;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return best;
        }
    }

    // Shared store for the FPS Overlay (HKCU\Software\PrivaFen).
    internal static class OverlaySettings
    {
        private const string Key = @"Software\PrivaFen";
        /// <summary>
        /// Falls back to the default when the key or value is missing, empty, or not a string (a
        /// DWORD value fails the as-string cast).
        /// </summary>
        private static string Get(string n, string def)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) { string v = k == null ? null : k.GetValue(n) as string; return string.IsNullOrEmpty(v) ? def : v; } }
            catch { return def; }
        }
        /// <summary>
        /// Parses with the invariant culture to match Save, so "1.2" reads the same on a
        /// comma-decimal locale. No range check is done, and an unparsable value falls back to the
        /// default.
        /// </summary>
        private static double Num(string n, double def) { double v; return double.TryParse(Get(n, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def; }
        /// <summary>
        /// These fields are initialised once when the type is first used. Edits stay in memory
        /// until Save and take effect on screen only through MiniOverlay.ApplySettings.
        /// </summary>
        public static string Corner = Get("OverlayCorner", "tl");          // tl | tr | bl | br
        public static double Scale = Num("OverlayScale", 1.0);             // 0.8 – 1.4
        public static double Opacity = Num("OverlayOpacity", 1.0);         // 0.3 – 1.0
        /// <summary>
        /// Only the exact string "compact" selects the compact style; any other stored value means
        /// the full card.
        /// </summary>
        public static bool Compact = Get("OverlayStyle", "full") == "compact";  // FPS only, single line
        /// <summary>
        /// Any stored value other than "1" turns auto-hide off.
        /// </summary>
        public static bool AutoHide = Get("OverlayAutoHide", "1") == "1";       // game only
        public static void Save()
        {
            try
            {
                // CreateSubKey opens or creates the key. A failed write is swallowed, so the
                // in-memory values still apply for this session.
                using (var k = Registry.CurrentUser.CreateSubKey(Key))
                {
                    var inv = CultureInfo.InvariantCulture;
                    k.SetValue("OverlayCorner", Corner);
                    k.SetValue("OverlayScale", Scale.ToString(inv));
                    k.SetValue("OverlayOpacity", Opacity.ToString(inv));
                    k.SetValue("OverlayStyle", Compact ? "compact" : "full");
                    k.SetValue("OverlayAutoHide", AutoHide ? "1" : "0");
                }
            }
            catch { }
        }
    }

    // FPS Overlay — always-on-top, click-through HUD. Clean by
    // default (FPS + 1% low + CPU + GPU + RAM), corner anchored and
    // user-adjustable scale/opacity. Clicks pass through it.
    internal class MiniOverlay : Window
    {
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        /// <summary>
        /// TRANSPARENT lets mouse input fall through to the window below, TOOLWINDOW keeps it out
        /// of Alt+Tab, NOACTIVATE stops it taking focus, and LAYERED goes with WPF's transparent
        /// window.
        /// </summary>
        private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public static readonly string[] Corners = new string[] { "tl", "tr", "bl", "br" };
        /// <summary>
        /// Lowercase process names without .exe, compared case-insensitively. Auto-hide treats
        /// these as non-games even when FpsCounter reports frames for them.
        /// </summary>
        private static readonly HashSet<string> NotGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "chrome","msedge","firefox","opera","opera_gx","brave","vivaldi","discord","explorer","spotify","steamwebhelper","steam","epicgameslauncher","riotclientux","battle.net","claude","code","obs64","whatsapp","telegram","teams","ms-teams","applicationframehost","searchhost","startmenuexperiencehost" };

        private PerformanceCounter cpu;
        private readonly DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Counts ticks so the slower CPU, GPU, RAM and VRAM reads run on every second tick, once a
        /// second.
        /// </summary>
        private int tickN;
        private IntPtr hwnd;
        /// <summary>
        /// The overlay's own process is never measured, so it does not report its own frames.
        /// </summary>
        private readonly int selfPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Caches pid to name lookups, including failed ones as "". It is never cleared, so a
        /// reused pid keeps its earlier name.
        /// </summary>
        private readonly Dictionary<int, string> names = new Dictionary<int, string>();

        private Border box;
        private TextBlock vFps, vLow, vCpu, vGpu, vRam, vVram, lVram;
        private Canvas graph;
        private System.Windows.Shapes.Polyline line;

        /// <summary>
        /// When false, Sample shows "admin" in place of FPS and auto-hide is skipped, so the window
        /// stays visible.
        /// </summary>
        public bool FpsOk { get; private set; }

        public MiniOverlay()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Title = "PrivaFen";
            FontFamily = new FontFamily("Segoe UI");
            // Acquire is paired with Release in Closed, and Release is called only if this
            // returned true.
            FpsOk = FpsCounter.Acquire();
            box = new Border
            { Background = new SolidColorBrush(Color.FromArgb(0xB4, 0x08, 0x08, 0x08)),
              CornerRadius = new CornerRadius(7), BorderBrush = new SolidColorBrush(Color.FromArgb(0x90, 0xE1, 0x06, 0x00)),
              BorderThickness = new Thickness(1) };
            Content = box;
            BuildContent();
            ApplySettings();
            // Extended styles need the native handle, which first exists at SourceInitialized;
            // before then hwnd stays zero.
            SourceInitialized += (s, e) =>
            {
                hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE);
            };
            // Placement needs the real size, which SizeToContent only knows after layout.
            // SizeChanged also catches rescaling and rows collapsing.
            Loaded += (s, e) => Place();
            SizeChanged += (s, e) => Place();
            // The first NextValue of this rate counter returns 0, so priming it here makes the
            // first timed read meaningful. On failure the CPU row keeps showing "—".
            try { cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpu.NextValue(); } catch { cpu = null; }
            tick.Tick += (s, e) => Sample();
            tick.Start();
            Closed += (s, e) => { tick.Stop(); if (cpu != null) cpu.Dispose(); if (FpsOk) FpsCounter.Release(); };
        }

        // full = graph card (FPS + 1% low with trend line, CPU/GPU/RAM/VRAM rows);
        // compact = PrivaFen badge + a single line.
        private void BuildContent()
        {
            // Fresh value TextBlocks are made on every call, so a rebuild drops the old ones.
            // graph and line being null marks the compact layout for ApplySettings and DrawGraph.
            vFps = V(16); vLow = V(13); vCpu = V(13); vGpu = V(13); vRam = V(13); vVram = V(13);
            if (OverlaySettings.Compact)
            {
                box.Padding = new Thickness(9, 4, 10, 5);
                var strip = new StackPanel { Orientation = Orientation.Horizontal };
                strip.Children.Add(Lbl("privafen", "#E10600", 10.5, FontWeights.Black, new Thickness(0, 0, 8, 0)));
                vFps.FontSize = 14;
                Pair(strip, vFps, "FPS"); Pair(strip, vLow, "1%");
                Pair(strip, vCpu, "CPU"); Pair(strip, vGpu, "GPU"); Pair(strip, vRam, "RAM");
                lVram = Lbl("VRAM", "#CCCCCC", 12, FontWeights.SemiBold, new Thickness(0, 0, 4, 0));
                strip.Children.Add(lVram); strip.Children.Add(vVram);
                graph = null; line = null;
                box.Child = strip;
                return;
            }
            box.Padding = new Thickness(10, 6, 12, 7);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star column with a minimum width gives the right-aligned values room on a narrow
            // card.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 70 });
            var t = Lbl("privafen", "#E10600", 10.5, FontWeights.Black, new Thickness(0, 0, 0, 2));
            g.RowDefinitions.Add(new RowDefinition()); Grid.SetColumnSpan(t, 2); g.Children.Add(t);
            Row(g, "FPS", vFps); Row(g, "1% low", vLow);
            graph = new Canvas { Width = 150, Height = 26, Margin = new Thickness(0, 3, 0, 4), ClipToBounds = true, Background = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)) };
            line = new System.Windows.Shapes.Polyline { Stroke = ToolsApp.B("#2EE08A"), StrokeThickness = 1.3 };
            graph.Children.Add(line);
            // The graph takes the next free row, after the title, FPS and 1% low.
            int gr = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(graph, gr); Grid.SetColumnSpan(graph, 2); g.Children.Add(graph);
            Row(g, "CPU", vCpu); Row(g, "GPU", vGpu); Row(g, "RAM", vRam);
            // The label is kept so Sample can collapse the VRAM label and value together.
            lVram = Row(g, "VRAM", vVram);
            box.Child = g;
        }

        private static TextBlock V(double size) { return new TextBlock { Text = "—", Foreground = ToolsApp.B("#FFFFFF"), FontWeight = FontWeights.Bold, FontSize = size, HorizontalAlignment = HorizontalAlignment.Right, Tag = "notranslate" }; }
        private static TextBlock Lbl(string t, string color, double size, FontWeight w, Thickness m) { return new TextBlock { Text = t, Foreground = ToolsApp.B(color), FontSize = size, FontWeight = w, Margin = m, VerticalAlignment = VerticalAlignment.Center, Tag = "notranslate" }; }
        /// <summary>
        /// Appends one row at the next index, with the label in column 0 and the value in column 1.
        /// It returns the label.
        /// </summary>
        private static TextBlock Row(Grid g, string label, TextBlock v)
        {
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition());
            var l = Lbl(label, "#CCCCCC", 13, FontWeights.SemiBold, new Thickness(0, 0, 12, 0));
            Grid.SetRow(l, r); Grid.SetRow(v, r); Grid.SetColumn(v, 1);
            g.Children.Add(l); g.Children.Add(v);
            return l;
        }
        private static void Pair(StackPanel row, TextBlock v, string label)
        {
            v.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(v);
            row.Children.Add(Lbl(label, "#999999", 11.5, FontWeights.SemiBold, new Thickness(3, 0, 10, 0)));
        }

        // Re-reads the style + scale + opacity + position from the store; the
        // window resizes to fit so the chosen corner stays the anchor.
        public void ApplySettings()
        {
            bool wantCompact = OverlaySettings.Compact;
            // A null graph means the compact strip is what is shown now. Content is rebuilt only
            // when the stored style differs.
            bool isCompact = graph == null;
            if (wantCompact != isCompact) BuildContent();
            // LayoutTransform, unlike a render transform, changes the measured size. SizeToContent
            // then resizes the window and SizeChanged re-anchors it.
            box.LayoutTransform = new ScaleTransform(OverlaySettings.Scale, OverlaySettings.Scale);
            // Sample overwrites this opacity every tick, zeroing it while auto-hidden.
            Opacity = OverlaySettings.Opacity;
            Place();
        }

        /// <summary>
        /// Uses the primary screen in device-independent units with a 12 px margin. Before layout
        /// the size falls back to 160 by 120. For a tr corner on a 1920 wide screen and a 200 wide
        /// window, Left = 1920 - 200 - 12 = 1708.
        /// </summary>
        private void Place()
        {
            double sw = SystemParameters.PrimaryScreenWidth;
            double sh = SystemParameters.PrimaryScreenHeight;
            double m = 12;
            double w = ActualWidth > 0 ? ActualWidth : 160;
            double h = ActualHeight > 0 ? ActualHeight : 120;
            string c = OverlaySettings.Corner;
            Left = (c == "tr" || c == "br") ? sw - w - m : m;
            Top = (c == "bl" || c == "br") ? sh - h - m : m;
        }

        private string NameOf(int pid)
        {
            string n;
            if (names.TryGetValue(pid, out n)) return n;
            try { n = Process.GetProcessById(pid).ProcessName; } catch { n = ""; }
            names[pid] = n;
            return n;
        }

        private void Sample()
        {
            tickN++;
            int pid = FpsCounter.ForegroundPid();
            bool fpsHot = false;
            if (FpsOk)
            {
                double fps = 0, low = 0;
                double[] ms = null;
                // Frame stats are requested only for a foreground process other than the overlay
                // itself.
                fpsHot = pid != selfPid && FpsCounter.Stats(pid, out fps, out low, out ms);
                if (fpsHot)
                {
                    vFps.Text = fps.ToString("0");
                    // FPS is red below 30, amber below 60, otherwise white.
                    vFps.Foreground = ToolsApp.B(fps < 30 ? "#FF3B30" : (fps < 60 ? "#FFB020" : "#FFFFFF"));
                    vLow.Text = low > 0 ? low.ToString("0") : "…";
                    // The 1% low is grey "…" until a value exists, red below 30, and amber when
                    // below half the average. For example, fps 90 with low 40 is amber because 40
                    // < 45. Otherwise it is green.
                    vLow.Foreground = ToolsApp.B(low <= 0 ? "#888888" : (low < 30 ? "#FF3B30" : (low < fps * 0.5 ? "#FFB020" : "#2EE08A")));
                    DrawGraph(ms);
                }
                else
                {
                    vFps.Text = "—"; vFps.Foreground = ToolsApp.B("#888888");
                    vLow.Text = "—"; vLow.Foreground = ToolsApp.B("#888888");
                    DrawGraph(null);
                }
            }
            else { vFps.Text = "admin"; vFps.Foreground = ToolsApp.B("#888888"); vLow.Text = "—"; }

            bool show = true;
            // With auto-hide on, the overlay shows only while the foreground process yields frame
            // data and its name is not in NotGames. Hiding uses opacity 0, so the window stays
            // alive and keeps sampling.
            if (OverlaySettings.AutoHide && FpsOk && pid != selfPid) show = fpsHot && !NotGames.Contains(NameOf(pid));
            Opacity = show ? OverlaySettings.Opacity : 0;

            if (tickN % 2 == 0)
            {
                if (cpu != null) try { Pct(vCpu, cpu.NextValue(), "#FF5A4F"); } catch { }
                Pct(vGpu, GpuSampler.Read(), "#3DB8F5");
                double u, t, other;
                if (RamSampler.Read(out u, out t, out other)) Pct(vRam, u, "#2EE08A");
                double vu, vt;
                bool hasVram = VramSampler.Read(out vu, out vt);
                // When VRAM is unavailable, the row collapses; the size change then fires
                // SizeChanged, which re-places the window.
                vVram.Visibility = lVram.Visibility = hasVram ? Visibility.Visible : Visibility.Collapsed;
                if (hasVram)
                {
                    // Read returning true guarantees vt is at least 1, so this cannot divide by
                    // zero. For example, 7.2 of 8 GB is 90% and shows amber.
                    double vp = vu / vt * 100;
                    vVram.Text = OverlaySettings.Compact
                        ? vu.ToString("0.0") + "/" + vt.ToString("0") + "G"
                        : vu.ToString("0.0") + " / " + vt.ToString("0") + " GB";
                    vVram.Foreground = ToolsApp.B(vp >= 95 ? "#FF3B30" : (vp >= 85 ? "#FFB020" : "#C58CFF"));
                }
                // Re-asserts topmost once a second with SWP_NOACTIVATE, SWP_NOMOVE and SWP_NOSIZE.
                // This call is skipped until the handle exists.
                if (hwnd != IntPtr.Zero)
                    SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);
            }
        }

        // Redraw the frame-time trend line; amber when spikes exceed 2.5x the median
        private void DrawGraph(double[] ms)
        {
            // Does nothing in the compact layout, and clears the line when fewer than two frame
            // times are given.
            if (line == null) return;
            line.Points.Clear();
            if (ms == null || ms.Length < 2) return;
            // Sorting a clone keeps the frame order used for drawing. The median is the upper
            // middle element for even lengths.
            double[] srt = (double[])ms.Clone(); System.Array.Sort(srt);
            double median = srt[srt.Length / 2];
            // The graph's top is three times the median but at least 8 ms, and longer frames are
            // clipped to the top.
            double scale = Math.Max(median * 3, 8.0);
            double gw = graph.Width, gh = graph.Height;
            for (int i = 0; i < ms.Length; i++)
            {
                // Maps 0 ms to gh - 1 and the top value to 1, keeping a 1 px margin. For example,
                // with a median of 16.7 the top is 50.1, so a 25 ms frame at height 26 lands at
                // about y = 13.
                double y = gh - (Math.Min(1.0, ms[i] / scale) * (gh - 2) + 1);
                line.Points.Add(new Point(i * gw / (ms.Length - 1), y));
            }
            // The line turns amber only if the worst frame also exceeds 8 ms. With a median of
            // 16.7, that needs a frame over 41.75 ms.
            bool hot = srt[srt.Length - 1] > median * 2.5 && srt[srt.Length - 1] > 8;
            line.Stroke = ToolsApp.B(hot ? "#FFB020" : "#2EE08A");
        }

        /// <summary>
        /// Clamps to 0 to 100 before display. The value is red at 95 or more and amber at 80 or
        /// more; otherwise it uses the caller's colour.
        /// </summary>
        private static void Pct(TextBlock tb, double pct, string color)
        {
            pct = Math.Max(0, Math.Min(100, pct));
            tb.Text = pct.ToString("0") + "%";
            tb.Foreground = ToolsApp.B(pct >= 95 ? "#FF3B30" : (pct >= 80 ? "#FFB020" : color));
        }
    }
}
