/*
 * Measures a mouse's report rate and its click behaviour inside a WPF tool view. While the view is
 * shown, the window is registered for raw mouse input, and each WM_INPUT with non-zero movement
 * records a timestamp. A 100 ms timer turns the timestamps from the last 200 ms into a smoothed
 * rate in Hz, snapped to a common value. Left clicks on the test pad drive a 5-second
 * clicks-per-second test and also track the shortest gap between consecutive presses to flag
 * presses that land very close together. OnShow starts the timer and registration, OnHide undoes
 * both, and ResetAll returns every measurement and label to its starting state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace EllaVan
{
    // Raw Input para medir polling rate; cliques na área de teste medem a CPS e detectam
    // clique duplo (chatter) pelos intervalos entre cliques.
    internal class MouseTool : Tool
    {
        /// <summary>
        /// Managed mirror of the Win32 RAWINPUTDEVICE record passed to RegisterRawInputDevices;
        /// sequential layout keeps the field order and packing the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort UsagePage;
            public ushort Usage;
            public uint Flags;
            public IntPtr hwndTarget;
        }

        private const int WM_INPUT = 0x00FF;
        private const uint RID_INPUT = 0x10000003;
        /// <summary>
        /// With this flag, input keeps arriving while the window is not in the foreground; Windows
        /// requires a non-null target window for it.
        /// </summary>
        private const uint RIDEV_INPUTSINK = 0x00000100;
        /// <summary>
        /// Removal requires hwndTarget to be null, which Unregister sets.
        /// </summary>
        private const uint RIDEV_REMOVE = 0x00000001;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] d, uint num, uint size);
        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint cmd, IntPtr pData, ref uint size, uint cbHeader);

        /// <summary>
        /// Size of the native RAWINPUTHEADER: pointer-sized handle and wParam fields make it 24
        /// bytes in a 64-bit process and 16 in a 32-bit one. The mouse payload starts at this
        /// offset in buf.
        /// </summary>
        private static readonly int HdrSize = IntPtr.Size == 8 ? 24 : 16;
        private HwndSource hwndSrc;
        private bool registered;
        /// <summary>
        /// Reusable receive buffer for WM_INPUT data; WndProc only ever grows it, up to the
        /// 1024-byte cap it accepts.
        /// </summary>
        private byte[] buf = new byte[64];

        /// <summary>
        /// Guards moveTimes, which OnMove appends to and Refresh and ResetAll prune or clear.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Timestamps in milliseconds from clock, one per raw movement report; Refresh discards
        /// anything older than 200 ms.
        /// </summary>
        private readonly List<double> moveTimes = new List<double>();
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// rateEma stays 0 until the first reading, which Refresh uses as the signal to seed it
        /// instead of blending.
        /// </summary>
        private double rateEma = 0, rateMax = 0;
        private DispatcherTimer tick;

        // clique duplo / velocidade
        private bool clickTest = false;
        /// <summary>
        /// Absolute clock time in milliseconds at which the running click test ends.
        /// </summary>
        private double clickTestEnd = 0;
        private int clickCount = 0;
        private double cps = 0;
        /// <summary>
        /// Time of the previous pad press; -1 means no press yet, so the first press yields no gap.
        /// </summary>
        private double lastDown = -1;
        /// <summary>
        /// double.MaxValue marks "no gap measured yet", which UpdateChatter checks before writing a
        /// result.
        /// </summary>
        private double minClickGap = double.MaxValue;
        private int chatterHits = 0;

        private TextBlock rateNow, rateMaxTb, rateHint, cpsTb, chatterTb, padHint;
        private Border pad;
        private Button clickBtn, resetBtn;

        public override string Id { get { return "mouse"; } }
        public override string Title { get { return "Mouse"; } }
        private static Brush B(string h) { return ToolsApp.B(h); }
        private static string L(string s) { return ToolsApp.L(s); }

        public MouseTool(ToolsApp sh) { Shell = sh; Build(); }

        private void Build()
        {
            Grid root = new Grid { Margin = new Thickness(24, 16, 24, 16) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ---------------- lado das medições ----------------
            StackPanel left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };

            // The left column holds three cards: rate, CPS and chatter. The right column is the
            // pad that receives clicks.
            left.Children.Add(Head("TAXA DE ATUALIZAÇÃO (POLLING RATE)"));
            left.Children.Add(new TextBlock
            {
                Text = L("Quantas vezes por segundo o mouse avisa onde está. Mais alto = movimento mais suave na mira. Mexa o mouse em círculos na área ao lado."),
                Foreground = B("#8F8F8F"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 10)
            });
            Border rateCard = new Border { Background = B("#151515"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12) };
            StackPanel rs = new StackPanel();
            rateNow = new TextBlock { Text = "— Hz", Foreground = B("#00D26A"), FontSize = 34, FontWeight = FontWeights.Bold, Tag = "notranslate" };
            rs.Children.Add(rateNow);
            rateMaxTb = new TextBlock { Text = L("máximo") + ": —", Foreground = B("#BBBBBB"), FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0), Tag = "notranslate" };
            rs.Children.Add(rateMaxTb);
            rateHint = new TextBlock { Text = L("Mexa o mouse para medir."), Foreground = B("#777777"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            rs.Children.Add(rateHint);
            rateCard.Child = rs;
            left.Children.Add(rateCard);

            left.Children.Add(Gap(14));
            left.Children.Add(Head("VELOCIDADE DE CLIQUE (CPS)"));
            Border cpsCard = new Border { Background = B("#151515"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 6, 0, 0) };
            StackPanel cs = new StackPanel();
            cpsTb = new TextBlock { Text = "— CPS", Foreground = B("#E6E6E6"), FontSize = 26, FontWeight = FontWeights.Bold, Tag = "notranslate" };
            cs.Children.Add(cpsTb);
            clickBtn = new Button { Style = Shell.Res("Btn"), Content = "INICIAR TESTE DE CLIQUE (5s)", Margin = new Thickness(0, 10, 0, 0) };
            clickBtn.Click += (s, e) => StartClickTest();
            cs.Children.Add(clickBtn);
            cpsCard.Child = cs;
            left.Children.Add(cpsCard);

            left.Children.Add(Gap(14));
            left.Children.Add(Head("CLIQUE DUPLO / CHATTER (SWITCH GASTO)"));
            Border chCard = new Border { Background = B("#121212"), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 11), Margin = new Thickness(0, 6, 0, 0) };
            StackPanel chs = new StackPanel();
            chatterTb = new TextBlock
            {
                Text = L("Clique várias vezes na área ao lado. Se um clique só virar dois, o switch pode estar gasto."),
                Foreground = B("#BBBBBB"), FontSize = 12, TextWrapping = TextWrapping.Wrap
            };
            chs.Children.Add(chatterTb);
            resetBtn = new Button
            {
                Content = L("Zerar medições"), Background = Brushes.Transparent, Foreground = B("#888888"),
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0), FontSize = 11.5
            };
            resetBtn.Click += (s, e) => ResetAll();
            chs.Children.Add(resetBtn);
            chCard.Child = chs;
            left.Children.Add(chCard);

            Grid.SetColumn(left, 0);
            root.Children.Add(left);

            // ---------------- área de teste ----------------
            Grid right = new Grid();
            pad = new Border
            {
                Background = B("#101010"), CornerRadius = new CornerRadius(10), BorderBrush = B("#2A2A2A"), BorderThickness = new Thickness(1)
            };
            StackPanel ps = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            padHint = new TextBlock
            {
                Text = L("Mexa o mouse aqui para medir o polling rate.\nClique aqui para testar velocidade e chatter."),
                Foreground = B("#555555"), FontSize = 14, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
            };
            ps.Children.Add(padHint);
            pad.Child = ps;
            // Only left presses inside the pad count toward CPS and chatter. Movement is measured
            // through raw input, which reports device motion wherever the cursor is.
            pad.MouseLeftButtonDown += (s, e) => OnPadDown();
            pad.Background = B("#101010");
            right.Children.Add(pad);
            Grid.SetColumn(right, 1);
            root.Children.Add(right);

            View = root;
        }

        private static TextBlock Head(string t)
        {
            return new TextBlock { Text = t, Foreground = B("#E10600"), FontWeight = FontWeights.Bold, FontSize = 11 };
        }
        private static UIElement Gap(double h) { return new Border { Height = h }; }

        public override void OnShow()
        {
            Shell.SetStatus("Mexa o mouse na área para medir a taxa de atualização.");
            EnsureRegistered();
            // The timer is created once, on first show, and restarted on each later show, so
            // repeated shows never attach a second Tick handler.
            if (tick == null) { tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) }; tick.Tick += (s, e) => Refresh(); }
            tick.Start();
        }
        public override void OnHide()
        {
            // Stopping the timer and removing the raw input registration means no measurements are
            // collected while the tool is hidden.
            if (tick != null) tick.Stop();
            Unregister();
        }

        // -------------------------------------------------------------- Raw input

        private void EnsureRegistered()
        {
            // Makes repeated OnShow calls idempotent. If hwndSrc could not be obtained, registered
            // stays false and the next OnShow retries.
            if (registered) return;
            IntPtr h = new WindowInteropHelper(Shell.Window).Handle;
            // Before the window has a native handle there is nothing to register against. The
            // method re-queues itself at Background priority and runs again once the dispatcher is
            // idle.
            if (h == IntPtr.Zero)
            {
                // janela ainda não mostrada: tenta de novo quando carregar
                Shell.Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(EnsureRegistered));
                return;
            }
            hwndSrc = HwndSource.FromHwnd(h);
            if (hwndSrc == null) return;
            // The hook must be in place before registering, so that WM_INPUT messages for this
            // window reach WndProc.
            hwndSrc.AddHook(WndProc);
            RAWINPUTDEVICE[] d = new RAWINPUTDEVICE[1];
            // Usage page 1, usage 2 is the HID generic-desktop mouse. Registration goes to this
            // window's handle so messages arrive through the hook.
            d[0].UsagePage = 0x01; d[0].Usage = 0x02; d[0].Flags = RIDEV_INPUTSINK; d[0].hwndTarget = h;
            registered = RegisterRawInputDevices(d, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        private void Unregister()
        {
            if (!registered) return;
            try
            {
                RAWINPUTDEVICE[] d = new RAWINPUTDEVICE[1];
                d[0].UsagePage = 0x01; d[0].Usage = 0x02; d[0].Flags = RIDEV_REMOVE; d[0].hwndTarget = IntPtr.Zero;
                // Any exception here is swallowed. The hook removal and flag reset below still
                // run, so a later OnShow starts from a clean state.
                RegisterRawInputDevices(d, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
            }
            catch { }
            if (hwndSrc != null) { hwndSrc.RemoveHook(WndProc); hwndSrc = null; }
            registered = false;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_INPUT)
            {
                uint size = 0;
                // The first call passes no buffer and only writes the required byte count into
                // size.
                GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref size, (uint)HdrSize);
                // Reports outside 1..1024 bytes are ignored rather than allocating an arbitrarily
                // large buffer.
                if (size > 0 && size <= 1024)
                {
                    if (buf.Length < size) buf = new byte[size];
                    // Pinning keeps the GC from moving buf while native code writes into it. The
                    // finally block always releases the pin.
                    GCHandle h = GCHandle.Alloc(buf, GCHandleType.Pinned);
                    try
                    {
                        // The second call returns the number of bytes copied. Anything other than
                        // the expected size is treated as a failed read and skipped.
                        if (GetRawInputData(lParam, RID_INPUT, h.AddrOfPinnedObject(), ref size, (uint)HdrSize) == size)
                        {
                            int type = BitConverter.ToInt32(buf, 0);
                            if (type == 0 && size >= HdrSize + 20)   // RIM_TYPEMOUSE
                            {
                                // The RAWMOUSE offsets past the header are: 2-byte flags plus
                                // padding, then 4-byte button data and 4-byte raw buttons. That
                                // places lLastX at +12 and lLastY at +16, hence the earlier size
                                // check of HdrSize + 20.
                                int dx = BitConverter.ToInt32(buf, HdrSize + 12);
                                int dy = BitConverter.ToInt32(buf, HdrSize + 16);
                                // Reports carrying only button changes have zero deltas. They are
                                // left out so clicks do not inflate the rate.
                                if (dx != 0 || dy != 0) OnMove();
                            }
                        }
                    }
                    finally { h.Free(); }
                }
            }
            return IntPtr.Zero;
        }

        private void OnMove()
        {
            lock (gate) { moveTimes.Add(clock.Elapsed.TotalMilliseconds); }
        }

        /// <summary>
        /// Runs every 100 ms from the timer on the UI thread. It updates the rate card and drives
        /// the click test's countdown and end.
        /// </summary>
        private void Refresh()
        {
            // polling rate (média móvel na janela de ~200 ms)
            double now = clock.Elapsed.TotalMilliseconds;
            const double span = 200.0;
            int count;
            lock (gate)
            {
                // Keeps only reports from the last 200 ms. Because the timer fires every 100 ms,
                // consecutive readings share half their window.
                moveTimes.RemoveAll(t => now - t > span);
                count = moveTimes.Count;
            }
            // At least two reports are needed to show a reading. While the mouse is still, the
            // last displayed rate simply stays.
            if (count >= 2)
            {
                // Count over a 0.2 s window, e.g. 200 reports gives 1000 Hz. The blend keeps 60%
                // of the old value, so 500 Hz followed by 1000 Hz gives 700 Hz.
                double hz = count / (span / 1000.0);
                rateEma = rateEma <= 0 ? hz : rateEma * 0.6 + hz * 0.4;
                if (rateEma > rateMax) rateMax = rateEma;
                int snap = Snap(rateEma);
                rateNow.Text = snap + " Hz";
                // Colour and hint follow the peak rate, not the current one, so slowing the mouse
                // does not downgrade the verdict.
                rateNow.Foreground = B(RateColor(rateMax));
                rateMaxTb.Text = L("máximo") + ": " + (Snap(rateMax)) + " Hz";
                rateHint.Text = RateHint(rateMax);
            }

            // termina o teste de clique
            if (clickTest && now >= clickTestEnd)
            {
                clickTest = false;
                cps = clickCount / 5.0;
                cpsTb.Text = cps.ToString("0.0") + " CPS";
                clickBtn.IsEnabled = true;
                clickBtn.Content = L("INICIAR TESTE DE CLIQUE (5s)");
                padHint.Text = L("Mexa o mouse aqui para medir o polling rate.\nClique aqui para testar velocidade e chatter.");
                Shell.SetStatus("Pronto.");
            }
            else if (clickTest)
            {
                double restante = (clickTestEnd - now) / 1000.0;
                // Seconds are rounded up, so 2.3 s remaining shows as 3s.
                padHint.Text = L("CLIQUE O MÁXIMO QUE CONSEGUIR!") + "\n" + System.Math.Ceiling(restante).ToString("0") + "s — " + clickCount + " " + L("cliques");
            }
        }

        /// <summary>
        /// Returns the first standard rate within 18% of the input, otherwise rounds to the nearest
        /// 25. For example, 940 snaps to 1000 (60 ≤ 180), while 350 matches nothing and becomes
        /// 350.
        /// </summary>
        private static int Snap(double hz)
        {
            // encaixa no múltiplo padrão mais provável
            int[] std = { 125, 250, 500, 1000, 2000, 4000, 8000 };
            foreach (int s in std)
            {
                if (System.Math.Abs(hz - s) <= s * 0.18) return s;
            }
            return (int)(System.Math.Round(hz / 25.0) * 25);
        }

        private static string RateColor(double hz)
        {
            // Thresholds sit somewhat below 1000, 500 and 250 Hz so that measured values just
            // short of a standard rate still land in its band. RateHint uses the same cut-offs.
            if (hz >= 900) return "#00D26A";
            if (hz >= 450) return "#9BE36B";
            if (hz >= 200) return "#FFB020";
            return "#FF6B5E";
        }
        private static string RateHint(double hz)
        {
            if (hz >= 900) return L("Excelente: mouse gamer de 1000 Hz ou mais. Mira bem suave.");
            if (hz >= 450) return L("Bom: 500 Hz, ótimo para jogos.");
            if (hz >= 200) return L("Ok: 250 Hz. Dá para jogar, mas um mouse de 500/1000 Hz é mais suave.");
            return L("Baixo: cerca de 125 Hz (mouse comum). Um mouse gamer melhora bastante a sensação da mira.");
        }

        // -------------------------------------------------------------- cliques

        private void StartClickTest()
        {
            // A second press while a test runs is ignored, and the button is disabled anyway until
            // Refresh ends the test.
            if (clickTest) return;
            clickCount = 0;
            cps = 0;
            clickTest = true;
            // The end time is stored on the same clock that Refresh reads, so the comparison uses
            // one time base.
            clickTestEnd = clock.Elapsed.TotalMilliseconds + 5000;
            clickBtn.IsEnabled = false;
            clickBtn.Content = L("CLIQUE NA ÁREA →");
            cpsTb.Text = "0.0 CPS";
            Shell.SetStatus("Clique o máximo que conseguir na área da direita!");
        }

        private void OnPadDown()
        {
            double now = clock.Elapsed.TotalMilliseconds;
            // Presses count toward CPS only during a test, but gap and chatter tracking runs on
            // every press.
            if (clickTest) clickCount++;

            if (lastDown >= 0)
            {
                double gap = now - lastDown;
                if (gap < minClickGap) minClickGap = gap;
                // Presses 45 ms apart or less count as suspect, e.g. presses at 1000 ms and 1030
                // ms give a 30 ms gap, one hit and a minimum gap of 30.
                if (gap < 45) chatterHits++;
                UpdateChatter();
            }
            lastDown = now;
        }

        /// <summary>
        /// Chooses the warning or the all-clear text from chatterHits, quoting the smallest gap
        /// seen since the last reset.
        /// </summary>
        private void UpdateChatter()
        {
            if (minClickGap == double.MaxValue) return;
            if (chatterHits > 0)
            {
                chatterTb.Text = "⚠ " + L("Detectei") + " " + chatterHits + " " + L("clique(s) muito colados (menor intervalo:") + " " + minClickGap.ToString("0") + " ms). " +
                    L("Se você clicou devagar, o switch pode estar com clique-duplo (gasto). Se foi clique rápido de propósito, ignore.");
                chatterTb.Foreground = B("#FFB020");
            }
            else
            {
                chatterTb.Text = "✓ " + L("Sem clique-duplo detectado. Menor intervalo entre cliques:") + " " + minClickGap.ToString("0") + " ms.";
                chatterTb.Foreground = B("#00D26A");
            }
        }

        /// <summary>
        /// Restores every field and label to its initial value from Build. It also cancels a
        /// running click test without producing a CPS result.
        /// </summary>
        private void ResetAll()
        {
            lock (gate) { moveTimes.Clear(); }
            rateEma = 0; rateMax = 0;
            rateNow.Text = "— Hz";
            rateNow.Foreground = B("#00D26A");
            rateMaxTb.Text = L("máximo") + ": —";
            rateHint.Text = L("Mexa o mouse para medir.");
            clickTest = false; clickCount = 0; cps = 0;
            cpsTb.Text = "— CPS";
            clickBtn.IsEnabled = true;
            clickBtn.Content = L("INICIAR TESTE DE CLIQUE (5s)");
            lastDown = -1; minClickGap = double.MaxValue; chatterHits = 0;
            chatterTb.Text = L("Clique várias vezes na área ao lado. Se um clique só virar dois, o switch pode estar gasto.");
            chatterTb.Foreground = B("#BBBBBB");
            padHint.Text = L("Mexa o mouse aqui para medir o polling rate.\nClique aqui para testar velocidade e chatter.");
            Shell.SetStatus("Medições zeradas.");
        }
    }
}
