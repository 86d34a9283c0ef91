/*
 * Samples system load once per second during a play session and summarises it when stopped. Start
 * clears previous samples, takes a shared FpsCounter reference, creates and primes total and
 * per-core processor counters, primes GpuSampler and starts a DispatcherTimer whose ticks call
 * Sample. Each Sample appends clamped total CPU, busiest-core, GPU and RAM percentages, records
 * the foreground process's FPS when available and raises Ticked. Stop releases the counters and
 * the FpsCounter reference, takes the process with the most FPS samples as the game and fills a
 * SessionSummary with averages, peaks, busy shares and a verdict.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows.Threading;

namespace EllaVan;

/// <summary>
/// Records a play session (~1/s sample of CPU, RAM, GPU and the foreground
/// game's FPS) and turns it into a per-game report: averages, 1% lows, and a
/// plain-language verdict about what limited the game (CPU / GPU / RAM).
/// </summary>
internal class SessionRecorder
{
    private readonly List<PerformanceCounter> cores = new();
    /// <summary>
    /// DispatcherTimer ticks run on the dispatcher of the thread that created this object, so
    /// Sample and Ticked run there.
    /// </summary>
    private readonly DispatcherTimer tick = new() {Interval = TimeSpan.FromMilliseconds(1000)};
    private readonly List<double> sCpu = new(), sCore = new(), sGpu = new(), sRam = new();
    /// <summary>
    /// Holds one FPS sample per second in which that pid was in the foreground and presenting, so
    /// list length counts such seconds.
    /// </summary>
    private readonly Dictionary<int, List<double>> fpsByPid = new();
    private readonly int selfPid = Process.GetCurrentProcess().Id;
    private PerformanceCounter? cpu;
    /// <summary>
    /// Set from Acquire's result; Stop releases the reference only when this is true.
    /// </summary>
    private bool fpsOk;

    private static string L(string s) => ToolsApp.L(s);

    public bool Running { get; private set; }
    /// <summary>
    /// Each tick adds one sCpu entry, so the count equals recorded seconds.
    /// </summary>
    public int Seconds => sCpu.Count;

    public event Action? Ticked;

    public SessionRecorder()
    {
        tick.Tick += (_, _) => Sample();
    }

    public void Start()
    {
        // Lists are cleared at Start rather than Stop, so the data stays available after Stop.
        sCpu.Clear(); sCore.Clear(); sGpu.Clear(); sRam.Clear(); fpsByPid.Clear();
        fpsOk = FpsCounter.Acquire();
        try
        {
            cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first NextValue of a rate counter returns 0, so priming lets the first tick
            // measure a real interval.
            cpu.NextValue(); // primes it
        }
        catch { cpu = null; }
        cores.Clear();
        // A per-core counter that cannot be created is skipped, so cores can be shorter than the
        // processor count.
        for (var i = 0; i < Environment.ProcessorCount; ++i)
            try
            {
                var c = new PerformanceCounter("Processor", "% Processor Time", i.ToString());
                c.NextValue();
                cores.Add(c);
            }
            catch { }
        GpuSampler.Read(); // prime
        Running = true;
        tick.Start();
    }

    private void Sample()
    {
        var c = 0.0;
        // A missing or failing counter records 0 for that second.
        if (cpu != null) try { c = cpu.NextValue(); } catch { }
        var max = 0.0;
        // The highest per-core value stands for the busiest single core.
        foreach (var pc in cores) try { max = Math.Max(max, pc.NextValue()); } catch { }
        RamSampler.Read(out var usedPct, out _, out _);

        // All four series grow by one per tick, keeping them as long as Seconds.
        sCpu.Add(Clamp(c));
        sCore.Add(Clamp(max));
        sGpu.Add(Clamp(GpuSampler.Read()));
        sRam.Add(Clamp(usedPct));

        if (fpsOk)
        {
            var pid = FpsCounter.ForegroundPid();
            // The recorder's own process is skipped so its window is never counted as the game.
            if (pid != selfPid)
            {
                var f = FpsCounter.FpsOf(pid);
                // Seconds without a current FPS reading add nothing.
                if (f is { } v)
                {
                    if (!fpsByPid.TryGetValue(pid, out var list)) fpsByPid[pid] = list = new List<double>();
                    list.Add(v);
                }
            }
        }

        Ticked?.Invoke();
    }

    public SessionSummary Stop()
    {
        tick.Stop();
        Running = false;
        cpu?.Dispose();
        cpu = null;
        foreach (var c in cores) c.Dispose();
        cores.Clear();
        if (fpsOk)
        {
            FpsCounter.Release();
            fpsOk = false;
        }

        // The game is whichever process had FPS for most seconds.
        var best = new List<double>();
        // Only a strictly larger count replaces the leader, so on a tie the pid met first in
        // enumeration stays.
        var bestPid = 0;
        foreach (var kv in fpsByPid)
            if (kv.Value.Count > best.Count) { best = kv.Value; bestPid = kv.Key; }

        var r = new SessionSummary {Seconds = sCpu.Count, FpsSeconds = best.Count};
        if (bestPid != 0)
            try
            {
                // If the process has exited, the lookup throws and Game keeps its default.
                var p = Process.GetProcessById(bestPid);
                r.Game = string.IsNullOrEmpty(p.MainWindowTitle) ? p.ProcessName : p.MainWindowTitle;
            }
            catch { }
        // FPS figures need at least 10 seconds. FpsLow averages the lowest 5%, at least one
        // sample; for example, 200 samples average the 10 lowest.
        if (best.Count >= 10)
        {
            var sorted = new List<double>(best);
            sorted.Sort();
            r.FpsAvg = best.Average();
            var worst = Math.Max(1, sorted.Count / 20);
            r.FpsLow = sorted.Take(worst).Average();
        }

        // Average and Max throw on an empty sequence and Busy would divide by zero, so a session
        // with no ticks returns only the FPS fields.
        if (sCpu.Count == 0) return r;
        r.CpuAvg = sCpu.Average(); r.CpuPeak = sCpu.Max(); r.CpuBusy = Busy(sCpu, 90);
        r.CoreAvg = sCore.Average(); r.CorePeak = sCore.Max(); r.CoreBusy = Busy(sCore, 85);
        r.GpuAvg = sGpu.Average(); r.GpuPeak = sGpu.Max(); r.GpuBusy = Busy(sGpu, 95);
        r.RamAvg = sRam.Average(); r.RamPeak = sRam.Max(); r.RamBusy = Busy(sRam, 90);
        Judge(r);
        return r;
    }

    private static double Clamp(double v) => Math.Max(0, Math.Min(100, v));

    /// <summary>
    /// Gives the percentage of samples at or above limit; for example, 30 of 60 GPU samples at 95
    /// or more give 50, enough for the GPU verdict.
    /// </summary>
    private static double Busy(List<double> s, double limit) =>
        s.Count(v => v >= limit) * 100.0 / s.Count;

    // What limited the game? GPU busy => graphics card; a hot core while the
    // card still had room => one thread couldn't feed the card (CPU per-core).
    private static void Judge(SessionSummary r)
    {
        // Fewer than 30 samples (seconds) yield only a warning verdict and none of the load
        // verdicts.
        if (r.Seconds < 30)
        {
            r.Verdict = L("Gravação curta demais para um veredito confiável. Grave pelo menos 1 minuto jogando de verdade.");
            r.VerdictColor = "#FFB020";
            return;
        }

        var lines = new List<string>();
        // Branches are checked in order, so a GPU busy half the time wins even when the CPU
        // conditions also hold; for example, GpuBusy 30 with CoreBusy 45 selects the processor
        // verdict.
        if (r.GpuBusy >= 50)
        {
            lines.Add(L("Seu jogo ficou limitado pela PLACA DE VÍDEO (ela trabalhou no máximo a maior parte do tempo). O que mais ajuda: baixar resolução, sombras e efeitos, ou ligar FSR/DLSS se o jogo tiver."));
            r.VerdictColor = "#3DB8F5";
        }
        else if (r.CoreBusy >= 40 || r.CpuBusy >= 30 || (r.GpuAvg < 70 && r.CoreAvg >= 60))
        {
            lines.Add(L("Seu jogo ficou limitado pelo PROCESSADOR (o núcleo mais carregado ficou alto enquanto a placa de vídeo tinha folga). O que mais ajuda: fechar programas de fundo, baixar distância de visão e quantidade de NPCs/jogadores, e dar prioridade alta ao jogo no PrivaFen Boost."));
            r.VerdictColor = "#FF5A4F";
        }
        else
        {
            lines.Add(L("Nenhuma peça ficou no limite: o PC teve folga durante a sessão. Se o FPS estava baixo mesmo assim, confira se não há limite de FPS ou V-Sync ligado no jogo."));
            r.VerdictColor = "#2EE08A";
        }
        // The RAM note is appended regardless of the branch above and keeps that branch's colour.
        if (r.RamBusy >= 20)
            lines.Add(L("Além disso, a RAM ficou quase cheia (acima de 90%) em parte da sessão, o que causa travadas. Feche o navegador e outros programas antes de jogar."));
        // Sentences are joined with spaces into one verdict string.
        r.Verdict = string.Join(" ", lines);
    }
}
