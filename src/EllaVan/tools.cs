/*
 * Provides two diagnostic tool panels and two static samplers. BenchTool and LatencyTool each
 * build a WPF grid in their constructor and assign it to View. When their button is clicked, each
 * runs its measurement off the UI thread and posts progress and final results back through
 * Shell.Ui, and a running flag stops a second click from starting an overlapping run. BenchTool
 * times CPU, memory copy and disk throughput and folds them into one weighted score and a verdict
 * text, while LatencyTool times repeated 1 ms sleeps to expose scheduling stalls. GpuSampler sums
 * 3D engine utilization counters that are kept across calls under a lock, and RamSampler reads
 * physical memory load through a kernel32 call.
 */
using System;

using System.Collections.Generic;



using System.Linq;

using System.Windows;

using System.Windows.Controls;


using System.Windows.Media;


using System.Windows.Shapes;

using System.Threading;

using System.Threading.Tasks;

using System.IO;


using System.Net.NetworkInformation;

using System.Management;

using System.Diagnostics;



namespace EllaVan

{
    // ============================================================ BENCH TOOL

    class BenchTool : Tool

    {

        /// <summary>
        /// Controls created by Build and updated later by Start and its UI callbacks, so they must
        /// exist before any run begins.
        /// </summary>
        Button runBtn; TextBlock scoreTb, scoreLabel, verdict, stage;

        /// <summary>
        /// Value cells returned by MetricRow, one per measurement; Start resets each to an ellipsis
        /// when a run begins.
        /// </summary>
        TextBlock vCpu1, vCpuN, vRam, vDisk;

        /// <summary>
        /// running blocks re-entry into Start until the results callback clears it. sink receives
        /// the final values of the CPU and disk loops, which gives that work an observable use.
        /// </summary>
        bool running; static double sink;



        public override string Id { get { return "benchmark"; } }

        public override string Title { get { return "Benchmark"; } }

        /// <summary>
        /// Shorthands that forward to ToolsApp: B builds a brush from a hex color string, and L
        /// passes user-visible strings through ToolsApp.L.
        /// </summary>
        static System.Windows.Media.Brush B(string h) { return ToolsApp.B(h); }

        static string L(string s) { return ToolsApp.L(s); }



        /// <summary>
        /// Shell must be set before Build runs, because Build reads Shell.Res for the button style.
        /// </summary>
        public BenchTool(ToolsApp sh)

        {

            Shell = sh;

            Build();

        }



        /// <summary>
        /// Lays out a fixed 320-pixel left column holding the score card, run button and stage
        /// line, and a star-sized right column holding the four measurement rows and the verdict
        /// box. The fields stored here are the only handles Start uses later.
        /// </summary>
        void Build()

        {

            Grid g = new Grid { Margin = new Thickness(24, 18, 24, 18) };

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });



            StackPanel left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };

            left.Children.Add(Head("PONTUAÇÃO DO PC"));

            left.Children.Add(new TextBlock { Text = L("Mede a força real do processador, da memória e do disco. Feche os outros programas antes de rodar. Leva cerca de 20 segundos."), Foreground = B("#8F8F8F"), FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) });



            Border card = new Border { Background = B("#151515"), CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 16, 18, 16) };
            StackPanel cs = new StackPanel();
            // Tagged notranslate, as are the stage line and the value cells, since these hold
            // numbers and progress text that are set at run time.
            scoreTb = new TextBlock { Text = "—", Foreground = B("#E10600"), FontSize = 46, FontWeight = FontWeights.Bold, Tag = "notranslate" };
            cs.Children.Add(scoreTb);

            scoreLabel = new TextBlock { Text = L("pontos (índice das medições abaixo)"), Foreground = B("#888888"), FontSize = 11.5, Margin = new Thickness(0, -4, 0, 0) };

            cs.Children.Add(scoreLabel);

            card.Child = cs;

            left.Children.Add(card);



            // The initial caption is not passed through L, unlike the captions Start sets later.
            runBtn = new Button { Style = Shell.Res("Btn"), Content = "RODAR BENCHMARK", Margin = new Thickness(0, 14, 0, 0) };

            runBtn.Click += delegate { Start(); };

            left.Children.Add(runBtn);



            stage = new TextBlock { Text = "", Foreground = B("#FFB020"), FontSize = 12, Margin = new Thickness(2, 10, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap, Tag = "notranslate" };

            left.Children.Add(stage);



            Grid.SetColumn(left, 0);

            g.Children.Add(left);



            StackPanel right = new StackPanel();

            right.Children.Add(Head("MEDIÇÕES"));

            Border listBox = new Border { Background = B("#121212"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 6, 16, 8), Margin = new Thickness(0, 8, 0, 0) };
            StackPanel lst = new StackPanel();

            vCpu1 = MetricRow(lst, "Processador — 1 núcleo");

            vCpuN = MetricRow(lst, "Processador — todos os núcleos");

            vRam = MetricRow(lst, "Memória RAM (cópia)");

            vDisk = MetricRow(lst, "Disco (leitura / escrita)");

            listBox.Child = lst;

            right.Children.Add(listBox);



            Border vb = new Border { Background = B("#151515"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 14), Margin = new Thickness(0, 14, 0, 0) };
            StackPanel vs = new StackPanel();

            vs.Children.Add(Head("VEREDITO"));

            verdict = new TextBlock { Text = L("Rode o benchmark para ver o resultado e onde está o gargalo do seu PC."), Foreground = B("#DDDDDD"), FontSize = 13, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

            vs.Children.Add(verdict);

            vb.Child = vs;

            right.Children.Add(vb);



            Grid.SetColumn(right, 1);

            g.Children.Add(right);

            View = g;

        }



        static TextBlock Head(string t) { return new TextBlock { Text = t, Foreground = B("#E10600"), FontWeight = FontWeights.Bold, FontSize = 11 }; }



        /// <summary>
        /// Adds the value cell docked to the right before the label, so the label fills the
        /// remaining width. Returns the value cell so the caller can keep it as a field.
        /// </summary>
        TextBlock MetricRow(Panel parent, string label)

        {

            DockPanel dp = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
            TextBlock val = new TextBlock { Text = "—", Foreground = B("#E6E6E6"), FontWeight = FontWeights.Bold, FontSize = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Tag = "notranslate" };

            DockPanel.SetDock(val, Dock.Right);

            dp.Children.Add(val);

            dp.Children.Add(new TextBlock { Text = L(label), Foreground = B("#CCCCCC"), FontSize = 12.5 });

            parent.Children.Add(dp);

            return val;

        }



        // ---- run

        void Start()

        {

            // The button is also disabled during a run, but this flag is the check that holds
            // until the final UI callback resets it.
            if (running) return;

            running = true;

            runBtn.IsEnabled = false; runBtn.Content = L("RODANDO...");

            scoreTb.Text = "…"; vCpu1.Text = vCpuN.Text = vRam.Text = vDisk.Text = "…";

            verdict.Text = L("Medindo, não mexa no PC...");

            Shell.SetStatus("Rodando benchmark...");



            // The stages run one after another on a thread-pool task, so the CPU, RAM and disk
            // tests never overlap. Timed work is about 2.5 + 2.8 + 1.8 seconds plus the disk pass.
            Task.Run(() =>

            {

                int cores = Environment.ProcessorCount;

                Stage("Testando o processador (1 núcleo)...");

                double c1 = CpuBench(1, 2500);

                Stage("Testando o processador (todos os núcleos)...");

                // The multi-core pass uses one worker per logical processor reported by
                // Environment.ProcessorCount.
                double cn = CpuBench(cores, 2800);

                Stage("Testando a memória RAM...");

                double ram = RamBench(1800);

                Stage("Testando o disco...");

                double diskW, diskR; DiskBench(out diskW, out diskR, 128);

                int sticks, ramMhz; RamInfo(out sticks, out ramMhz);

                // The score uses the faster of the two disk directions, so a failed read (0) still
                // lets the write figure count.
                double dref = Math.Max(diskW, diskR);

                // Weighted sum of the four rates. For example, cn = 800, c1 = 150, ram = 12.0 and
                // dref = 500 give 5600 + 450 + 3000 + 1000 = 10050 points.
                long points = (long)Math.Round(cn * 7 + c1 * 3 + ram * 250 + dref * 2);



                Shell.Ui(delegate()

                {

                    vCpu1.Text = c1.ToString("0") + " Mops";

                    vCpuN.Text = cn.ToString("0") + " Mops (" + cores + L(" núcleos") + ")";

                    // Stick count and the highest reported speed are appended only when WMI
                    // returned at least one module; a zero speed is left out.
                    vRam.Text = ram.ToString("0.0") + " GB/s" + (sticks > 0 ? ("  •  " + sticks + "× " + (ramMhz > 0 ? ramMhz + " MHz" : "")) : "");

                    // Falls back to write-only text when the read pass returned 0, and to the
                    // unavailable label when both rates are 0.
                    vDisk.Text = dref > 0 ? (diskR > 0 ? diskR.ToString("0") + L(" leit / ") + diskW.ToString("0") + L(" escr MB/s") : diskW.ToString("0") + L(" escr MB/s")) : L("indisponível");

                    scoreTb.Text = points.ToString("#,0");

                    // Color bands are 9000 and up, 4500 and up, 2200 and up, and everything lower;
                    // the 10050 from the worked example lands in the top band.
                    scoreTb.Foreground = B(points >= 9000 ? "#00D26A" : (points >= 4500 ? "#9BE36B" : (points >= 2200 ? "#FFB020" : "#FF6B5E")));

                    verdict.Text = Verdict(c1, cn, cores, ram, dref, sticks);

                    verdict.Foreground = B("#DDDDDD");

                    stage.Text = "";

                    runBtn.IsEnabled = true; runBtn.Content = L("RODAR DE NOVO");

                    Shell.SetStatus("Benchmark concluído.");

                    // Cleared only after every result field has been written, which re-enables
                    // Start.
                    running = false;

                });

            });

        }



        /// <summary>
        /// Called from the worker task; the text change is marshalled onto the UI through Shell.Ui.
        /// </summary>
        void Stage(string t)

        {

            Shell.Ui(delegate() { stage.Text = L(t); });

        }



        /// <summary>
        /// Picks one main diagnosis in priority order: disk under 160 MB/s, a single RAM module,
        /// poor multi-core scaling, weak single-core speed, otherwise a balanced message. It then
        /// appends a disk class and a dual-channel note. For example, 8 cores with c1 = 150 and cn
        /// = 200 fail the scaling test (200 &lt; 240) when the disk and RAM checks pass.
        /// </summary>
        static string Verdict(double c1, double cn, int cores, double ram, double disk, int sticks)

        {

            string v;

            if (disk > 0 && disk < 160) v = L("Seu maior gargalo é o DISCO: ele é lento (provável HD mecânico). Trocar por um SSD é o upgrade que mais acelera o PC no dia a dia e no carregamento dos jogos.");

            else if (sticks == 1) v = L("Você está usando só 1 pente de RAM (single-channel). Colocar um 2º pente igual (dual-channel) dá um salto grande de desempenho, principalmente em placa de vídeo integrada.");

            else if (cn < c1 * 1.6 && cores >= 4) v = L("Seu processador tem vários núcleos, mas eles não estão escalando bem (pode ser aquecimento/throttling ou plano de energia). Vale checar a temperatura e usar energia máxima.");

            else if (c1 < 130) v = L("Seu processador é mais fraco por núcleo. Para jogos, mantenha energia no máximo, feche programas de fundo e prefira configurações que aliviem a CPU.");

            else v = L("Seu PC está equilibrado e saudável. Processador, memória e disco estão em bom nível para jogar.");

            // Disk class by MB/s: at least 1500, at least 320, at least 160, otherwise the lowest
            // class. The class is omitted when no disk rate was measured.
            string d = disk > 0 ? (disk >= 1500 ? L(" Disco: SSD NVMe (rápido).") : disk >= 320 ? L(" Disco: SSD SATA (bom).") : disk >= 160 ? L(" Disco: SSD de entrada.") : L(" Disco: HD mecânico (lento).")) : "";

            string r = sticks >= 2 ? L(" RAM: dual-channel (ótimo).") : "";

            return v + d + r;

        }



        /// <summary>
        /// Counts Win32_PhysicalMemory rows as sticks and keeps the largest Speed value. Any WMI
        /// failure leaves both outputs at 0, which Verdict and the RAM text treat as unknown.
        /// </summary>
        static void RamInfo(out int sticks, out int speed)

        {

            sticks = 0; speed = 0;

            try

            {

                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Speed FROM Win32_PhysicalMemory"))

                using (ManagementObjectCollection cs = s.Get())

                    foreach (ManagementObject o in cs)

                    {

                        sticks++;

                        // A conversion failure on one module, such as a missing Speed, is skipped
                        // so that the stick is still counted.
                        try { int sp = Convert.ToInt32(o["Speed"]); if (sp > speed) speed = sp; } catch { }

                    }

            }

            catch { }

        }



        /// <summary>
        /// Each of the threads workers spins a square-root loop in batches of 20000 until its own
        /// stopwatch passes ms, then adds its count to total atomically. The result is millions of
        /// iterations per wall-clock second summed over all workers, so it grows with worker count;
        /// for instance, 300 million iterations over 2.5 s give 120.
        /// </summary>
        static double CpuBench(int threads, int ms)

        {

            long total = 0;

            Stopwatch wall = Stopwatch.StartNew();

            Parallel.For(0, threads, delegate(int idx)

            {

                // Each iteration feeds x from the previous one, so the loop body cannot be
                // skipped. The time check runs only between batches, so a worker can overrun ms by
                // up to one batch.
                long ops = 0; double x = 1.0000001;

                Stopwatch w = Stopwatch.StartNew();

                while (w.ElapsedMilliseconds < ms)

                {

                    for (int i = 0; i < 20000; i++) { x = Math.Sqrt(x * 1.0000003 + 1.0); ops++; }

                }

                Interlocked.Add(ref total, ops);

                // Storing x in the static field makes the result observable; it does not matter
                // which worker's value remains.
                sink = x;

            });

            wall.Stop();

            // Divides by wall time rather than per-worker time, so thread start-up delay counts
            // against the rate.
            return total / wall.Elapsed.TotalSeconds / 1e6;

        }



        /// <summary>
        /// Repeatedly copies a 32 MiB array into a second array for ms milliseconds and counts each
        /// copy as one read plus one write. Returns decimal GB/s, or 0 if allocation or copying
        /// throws.
        /// </summary>
        static double RamBench(int ms)

        {

            try

            {

                int size = 32 * 1024 * 1024;

                byte[] src = new byte[size], dst = new byte[size];

                // Writes one byte in every 4096-byte step so the source pages are touched before
                // the timer starts.
                for (int i = 0; i < size; i += 4096) src[i] = 1;

                long bytes = 0;

                Stopwatch w = Stopwatch.StartNew();

                while (w.ElapsedMilliseconds < ms)

                {

                    Buffer.BlockCopy(src, 0, dst, 0, size);

                    // Counts 2 × 33554432 bytes per copy; for example, 300 copies in 1.8 s give
                    // 20132659200 / 1.8 / 1e9 ≈ 11.2 GB/s.
                    bytes += size * 2L;

                }

                w.Stop();

                return bytes / w.Elapsed.TotalSeconds / 1e9;

            }

            catch { return 0; }

        }



        /// <summary>
        /// Writes mb megabytes in 4 MiB blocks to a temp file with write-through and a final flush,
        /// times the write, then reads the file back and times the read; both rates are mb divided
        /// by seconds. A failure in the write stage leaves both rates at 0, a failure while reading
        /// zeroes only the read rate, and the finally block always tries to delete the file.
        /// </summary>
        static void DiskBench(out double writeMBs, out double readMBs, int mb)

        {

            writeMBs = 0; readMBs = 0;

            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "privafen_bench.tmp");

            try

            {

                const int blockMb = 4;

                byte[] buf = new byte[blockMb * 1024 * 1024];

                // The block is filled with random bytes once and reused for every write.
                new Random().NextBytes(buf);

                // Block count uses integer division; the caller passes 128, which gives 32 blocks.
                int count = mb / blockMb;

                Stopwatch w = Stopwatch.StartNew();

                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, buf.Length, FileOptions.WriteThrough))

                {

                    for (int i = 0; i < count; i++) fs.Write(buf, 0, buf.Length);

                    // Flush(true) also flushes operating-system buffers, so the timing includes
                    // data reaching the device.
                    fs.Flush(true);

                }

                w.Stop();

                writeMBs = mb / w.Elapsed.TotalSeconds;



                try

                {

                    w.Restart();

                    // The read pass reuses the same buffer and file, and the byte total is stored
                    // in sink.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, buf.Length, FileOptions.SequentialScan | (FileOptions)0x20000000))

                    {

                        int n; long tot = 0;

                        while ((n = fs.Read(buf, 0, buf.Length)) > 0) tot += n;

                        sink = tot;

                    }

                    w.Stop();

                    readMBs = mb / w.Elapsed.TotalSeconds;

                }

                catch { readMBs = 0; }

            }

            catch { }

            finally

            {

                // Cleanup errors are swallowed so that a locked or missing file never throws out
                // of the benchmark.
                try { if (File.Exists(path)) File.Delete(path); } catch { }

            }

        }

    }



    // ============================================================ LATENCY TOOL
    //
    // Mede o STUTTERING / JITTER do sistema, nao o ping. Faz um sleep de 1ms
    // em thread de ALTA prioridade, com resolucao timer de 1ms (timeBeginPeriod)
    // e mede o tempo REAL de cada ciclo. Travadas de driver,
    // interrupcoes, DPC, overlays ou software de fundo aparecem como grandes
    // picos aqui, mesmo com FPS alto.

    class LatencyTool : Tool

    {

        /// <summary>
        /// Controls set in Build and filled by the final UI callback of Start.
        /// </summary>
        Button runBtn;

        TextBlock stage, verdict, vBase, vMax, vSpk10, vSpk25;

        /// <summary>
        /// Stays set from the start of a run until its result callback finishes, preventing
        /// overlapping runs.
        /// </summary>
        bool running;



        /// <summary>
        /// Timer resolution calls. Start requests 1 ms before sampling and releases the same value
        /// in a finally block, keeping each begin paired with an end.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]

        static extern uint timeBeginPeriod(uint ms);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]

        static extern uint timeEndPeriod(uint ms);



        public override string Id { get { return "latency"; } }

        public override string Title { get { return "Latência"; } }

        static System.Windows.Media.Brush B(string h) { return ToolsApp.B(h); }

        static string L(string s) { return ToolsApp.L(s); }



        /// <summary>
        /// Shell must be assigned before Build, which reads Shell.Res.
        /// </summary>
        public LatencyTool(ToolsApp sh)

        {

            Shell = sh;

            Build();

        }



        /// <summary>
        /// Same two-column layout as the benchmark panel, except that the verdict box sits in the
        /// left column and each metric row carries a hint line.
        /// </summary>
        void Build()

        {

            Grid g = new Grid { Margin = new Thickness(24, 18, 24, 18) };

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });



            StackPanel left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };

            left.Children.Add(Head("ESTABILIDADE / TRAVADAS (STUTTER)"));

            left.Children.Add(new TextBlock { Text = L("Mede se o Windows está respondendo de forma constante ou travando por microssegundos. Travadas aqui viram engasgos no jogo, mesmo com FPS alto. Não mexa no PC durante o teste."), Foreground = B("#8F8F8F"), FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 14) });



            runBtn = new Button { Style = Shell.Res("Btn"), Content = "TESTAR ESTABILIDADE (~6s)" };

            runBtn.Click += delegate { Start(); };

            left.Children.Add(runBtn);



            stage = new TextBlock { Text = "", Foreground = B("#FFB020"), FontSize = 12, Margin = new Thickness(2, 12, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap, Tag = "notranslate" };

            left.Children.Add(stage);



            Border vb = new Border { Background = B("#151515"), CornerRadius = new CornerRadius(8), Padding = new Thickness(15, 12, 15, 14), Margin = new Thickness(0, 16, 0, 0) };
            StackPanel vs = new StackPanel();

            vs.Children.Add(Head("VEREDITO"));

            verdict = new TextBlock { Text = L("Rode o teste para ver se algo está causando travadas no seu PC."), Foreground = B("#DDDDDD"), FontSize = 13, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

            vs.Children.Add(verdict);

            vb.Child = vs;

            left.Children.Add(vb);



            Grid.SetColumn(left, 0);

            g.Children.Add(left);



            StackPanel right = new StackPanel();

            right.Children.Add(Head("MEDIÇÕES"));

            Border listBox = new Border { Background = B("#121212"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 8, 16, 10), Margin = new Thickness(0, 8, 0, 0) };
            StackPanel lst = new StackPanel();

            vBase = MetricRow(lst, "Resposta normal (base)", "Quanto o sistema demora normalmente para reagir. Menor é melhor.");

            vMax = MetricRow(lst, "Pior travada", "A maior pausa que o sistema deu. É isso que causa o engasgo.");

            vSpk10 = MetricRow(lst, "Travadas acima de 10 ms", "Quantas pausas perceptíveis aconteceram em ~6s.");

            vSpk25 = MetricRow(lst, "Travadas graves (acima de 25 ms)", "Pausas longas o bastante para dar engasgo visível.");

            listBox.Child = lst;

            right.Children.Add(listBox);

            Grid.SetColumn(right, 1);

            g.Children.Add(right);

            View = g;

        }



        static TextBlock Head(string t) { return new TextBlock { Text = t, Foreground = B("#E10600"), FontWeight = FontWeights.Bold, FontSize = 11 }; }



        /// <summary>
        /// Adds two children to parent: the docked label/value row, then a smaller wrapped hint
        /// underneath it. Returns the value cell.
        /// </summary>
        TextBlock MetricRow(Panel parent, string label, string hint)

        {

            DockPanel dp = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
            TextBlock val = new TextBlock { Text = "—", Foreground = B("#E6E6E6"), FontWeight = FontWeights.Bold, FontSize = 15, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Tag = "notranslate" };

            DockPanel.SetDock(val, Dock.Right);

            dp.Children.Add(val);

            dp.Children.Add(new TextBlock { Text = L(label), Foreground = B("#E6E6E6"), FontSize = 13, FontWeight = FontWeights.SemiBold });

            parent.Children.Add(dp);

            parent.Children.Add(new TextBlock { Text = L(hint), Foreground = B("#777777"), FontSize = 10.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

            return val;

        }



        // ---- run

        void Start()

        {

            // Rejects a second start while a measurement thread is still running.
            if (running) return;

            running = true;

            runBtn.IsEnabled = false; runBtn.Content = L("MEDINDO...");

            vBase.Text = vMax.Text = vSpk10.Text = vSpk25.Text = "…";

            verdict.Text = L("Medindo a estabilidade, não mexa no PC...");

            Shell.SetStatus("Medindo a estabilidade do sistema...");



            // Roda em thread de ALTA prioridade.

            Thread th = new Thread(delegate()

            {

                // With 1 ms resolution, Thread.Sleep(1) can wake close to 1 ms; with the coarser
                // default tick every cycle would be longer and the baseline would rise.
                try { timeBeginPeriod(1); } catch { }

                // A capacity of 8000 covers roughly 6000 one-millisecond cycles without the list
                // growing.
                List<double> devs = new List<double>(8000);

                try

                {

                    // Priority is raised inside the worker itself; if that fails, sampling
                    // continues at normal priority.
                    try { Thread.CurrentThread.Priority = ThreadPriority.Highest; } catch { }

                    const double runMs = 6000;

                    Stopwatch sw = Stopwatch.StartNew();

                    // All times are doubles in milliseconds from one Stopwatch; end and the first
                    // progress update, 700 ms in, are both measured from this first reading.
                    double prev = sw.Elapsed.TotalMilliseconds;

                    double end = prev + runMs;

                    double lastUi = prev + 700;

                    while (true)

                    {

                        Thread.Sleep(1);

                        double now = sw.Elapsed.TotalMilliseconds;

                        // Each sample is a full cycle including the 1 ms sleep, so an undisturbed
                        // cycle reads about 1 ms or slightly more, and a 30 ms stall shows up as a
                        // single sample near 30.
                        devs.Add(now - prev);             // duracao real do ciclo

                        prev = now;

                        if (now >= lastUi)

                        {

                            lastUi = now + 700;

                            // Progress percentage from the elapsed fraction, capped at 99 so that
                            // 100 never appears before the results; for example, 4200 ms in gives
                            // 70%.
                            double pc = Math.Min(99, (now - (end - runMs)) / runMs * 100);

                            Shell.Ui(delegate() { stage.Text = L("Medindo...") + " " + pc.ToString("0") + "%"; });

                        }

                        // The sample that crossed end has already been recorded, so the final
                        // cycle is included.
                        if (now >= end) break;

                    }

                }

                finally

                {

                    // Runs in finally so that timer resolution is restored even if sampling
                    // throws.
                    try { timeEndPeriod(1); } catch { }

                }

                // Sorting once gives the median and maximum by index; with 5001 samples, index
                // 2500 is the median and index 5000 is the max. An empty list yields zeros.
                devs.Sort();

                double median = devs.Count > 0 ? devs[devs.Count / 2] : 0;

                double max = devs.Count > 0 ? devs[devs.Count - 1] : 0;

                // Uses strict greater-than, so a cycle of exactly 10 ms is not counted.
                int s10 = devs.Count(d => d > 10);

                int s25 = devs.Count(d => d > 25);



                Shell.Ui(delegate()

                {

                    vBase.Text = median.ToString("0.0") + " ms";

                    // Median colors: up to 2 ms green, up to 5 ms amber, above that red; the max
                    // color uses under 10 and under 25.
                    vBase.Foreground = B(median <= 2 ? "#00D26A" : (median <= 5 ? "#FFB020" : "#FF6B5E"));

                    vMax.Text = max.ToString("0") + " ms";

                    vMax.Foreground = B(max < 10 ? "#00D26A" : (max < 25 ? "#FFB020" : "#FF6B5E"));

                    vSpk10.Text = s10.ToString();

                    vSpk10.Foreground = B(s10 == 0 ? "#00D26A" : (s10 <= 3 ? "#FFB020" : "#FF6B5E"));

                    vSpk25.Text = s25.ToString();

                    vSpk25.Foreground = B(s25 == 0 ? "#00D26A" : "#FF6B5E");

                    verdict.Text = Verdict(median, max, s10, s25);

                    stage.Text = "";

                    runBtn.IsEnabled = true; runBtn.Content = L("TESTAR DE NOVO");

                    Shell.SetStatus("Teste de estabilidade concluído.");

                    running = false;

                });

            });

            // Marked as a background thread so that a run still in progress does not keep the
            // process alive at exit.
            th.IsBackground = true;

            th.Start();

        }



        /// <summary>
        /// Checks the severe case first (any cycle over 25 ms or a max of 40 ms or more), then mild
        /// stutter (more than 3 cycles over 10 ms or a median above 4 ms), otherwise reports a
        /// stable system. For example, median 1.1, max 18, s10 = 2 and s25 = 0 fall through to the
        /// stable message.
        /// </summary>
        static string Verdict(double median, double max, int s10, int s25)

        {

            if (s25 > 0 || max >= 40)

                return L("Algo está causando travadas no seu PC. Costuma ser: driver desatualizado (vídeo, rede, chipset), overlays (Discord, GeForce, Xbox), programas de fundo pesados ou energia em modo economia. Atualize os drivers, feche overlays e use energia máxima — depois teste de novo.");

            if (s10 > 3 || median > 4)

                return L("O sistema tem pequenas travadas. Dá para jogar, mas fechar programas de fundo e ligar o plano de energia máximo deixa mais fluido. Overlays e downloads durante o jogo pioram isso.");

            return L("Sistema estável e responsivo. O Windows está reagindo de forma constante — sem travadas que atrapalhem o jogo. Esse é o cenário ideal.");

        }

    }



    // ============================================================ GPU SAMPLER (counter persistente)

    static class GpuSampler

    {

        /// <summary>
        /// Counters keyed by GPU Engine instance name and kept alive between calls, so that
        /// NextValue always has an earlier sample to compare against; guarded by trava.
        /// </summary>
        static readonly Dictionary<string, PerformanceCounter> counters = new Dictionary<string, PerformanceCounter>();

        /// <summary>
        /// MinValue makes the very first Read perform a rescan.
        /// </summary>
        static DateTime lastScan = DateTime.MinValue;

        static readonly object trava = new object();



        /// <summary>
        /// Callers are serialized on trava because the dictionary and its counters are shared
        /// static state.
        /// </summary>
        public static double Read()

        {

            lock (trava) { return ReadNoLock(); }

        }

        /// <summary>
        /// At most every 5 s, rebuilds the set of 3D engine instances, disposing counters whose
        /// instance has gone and creating counters for new ones. It then sums every current
        /// reading, capped at 100. Any outer failure returns 0.
        /// </summary>
        static double ReadNoLock()

        {

            try

            {

                // re-escaneia as instancias so a cada 5s (instancias de GPU mudam pouco)

                if ((DateTime.Now - lastScan).TotalSeconds > 5)

                {

                    lastScan = DateTime.Now;

                    PerformanceCounterCategory cat = new PerformanceCounterCategory("GPU Engine");

                    HashSet<string> agora = new HashSet<string>();

                    foreach (string inst in cat.GetInstanceNames())

                        if (inst.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0) agora.Add(inst);

                    // remove os que sumiram

                    foreach (string k in new List<string>(counters.Keys))

                        if (!agora.Contains(k)) { counters[k].Dispose(); counters.Remove(k); }

                    // adiciona os novos

                    foreach (string inst in agora)

                    {

                        if (counters.ContainsKey(inst)) continue;

                        try

                        {

                            PerformanceCounter pc = new PerformanceCounter("GPU Engine", "Utilization Percentage", inst);

                            // The first NextValue on a rate counter has no earlier sample, so its
                            // value is discarded here and later reads report real usage.
                            pc.NextValue();

                            counters[inst] = pc;

                        }

                        catch { }

                    }

                }



                // Several 3D instances can be busy at once; for example, 40 + 35 + 30 sums to 105
                // and is reported as 100.
                double soma = 0;

                foreach (PerformanceCounter pc in counters.Values)

                {

                    try { soma += pc.NextValue(); } catch { }

                }

                return Math.Min(100, soma);

            }

            catch { return 0; }

        }

    }



    // ============================================================ RAM SAMPLER

    static class RamSampler

    {

        /// <summary>
        /// Sequential layout keeps the native field order; dwLength must hold the struct size
        /// before the call.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]

        struct MEMORYSTATUSEX

        {

            public uint dwLength, dwMemoryLoad;

            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;

        }



        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]

        static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);



        // retorna true e preenche pct/usedGb/totalGb

        public static bool Read(out double pct, out double usedGb, out double totalGb)

        {

            MEMORYSTATUSEX m = new MEMORYSTATUSEX();

            m.dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MEMORYSTATUSEX));

            pct = 0; usedGb = 0; totalGb = 0;

            // On failure, returns false with all three outputs left at 0.
            if (!GlobalMemoryStatusEx(ref m)) return false;

            pct = m.dwMemoryLoad;

            // Divides by 2^30, so 17179869184 bytes reads as 16.0 GB.
            totalGb = m.ullTotalPhys / 1073741824.0;

            // Used memory is total physical memory minus available physical memory, in the same
            // 2^30 units.
            usedGb = (m.ullTotalPhys - m.ullAvailPhys) / 1073741824.0;

            return true;

        }

    }

}
