/*
 * Builds a live PC monitor page and keeps it updated. A one-second DispatcherTimer calls Sample,
 * which runs Ler on a worker thread to read CPU and disk performance counters,
 * GlobalMemoryStatusEx, GpuSampler and a WMI thermal zone. The Leitura result is then posted back
 * to the UI thread, where Mostrar updates the Gauge bars, and the lendo flag lets only one read
 * run at a time. The same page hosts setting chips and a toggle button for a MiniOverlay window, a
 * Ctrl+Shift+F global hotkey registered once the shell window has a native handle, and a session
 * recorder whose SessionSummary is drawn as a table. Counters and the temperature probe are
 * created on first use and kept in fields shared by every later read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace EllaVan {
    // Monitor ao vivo: CPU, RAM, GPU, disco e temperatura, atualizando 1x/seg.
    internal class MonitorTool : Tool {
        /// <summary>
        /// The "monitor" id matches the --tab monitor argument passed when ToggleOverlay relaunches
        /// the process elevated.
        /// </summary>
        public override string Id { get { return "monitor"; } }
        public override string Title { get { return "Monitor"; } }

        /// <summary>
        /// These forward to ToolsApp's static helpers of the same names; colour strings here go
        /// through B and many displayed texts through L.
        /// </summary>
        private static Brush B(string h) { return ToolsApp.B(h); }
        private static string L(string s) { return ToolsApp.L(s); }

        /// <summary>
        /// Created inside Ler on the worker thread; null means not created yet or creation threw,
        /// and Ler then tries again on every sample.
        /// </summary>
        private PerformanceCounter cpu, disk;
        /// <summary>
        /// Lives as long as the tool; ToggleRecording starts and stops it, and OnRecTick reads its
        /// Seconds.
        /// </summary>
        private readonly SessionRecorder recorder = new SessionRecorder();
        /// <summary>
        /// tempTried is set after the first WMI query that actually runs; tempOk records whether
        /// that query found a thermal zone, and a false result turns temperature reads off for the
        /// life of this instance.
        /// </summary>
        private bool tempTried, tempOk;
        /// <summary>
        /// Time and result of the last WMI query, so LerTemp can reuse a reading for up to 5
        /// seconds; MinValue forces a real query on the first call.
        /// </summary>
        private DateTime ultimaTemp = DateTime.MinValue;
        private double tempCache = Double.NaN;

        /// <summary>
        /// Created on the first OnShow and afterwards only started and stopped, so its Tick handler
        /// is attached once.
        /// </summary>
        private DispatcherTimer tick;
        /// <summary>
        /// Val shows the number, Bar is the coloured fill whose Width is set directly, and BarBg is
        /// the track whose ActualWidth gives the full-scale width.
        /// </summary>
        private class Gauge { public TextBlock Val; public Border Bar; public Grid BarBg; }
        private Gauge gCpu, gGpu, gRam, gDisk, gTemp;
        private TextBlock ramDetail, tempDetail;
        /// <summary>
        /// Non-null exactly while a MiniOverlay window is open; its Closed handler sets it back to
        /// null, which is how ToggleOverlay decides whether to open or close.
        /// </summary>
        private MiniOverlay overlay;
        private Button ovBtn;       // botao do painel; o atalho tambem o atualiza
        private TextBlock hotHint;  // mostra se o atalho ficou disponivel
        private Button recBtn;      // gravar/parar/ver resumo da sessão
        private Border summaryBox;  // card com o resumo da última sessão
        private StackPanel summaryPanel;

        /// <summary>
        /// Build runs first so View exists before any OnShow; the hotkey waits for
        /// SourceInitialized because RegisterHotkey needs the window's native handle and its
        /// HwndSource.
        /// </summary>
        public MonitorTool(ToolsApp sh) {
            Shell = sh;
            Build();
            // Depois que a janela existe: registra o atalho global.
            Shell.Window.SourceInitialized += delegate { RegisterHotkey(); };
        }

        /// <summary>
        /// Builds the page once: intro text, the overlay card and the recorder card side by side in
        /// a two-column grid, the hidden summary box, then five gauges with detail lines under RAM
        /// and temperature, all inside a ScrollViewer assigned to View.
        /// </summary>
        private void Build() {
            StackPanel sp = new StackPanel { Margin = new Thickness(28, 20, 28, 20) };
            sp.Children.Add(Head("MONITOR AO VIVO"));
            sp.Children.Add(new TextBlock { Text = L("Uso real do seu PC agora. Deixe aberto enquanto joga (em janela) para ver o que está no limite."), Foreground = B("#8F8F8F"),
                                            FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) });

            // Card do mini-painel por cima do jogo: opções, atalho e botão.
            Border ovCard = new Border { Background = B("#121212"), CornerRadius = new CornerRadius(8),
                                         Padding = new Thickness(14, 10, 14, 11), Margin = new Thickness(0, 0, 8, 0) };
            Grid ovGrid = new Grid();
            ovGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ovGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel ovInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            ovInfo.Children.Add(Head("MINI-PAINEL POR CIMA DO JOGO"));
            ovInfo.Children.Add(new TextBlock { Text = L("Mostra FPS, 1% low (engasgos), CPU, GPU, RAM e VRAM num canto da tela. Funciona em jogo no modo \"janela sem borda\" (em tela cheia exclusiva o Windows esconde). Não mexe no jogo e o clique passa direto para ele."),
                                                Foreground = B("#8F8F8F"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) });

            // Scale and opacity are stored as doubles but Choice compares strings, so they are
            // formatted and parsed with the invariant culture; "0.##" turns 1.0 into "1" and keeps
            // 0.85 as "0.85", which matches the chip values exactly.
            CultureInfo ci = CultureInfo.InvariantCulture;
            Func<double, string> fmt = d => d.ToString("0.##", ci);
            Func<string, double> num = s => Double.Parse(s, ci);
            // Corner values come from MiniOverlay.Corners, so that array needs at least four
            // entries to pair with the four arrow labels.
            ovInfo.Children.Add(Choice("Canto:", new string[] { "↖", "↗", "↙", "↘" }, MiniOverlay.Corners,
                                       () => OverlaySettings.Corner, v => OverlaySettings.Corner = v));
            ovInfo.Children.Add(Choice("Tamanho:", new string[] { "P", "M", "G" }, new string[] { "0.85", "1", "1.3" },
                                       () => fmt(OverlaySettings.Scale), v => OverlaySettings.Scale = num(v)));
            ovInfo.Children.Add(Choice("Transparência:", new string[] { "0%", "20%", "40%" }, new string[] { "1", "0.8", "0.6" },
                                       () => fmt(OverlaySettings.Opacity), v => OverlaySettings.Opacity = num(v)));
            // Booleans are mapped to "compact"/"full" and "1"/"0" so they fit the same
            // string-based Choice contract.
            ovInfo.Children.Add(Choice("Estilo:", new string[] { L("Completo"), L("Compacto") }, new string[] { "full", "compact" },
                                       () => OverlaySettings.Compact ? "compact" : "full", v => OverlaySettings.Compact = v == "compact"));
            ovInfo.Children.Add(Choice("Só com jogo na frente:", new string[] { L("Sim"), L("Não") }, new string[] { "1", "0" },
                                       () => OverlaySettings.AutoHide ? "1" : "0", v => OverlaySettings.AutoHide = v == "1"));

            // The default text assumes the hotkey works; RegisterHotkey replaces it with a warning
            // if registration fails.
            hotHint = new TextBlock { Text = L("Atalho: Ctrl+Shift+F liga e desliga o painel, até de dentro do jogo."), Foreground = B("#8F8F8F"),
                                      FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            ovInfo.Children.Add(hotHint);
            ovGrid.Children.Add(ovInfo);

            // Botão que liga/desliga o mini-painel por cima do jogo.
            ovBtn = new Button { Style = Shell.Res("Btn"),
                                 Content = "LIGAR MINI-PAINEL", Margin = new Thickness(0, 10, 0, 0) };
            // The button calls the overload with fromHotkey false, so this route can show the
            // administrator prompt.
            ovBtn.Click += delegate { ToggleOverlay(); };
            ovInfo.Children.Add(ovBtn);
            ovCard.Child = ovGrid;

            // Gravador de sessão: o que de fato acontece no PC enquanto você joga.
            Border recCard = new Border { Background = B("#121212"), CornerRadius = new CornerRadius(8),
                                          Padding = new Thickness(14, 10, 14, 11), Margin = new Thickness(8, 0, 0, 0) };
            StackPanel recInfo = new StackPanel();
            recInfo.Children.Add(Head("GRAVAR SESSÃO DE JOGO"));
            recInfo.Children.Add(new TextBlock { Text = L("Clique em GRAVAR, jogue normalmente (pode ser em tela cheia) e depois volte e clique em PARAR. O PrivaFen mostra o que segurou o seu desempenho na partida."),
                                                 Foreground = B("#8F8F8F"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            recBtn = new Button { Style = Shell.Res("Btn"), Content = "GRAVAR", Margin = new Thickness(0, 10, 0, 0) };
            recBtn.Click += delegate { ToggleRecording(); };
            recInfo.Children.Add(recBtn);
            recCard.Child = recInfo;

            // Os dois cards lado a lado.
            Grid cards = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cards.Children.Add(ovCard);
            // Only the recorder card needs an explicit column; the overlay card stays in the
            // default column 0.
            Grid.SetColumn(recCard, 1);
            cards.Children.Add(recCard);
            sp.Children.Add(cards);

            // Resumo da gravação (fica oculto até existir uma gravação salva).
            summaryBox = new Border {
                Background = B("#151515"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 14), Margin = new Thickness(0, 0, 0, 16),
                Visibility = Visibility.Collapsed
            };
            summaryPanel = new StackPanel();
            summaryBox.Child = summaryPanel;
            sp.Children.Add(summaryBox);

            // Call order sets the vertical order on screen; ramDetail and tempDetail are added
            // right after their gauges so their negative top margin tucks them under the bar.
            gCpu  = Row(sp, "PROCESSADOR (CPU)", "#E10600");
            gGpu  = Row(sp, "PLACA DE VÍDEO (GPU)", "#00A3E1");
            gRam  = Row(sp, "MEMÓRIA (RAM)", "#00D26A");
            ramDetail = Detail(sp);
            gDisk = Row(sp, "DISCO", "#B06BFF");
            gTemp = Row(sp, "TEMPERATURA (CPU)", "#FFB020");
            tempDetail = Detail(sp);

            // Sample later reaches the UI Dispatcher through View, so View has to be set before
            // the timer ever starts.
            View = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sp };
        }

        private static TextBlock Head(string t) {
            return new TextBlock { Text = t, Foreground = B("#E10600"), FontWeight = FontWeights.Bold, FontSize = 11 };
        }

        // Uma linha de opções em "chips"; clicar salva e reaplica no mini-painel aberto.
        private UIElement Choice(string label, string[] texts, string[] values, Func<string> get, Action<string> set) {
            // values[i] pairs with texts[i], so values needs at least as many entries as texts; a
            // chip is lit when its value equals get() as a string, and if get() matches none of
            // them, no chip is lit.
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            row.Children.Add(new TextBlock { Text = L(label), Foreground = B("#888888"), FontSize = 11,
                                             VerticalAlignment = VerticalAlignment.Center, MinWidth = 138, Tag = "notranslate" });
            List<Border> chips = new List<Border>();
            // Reads get() again on every pass instead of remembering the clicked chip, so the
            // highlight always follows the stored setting.
            Action paint = delegate {
                for (int i = 0; i < chips.Count; i++) {
                    bool on = values[i] == get();
                    chips[i].Background = B(on ? "#E10600" : "#1A1A1A");
                    chips[i].BorderBrush = B(on ? "#FF2A1F" : "#2E2E2E");
                }
            };
            for (int i = 0; i < texts.Length; i++) {
                // The local copy gives each handler its own value, since a for-loop's i is one
                // variable shared by all iterations and would equal texts.Length by the time a
                // chip is clicked.
                string v = values[i];
                Border chip = new Border {
                    MinWidth = 30, Height = 24, Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand,
                    Child = new TextBlock { Text = texts[i], HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
                                            Foreground = Brushes.White, Tag = "notranslate" }
                };
                // Order: store the value, persist it, repaint every chip, then push it to an open
                // overlay so the change shows at once.
                chip.MouseLeftButtonUp += delegate {
                    set(v);
                    OverlaySettings.Save();
                    paint();
                    if (overlay != null) overlay.ApplySettings();
                };
                chips.Add(chip);
                row.Children.Add(chip);
            }
            // Initial paint so the current setting is lit before any click.
            paint();
            return row;
        }

        // Uma barra de uso: valor à direita, barra embaixo.
        private Gauge Row(Panel parent, string label, string color) {
            // Two-column grid where both the header and the track span both columns; the fill
            // Border starts at Width 0 and grows from the left.
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            TextBlock val = new TextBlock { Text = "—", Foreground = B(color), FontWeight = FontWeights.Bold,
                                            FontSize = 15, HorizontalAlignment = HorizontalAlignment.Right, Tag = "notranslate" };
            // The value is docked right and added before the label because the last DockPanel
            // child fills the remaining space.
            DockPanel.SetDock(val, Dock.Right);
            head.Children.Add(val);
            head.Children.Add(new TextBlock { Text = L(label), Foreground = B("#E6E6E6"), FontSize = 13, FontWeight = FontWeights.SemiBold });
            Grid.SetColumnSpan(head, 2);
            g.Children.Add(head);

            // The 24 top margin pushes the 9-pixel track below the header inside the same grid
            // cell.
            Grid track = new Grid { Height = 9, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 24, 0, 0) };
            track.Children.Add(new Border { Background = B("#1C1C1C"), CornerRadius = new CornerRadius(5) });
            Border bar = new Border { Background = B(color), CornerRadius = new CornerRadius(5),
                                      HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            track.Children.Add(bar);
            Grid.SetColumnSpan(track, 2);
            g.Children.Add(track);
            parent.Children.Add(g);
            return new Gauge { Val = val, Bar = bar, BarBg = track };
        }

        /// <summary>
        /// The negative top margin pulls the line up toward the gauge above; the text stays empty
        /// until Mostrar or MostrarTemp fills it.
        /// </summary>
        private static TextBlock Detail(Panel p) {
            TextBlock t = new TextBlock { Foreground = B("#777777"), FontSize = 11, Margin = new Thickness(2, -4, 0, 10), Tag = "notranslate" };
            p.Children.Add(t);
            return t;
        }

        /// <summary>
        /// Each showing starts or restarts the timer and samples at once, so values appear without
        /// waiting a full second.
        /// </summary>
        public override void OnShow() {
            Shell.SetStatus("Monitorando o PC ao vivo...");
            // Reaberto pedindo o mini-painel (--overlay): liga aqui.
            if (Program.AutoOverlay && overlay == null) {
                Program.AutoOverlay = false;
                ToggleOverlay();
            }
            if (tick == null) {
                tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
                tick.Tick += delegate { Sample(); };
            }
            tick.Start();
            Sample();
        }
        /// <summary>
        /// Stopping the timer pauses sampling while hidden; a read already in flight still finishes
        /// and updates the controls.
        /// </summary>
        public override void OnHide() {
            if (tick != null) tick.Stop();
        }

        /// <summary>
        /// Set to 1 by Sample and reset to 0 on the UI thread after Mostrar, always through
        /// Interlocked.
        /// </summary>
        private int lendo;

        private void Sample() {
            if (Interlocked.Exchange(ref lendo, 1) == 1) return;  // já tem leitura rolando
            // Ler runs on the thread pool because creating counters and querying WMI can block. If
            // Ler throws, the fresh Leitura is posted instead, and its defaults make Mostrar skip
            // CPU, RAM, disk and temperature while showing GPU as 0%.
            Task.Run(delegate {
                Leitura r = new Leitura();
                try { r = Ler(); } catch { }
                View.Dispatcher.BeginInvoke((Action)(delegate {
                    try { Mostrar(r); } catch { }
                    // The reset comes only after Mostrar, so no new read starts until the previous
                    // one has been displayed; a tick arriving earlier is simply dropped.
                    Interlocked.Exchange(ref lendo, 0);
                }));
            });
        }

        private Leitura Ler() {
            Leitura l = new Leitura();
            // CPU
            if (cpu == null) {
                // A rate counter's first NextValue has no earlier sample to compare with, so it is
                // called once at creation and discarded; real values come from the next call, one
                // tick later.
                try { cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpu.NextValue(); }
                catch { cpu = null; }
            }
            if (disk == null) {
                try { disk = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total"); disk.NextValue(); }
                catch { disk = null; }
            }
            // If the counter is missing or throws, Cpu keeps its -1 default, which Mostrar treats
            // as no data.
            if (cpu != null) { try { l.Cpu = cpu.NextValue(); } catch { } }
            // RAM
            MEMORYSTATUSEX m = new MEMORYSTATUSEX();
            // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
            m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            if (GlobalMemoryStatusEx(ref m)) {
                l.Ram = true;
                l.RamPct = m.dwMemoryLoad;
                // Byte counts are divided by 1024^3; for example, 17,179,869,184 total bytes with
                // 8,589,934,592 available gives 16.0 total, 8.0 used and 8.0 free.
                l.RamUsed = (m.ullTotalPhys - m.ullAvailPhys) / (1024.0 * 1024 * 1024);
                l.RamTot  = m.ullTotalPhys / (1024.0 * 1024 * 1024);
                l.RamFree = m.ullAvailPhys / (1024.0 * 1024 * 1024);
            }
            // GPU
            l.Gpu = GpuSampler.Read();
            // Disco
            if (disk != null) { try { l.Disk = Math.Min(100, disk.NextValue()); } catch { } }
            // Temperatura (nem todo PC expõe)
            l.Temp = LerTemp(out l.SemTemp);
            return l;
        }

        private void Mostrar(Leitura r) {
            if (r.Cpu >= 0) { SetGauge(gCpu, r.Cpu, "#E10600"); }
            if (r.Ram)    { SetGauge(gRam, r.RamPct, "#00D26A");
                            // Used/total and free with one decimal in the current culture, e.g.
                            // "8.0 / 16.0 GB  •  8.0 GB " followed by the L text.
                            ramDetail.Text = r.RamUsed.ToString("0.0") + " / " + r.RamTot.ToString("0.0") +
                                             " GB  •  " + r.RamFree.ToString("0.0") + " GB " + L("livre"); }
            SetGauge(gGpu, r.Gpu, "#00A3E1");
            if (r.Disk >= 0) SetGauge(gDisk, r.Disk, "#B06BFF");
            MostrarTemp(r.Temp, r.SemTemp);
        }

        // Preenche uma barra; fica amarela a partir de 70% e vermelha a partir de 90%.
        private void SetGauge(Gauge g, double pct, string color) {
            // Clamping first keeps both the text and the bar width within 0–100 even if a counter
            // overshoots.
            pct = Math.Max(0, Math.Min(100, pct));
            g.Val.Text = pct.ToString("0") + "%";
            // Checked from the top: 95 gives the red tone, 75 amber, and 50 the gauge's own
            // colour.
            string c = pct >= 90 ? "#FF6B5E" : pct >= 70 ? "#FFB020" : color;
            g.Val.Foreground = B(c);
            g.Bar.Background = B(c);
            // Before the first layout pass ActualWidth is 0, so 760 is used as the full width; a
            // 45% reading on a 600-pixel track gives a 270-pixel bar. The width is recomputed only
            // on the next sample, not on resize.
            double w = g.BarBg.ActualWidth > 0 ? g.BarBg.ActualWidth : 760;
            g.Bar.Width = w * pct / 100.0;
        }

        /// <summary>
        /// Returns NaN with semSensor true for good once the first query found nothing, returns the
        /// cached value within 5 seconds of the last query, and otherwise queries WMI and takes
        /// only the first result. If a later query fails after the sensor was found, it yields NaN,
        /// which MostrarTemp ignores, so the last shown value stays.
        /// </summary>
        private double LerTemp(out bool semSensor) {
            semSensor = false;
            if (tempTried && !tempOk) { semSensor = true; return Double.NaN; }
            if ((DateTime.Now - ultimaTemp).TotalSeconds < 5) return tempCache;  // WMI é lento: ritmo baixo
            // The timestamp is updated before the query, so even a slow or failing query waits 5
            // seconds before the next try.
            ultimaTemp = DateTime.Now;
            double temp = Double.NaN;
            bool achou = false;
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature")) {
                    using (ManagementObjectCollection col = s.Get()) {
                        foreach (ManagementObject o in col) {
                            achou = true;
                            double raw = Convert.ToDouble(o["CurrentTemperature"]);
                            // The raw value is in tenths of a kelvin: for example, 3132 gives
                            // 313.2 K, which becomes 40.05 °C.
                            temp = raw / 10.0 - 273.15;
                            break;
                        }
                    }
                }
            } catch { }
            // Only the first query decides whether a sensor exists; an exception counts as not
            // found because achou stays false.
            if (!tempTried) { tempTried = true; tempOk = achou; }
            if (!tempOk) { semSensor = true; return Double.NaN; }
            tempCache = temp;
            return temp;
        }

        private void MostrarTemp(double c, bool semSensor) {
            if (semSensor) {
                gTemp.Val.Text = L("indisponível");
                gTemp.Val.Foreground = B("#777777");
                gTemp.Bar.Width = 0;
                tempDetail.Text = L("Seu PC não expõe o sensor de temperatura ao Windows. Para ver a temperatura real use o HWiNFO (grátis).");
                return;
            }
            // NaN or non-positive readings leave the gauge as it was, so a failed refresh doesn't
            // blank the last good value.
            if (Double.IsNaN(c) || c <= 0) return;
            // Escala 30–100 °C para a barra.
            double pct = Math.Max(0, Math.Min(100, (c - 30) / 70.0 * 100));
            // On the 30–100 °C scale, 65 °C maps to (65−30)/70×100 = 50% of the bar; 30 or below
            // draws an empty bar and 100 or above a full one.
            gTemp.Val.Text = c.ToString("0") + " °C";
            // Colour follows the temperature itself, not the bar percentage: red from 85 °C, amber
            // from 70 °C, green below 70 °C.
            string col = c >= 85 ? "#FF6B5E" : c >= 70 ? "#FFB020" : "#00D26A";
            gTemp.Val.Foreground = B(col);
            gTemp.Bar.Background = B(col);
            double w = gTemp.BarBg.ActualWidth > 0 ? gTemp.BarBg.ActualWidth : 760;
            gTemp.Bar.Width = w * pct / 100.0;
            tempDetail.Text = L("Zona térmica do Windows (aproximada). Para precisão use o HWiNFO.");
        }

        // --- Atalho global para ligar e desligar o mini-painel de dentro do jogo ---
        private const int HotId = 20038;
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);

        /// <summary>
        /// Hooks the window procedure before registering so WM_HOTKEY reaches HotHook; the hotkey
        /// is tied to this window handle and released when the window closes.
        /// </summary>
        private void RegisterHotkey() {
            IntPtr h = new WindowInteropHelper(Shell.Window).Handle;
            HwndSource src = HwndSource.FromHwnd(h);
            if (src == null) return;
            src.AddHook(HotHook);
            bool ok = RegisterHotKey(h, HotId, 0x4000 | 0x0004 | 0x0002, 0x46);  // NOREPEAT | SHIFT | CTRL, F
            Shell.Window.Closed += delegate { UnregisterHotKey(h, HotId); };
            // Failure is reported only in hotHint; the hook stays installed and the panel button
            // keeps working.
            if (!ok) {
                hotHint.Text = L("O atalho Ctrl+Shift+F já está em uso por outro programa. Use o botão abaixo.");
                hotHint.Foreground = B("#FFB020");
            }
        }

        /// <summary>
        /// Passes fromHotkey true, so this route never shows the administrator dialog; setting
        /// handled marks the message as processed for the HwndSource.
        /// </summary>
        private IntPtr HotHook(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled) {
            if (msg == 0x0312 /*WM_HOTKEY*/ && w.ToInt32() == HotId) {
                ToggleOverlay(true);
                handled = true;
            }
            return IntPtr.Zero;
        }

        // --- Gravador de sessão: resumo do que o PC entregou enquanto você jogava ---
        private static string Clock(int s) {
            // Formats whole seconds as mm:ss, e.g. 125 gives "02:05"; minutes are not capped, so
            // 3725 gives "62:05".
            int m = s / 60;
            return m.ToString("00") + ":" + (s % 60).ToString("00");
        }

        /// <summary>
        /// recorder.Running decides the direction. The handler is removed before being added, so
        /// repeated recordings never attach OnRecTick twice, and starting hides the previous
        /// summary.
        /// </summary>
        private void ToggleRecording() {
            if (!recorder.Running) {
                recorder.Ticked -= OnRecTick;
                recorder.Ticked += OnRecTick;
                recorder.Start();
                recBtn.Content = L("PARAR E VER RESUMO") + "  (00:00)";
                summaryBox.Visibility = Visibility.Collapsed;
                Shell.SetStatus("Gravando... pode ir jogar. Volte aqui e clique em PARAR.");
            } else {
                SessionSummary r = recorder.Stop();
                recBtn.Content = L("GRAVAR DE NOVO");
                ShowSummary(r);
                Shell.SetStatus("Gravação concluída.");
            }
        }

        /// <summary>
        /// Rewrites the button label with the elapsed time from recorder.Seconds each time the
        /// recorder raises Ticked.
        /// </summary>
        private void OnRecTick() {
            recBtn.Content = L("PARAR E VER RESUMO") + "  (" + Clock(recorder.Seconds) + ")";
        }

        /// <summary>
        /// Rebuilds the summary from scratch on each call: a title with the duration and the game
        /// name when one exists, an FPS row only when at least 10 seconds of FPS data exist, a
        /// four-column table, and the verdict line.
        /// </summary>
        private void ShowSummary(SessionSummary r) {
            summaryPanel.Children.Clear();
            summaryPanel.Children.Add(new TextBlock { Text = L("RESUMO DA SESSÃO") + "  ·  " + Clock(r.Seconds) + (String.IsNullOrEmpty(r.Game) ? "" : "  ·  " + r.Game),
                                                      Foreground = B("#E10600"), FontWeight = FontWeights.Bold, FontSize = 11, Tag = "notranslate" });
            if (r.FpsSeconds >= 10) {
                StackPanel fpsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                fpsRow.Children.Add(new TextBlock { Text = r.FpsAvg.ToString("0"), Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.Bold, Tag = "notranslate" });
                fpsRow.Children.Add(new TextBlock { Text = L("FPS médio"), Foreground = B("#AAAAAA"), FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 28, 6), Tag = "notranslate" });
                // Low-FPS colour is red below 30, amber below 60% of the average, otherwise green;
                // an average of 100 with a low of 55 gives amber.
                fpsRow.Children.Add(new TextBlock { Text = r.FpsLow.ToString("0"), Foreground = B(r.FpsLow < 30 ? "#FF5A4F" : r.FpsLow < r.FpsAvg * 0.6 ? "#FFB020" : "#2EE08A"), FontSize = 28, FontWeight = FontWeights.Bold, Tag = "notranslate" });
                fpsRow.Children.Add(new TextBlock { Text = L("FPS nos piores momentos (5% piores segundos)"), Foreground = B("#AAAAAA"), FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 0, 6), Tag = "notranslate" });
                summaryPanel.Children.Add(fpsRow);
            }
            Grid g = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            double[] widths = { -1, 90, 90, 150 };  // -1 = estrela (o rótulo leva o resto)
            foreach (double wd in widths)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = wd < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(wd) });
            string[] head = { "", L("MÉDIA"), L("PICO"), L("TEMPO NO LIMITE") };
            AddRow(g, head, true, null);
            // Each row's last cell is highlighted only past its own threshold: 30% for total CPU,
            // 40% for the busiest core, 50% for GPU (in blue) and 20% for RAM; null keeps normal
            // styling.
            AddRow(g, new string[] { L("Processador (total)"), P(r.CpuAvg), P(r.CpuPeak), P(r.CpuBusy) }, false, r.CpuBusy >= 30 ? "#FF5A4F" : null);
            AddRow(g, new string[] { L("Núcleo mais carregado"), P(r.CoreAvg), P(r.CorePeak), P(r.CoreBusy) }, false, r.CoreBusy >= 40 ? "#FF5A4F" : null);
            AddRow(g, new string[] { L("Placa de vídeo (GPU)"), P(r.GpuAvg), P(r.GpuPeak), P(r.GpuBusy) }, false, r.GpuBusy >= 50 ? "#3DB8F5" : null);
            AddRow(g, new string[] { L("Memória (RAM)"), P(r.RamAvg), P(r.RamPeak), P(r.RamBusy) }, false, r.RamBusy >= 20 ? "#FFB020" : null);
            summaryPanel.Children.Add(g);
            summaryPanel.Children.Add(new TextBlock { Text = r.Verdict ?? "", Foreground = B(r.VerdictColor ?? "#DDDDDD"),
                                                      FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Tag = "notranslate" });
            summaryBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rounds to a whole number and adds a percent sign, e.g. 37.6 gives "38%".
        /// </summary>
        private static string P(double v) { return v.ToString("0") + "%"; }

        /// <summary>
        /// Appends one row below the existing ones; column 0 is left-aligned and the rest
        /// right-aligned, and hot affects only column 3.
        /// </summary>
        private void AddRow(Grid g, string[] cells, bool header, string hot) {
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition());
            for (int i = 0; i < cells.Length; i++) {
                TextBlock tb = new TextBlock { Text = cells[i], FontSize = header ? 10.5 : 12.5,
                    Margin = new Thickness(0, 2, 0, 2), Tag = "notranslate",
                    Foreground = B(header ? "#777777" : i == 3 && hot != null ? hot : i == 0 ? "#DDDDDD" : "#BBBBBB"),
                    FontWeight = header || (i == 3 && hot != null) ? FontWeights.Bold : FontWeights.Normal,
                    HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right };
                Grid.SetRow(tb, row); Grid.SetColumn(tb, i);
                g.Children.Add(tb);
            }
        }

        private void ToggleOverlay() { ToggleOverlay(false); }

        /// <summary>
        /// Opens a MiniOverlay if none exists, otherwise closes it. Resetting overlay and the
        /// button text is left to the Closed handler, so it also happens when the window is closed
        /// by any other route.
        /// </summary>
        private void ToggleOverlay(bool fromHotkey) {
            if (overlay == null) {
                overlay = new MiniOverlay();
                overlay.Closed += delegate { overlay = null; ovBtn.Content = L("LIGAR MINI-PAINEL"); };
                overlay.Show();
                ovBtn.Content = L("DESLIGAR MINI-PAINEL");
                Shell.SetStatus("Mini-painel ligado. Abra o jogo em janela sem borda.");
                // The admin prompt is offered only for a button-driven open, and only when the
                // overlay reports no FPS and the process isn't elevated.
                if (!fromHotkey && !overlay.FpsOk && !FpsCounter.IsAdmin()) {
                    if (Shell.Notice(L("FPS no mini-painel"), L("Para mostrar o FPS, o Windows pede permissão de administrador."),
                                     L("O PrivaFen só escuta os avisos de quadro que o próprio Windows registra (o mesmo método do PresentMon da Intel). Não mexe no jogo. Reabrir como administrador agora?"), true, false, L("Reabrir como admin"))) {
                        try {
                            // Relaunches the same executable through runas, asking for the monitor
                            // tab and the overlay, which OnShow handles through
                            // Program.AutoOverlay. This process shuts down only if Process.Start
                            // didn't throw, as it does when the elevation prompt is declined.
                            string me = Process.GetCurrentProcess().MainModule.FileName;
                            Process.Start(new ProcessStartInfo(me, "-Lang " + ZalnoBex.Lang.Code + " --tab monitor --overlay") { Verb = "runas", UseShellExecute = true });
                            overlay.Close();
                            Application.Current.Shutdown();
                        } catch { Shell.SetStatus("Sem permissão de administrador: o mini-painel segue sem o FPS."); }
                    }
                }
            } else {
                overlay.Close();
                Shell.SetStatus("Mini-painel desligado.");
            }
        }

        /// <summary>
        /// Field order and types mirror the Win32 MEMORYSTATUSEX layout, and Sequential layout
        /// keeps that order for marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        /// <summary>
        /// Defaults act as "no data" markers: Cpu and Disk are -1, Temp is NaN and Ram is false,
        /// while Gpu defaults to 0 and is always displayed.
        /// </summary>
        private class Leitura {
            public double Cpu = -1, Gpu, Disk = -1, Temp = Double.NaN;
            public bool Ram, SemTemp;
            public uint RamPct;
            public double RamUsed, RamTot, RamFree;
        }
    }
}
