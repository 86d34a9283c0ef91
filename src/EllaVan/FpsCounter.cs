/*
 * Measures per-process frame rates by running a real-time ETW session that receives
 * present-completion events from the DXGI and D3D9 providers. Start creates the session, enables
 * both providers, opens it for real-time reading and runs the blocking ProcessTrace loop on a
 * background thread, which calls OnRecord for each event. OnRecord keeps, per process id, a queue
 * of the last ten seconds of present timestamps in performance-counter ticks, guarded by a shared
 * lock. FpsOf, Stats and Top read those queues. Acquire and Release count references so several
 * callers share one Start, and the last Release calls Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace EllaVan;

/// <summary>
/// Real-time FPS via ETW present events.
///
/// We listen to the two providers that log every presented frame for
/// fullscreen / borderless-fullscreen games: DXGI (DX10/11/12 swap
/// chains) and D3D9. stdcall so ETW's PEventRecordCallback cast works.
/// </summary>
internal static class FpsCounter
{
    /// <summary>
    /// Fixed name, so a session left running by an earlier process can be found and stopped by name
    /// in Start.
    /// </summary>
    private const string SessionName = "PrivaFen-FPS";
    /// <summary>
    /// These are compared against the event header in OnRecord and passed by ref to EnableTraceEx2,
    /// which a static readonly field would not allow outside the static constructor.
    /// </summary>
    private static Guid DXGI = new("ca11c036-0102-4a2d-a6ad-f03cfed5d3c9");
    private static Guid D3D9 = new("783aca0a-790e-4d7f-8451-aa850511c6b9");

    /// <summary>
    /// Native signature of the per-event callback; ETW passes a pointer to the EVENT_RECORD.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RecordCb(IntPtr rec);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint StartTraceW(out ulong handle, string name, IntPtr props);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong handle, string? name, IntPtr props, uint code);
    [DllImport("advapi32.dll")]
    private static extern uint EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level, ulong any, ulong all, uint timeout, IntPtr param);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern ulong OpenTraceW(IntPtr logfile);
    [DllImport("advapi32.dll")]
    private static extern uint ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
    [DllImport("advapi32.dll")]
    private static extern uint CloseTrace(ulong handle);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    // state
    public static bool Running { get; private set; }
    public static uint LastError { get; private set; }

    /// <summary>
    /// Holds the delegate whose function pointer is written into the logfile block, keeping it
    /// reachable so the GC cannot collect it while native code still calls it.
    /// </summary>
    private static RecordCb? cb;
    /// <summary>
    /// session is the controller handle from StartTraceW and trace the consumer handle from
    /// OpenTraceW; Stop resets both to 0.
    /// </summary>
    private static ulong session, trace;
    /// <summary>
    /// Unmanaged buffers owned by this class from Start until Stop frees them.
    /// </summary>
    private static IntPtr props, logfile, namePtr;
    private static Thread? worker;

    // pid -> recent frame timestamps (QueryPerformanceCounter ticks)
    private static readonly object gate = new();
    /// <summary>
    /// Per-pid present timestamps in arrival order, each queue trimmed to the last 10 s by
    /// OnRecord; entries are removed only when FpsOf finds a process stale.
    /// </summary>
    private static readonly Dictionary<int, Queue<long>> frames = new();
    /// <summary>
    /// Ticks per second, used to turn QPC timestamp differences into seconds and milliseconds.
    /// </summary>
    private static readonly long Freq = Stopwatch.Frequency;

    public static bool Start()
    {
        // Calling Start again while running succeeds without doing anything.
        if (Running) return true;
        if (IntPtr.Size != 8) { LastError = 50; return false; } // ETW in-proc callback needs 64-bit

        // The properties block is followed by 256 bytes where ETW writes the logger name, at the
        // LoggerNameOffset that Fill sets.
        var structSize = 120;                       // EVENT_TRACE_PROPERTIES
        var total = structSize + 256;               // + log file name buffer
        props = Marshal.AllocHGlobal(total);
        Fill(props, total, structSize);

        var rc = StartTraceW(out session, SessionName, props);
        // For a leftover session, it is stopped by name with handle 0 and the start is retried
        // once; the buffer is refilled before each call because ETW writes results back into it.
        if (rc == 183u) // already exists (crashed previous run) -> reclaim it
        {
            Fill(props, total, structSize);
            ControlTraceW(0, SessionName, props, 1 /*STOP*/);
            Fill(props, total, structSize);
            rc = StartTraceW(out session, SessionName, props);
        }
        // On failure the ETW status goes to LastError, and props is the only buffer allocated so
        // far.
        if (rc != 0)
        {
            LastError = rc;
            Marshal.FreeHGlobal(props);
            props = IntPtr.Zero;
            return false;
        }

        // Both providers are enabled at level 5 with every MatchAnyKeyword bit set, so events
        // under all of their keywords reach the session.
        EnableTraceEx2(session, ref DXGI, 1 /*ENABLE*/, 5 /*VERBOSE*/, ulong.MaxValue, 0, 0, IntPtr.Zero);
        EnableTraceEx2(session, ref D3D9, 1, 5, ulong.MaxValue, 0, 0, IntPtr.Zero);

        // EVENT_TRACE_LOGFILEW (x64): LoggerName@8, ProcessTraceMode@28, EventRecordCallback@424.
        const int PROCESS_TRACE_MODE_REAL_TIME = 0x100;
        const int PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;
        // Raw mode keeps TimeStamp in the session's clock (QPC) instead of converting it to system time.
        const int PROCESS_TRACE_MODE_RAW_TIMESTAMP = 0x1000;
        // AllocHGlobal does not zero memory, so the whole 448-byte logfile structure is cleared
        // before the three fields are set; every other field stays zero.
        logfile = Marshal.AllocHGlobal(448);
        for (var i = 0; i < 448; i++) Marshal.WriteByte(logfile, i, 0);
        // Unicode copy of the session name that LoggerName points at; it stays allocated until
        // Stop.
        namePtr = Marshal.StringToHGlobalUni(SessionName);
        Marshal.WriteIntPtr(logfile, 8, namePtr);
        Marshal.WriteInt32(logfile, 28, PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD | PROCESS_TRACE_MODE_RAW_TIMESTAMP);
        cb = OnRecord;
        // OnRecord's native pointer is stored at the callback offset, so ProcessTrace invokes it
        // for each event.
        Marshal.WriteIntPtr(logfile, 424, Marshal.GetFunctionPointerForDelegate(cb));

        trace = OpenTraceW(logfile);
        // ulong.MaxValue is the invalid trace handle; Stop then ends the already started session
        // and frees the buffers.
        if (trace == ulong.MaxValue)
        {
            LastError = (uint)Marshal.GetLastWin32Error();
            Stop();
            return false;
        }
        // Running is set before the worker starts. ProcessTrace blocks on that thread until the
        // session is stopped or the trace is closed, and any exception there is swallowed.
        Running = true;
        worker = new Thread(() => { try { ProcessTrace(new[] { trace }, 1, IntPtr.Zero, IntPtr.Zero); } catch { } })
        { IsBackground = true, Name = SessionName };
        worker.Start();
        return true;
    }

    /// <summary>
    /// Rebuilds the EVENT_TRACE_PROPERTIES header from scratch by zeroing the whole buffer, then
    /// writing the total size at offset 0 and the fields below. It runs before every StartTraceW or
    /// ControlTraceW because those calls overwrite the block.
    /// </summary>
    private static void Fill(IntPtr p, int total, int structSize)
    {
        for (var i = 0; i < total; i++) Marshal.WriteByte(p, i, 0);
        Marshal.WriteInt32(p, 0, total);
        Marshal.WriteInt32(p, 40, 1);                // Wnode.ClientContext: QPC timestamps
        Marshal.WriteInt32(p, 44, 0x00020000 /*Wnode.Flags: WNODE_FLAG_TRACED_GUID*/);
        Marshal.WriteInt32(p, 64, 256);              // LogFileMode: EVENT_TRACE_REAL_TIME_MODE
        Marshal.WriteInt32(p, 68, 1);                // FlushTimer: 1 s
        Marshal.WriteInt32(p, 116, structSize);      // LoggerNameOffset
    }

    /// <summary>
    /// Runs on the worker thread for every event from both providers; only present-completion
    /// events are kept, and their timestamp is appended to the sending process's queue.
    /// </summary>
    private static void OnRecord(IntPtr rec)
    {
        // Exceptions are swallowed so none escapes into the native caller.
        try
        {
            var id = Marshal.ReadInt16(rec, 40);    // EVENT_RECORD.EventHeader.Id
            var prov = (Guid)Marshal.PtrToStructure(rec + 24, typeof(Guid))!; // .ProviderId
            // DXGI Present_Stop (42), D3D9 EVENT_D3D9PRESENTSTATS_END (1)
            var isStop = (prov == DXGI && id == 42) || (prov == D3D9 && id == 1);
            if (!isStop) return;
            var pid = Marshal.ReadInt32(rec, 12);  // .ProcessId
            var ts = Marshal.ReadInt64(rec, 16);   // .TimeStamp (already QPC ticks)
            lock (gate)
            {
                if (!frames.TryGetValue(pid, out var q)) frames[pid] = q = new Queue<long>();
                // After each enqueue, timestamps more than 10 s older than the new one are dropped
                // from the front; at 60 fps that leaves about 600 entries.
                q.Enqueue(ts);
                while (q.Count > 0 && q.Peek() < ts - 10 * Freq) q.Dequeue();
            }
        }
        catch { }
    }

    /// <summary>Frames per second over the last second for an in-flight process (null if not presenting).</summary>
    public static double? FpsOf(int pid)
    {
        lock (gate)
        {
            // At least two timestamps are needed to form one interval.
            if (!frames.TryGetValue(pid, out var q) || q.Count < 2) return null;
            long last = 0, firstInWindow = 0;
            // Queue has no direct tail access, so the loop walks it to find the newest timestamp.
            foreach (var t in q) last = t;
            // Stale guard: 2.5s without a frame means the process stopped presenting.
            if (Stopwatch.GetTimestamp() - last > Freq * 25 / 10) { frames.Remove(pid); return null; }
            // n counts timestamps within one second of the newest, and the first one counted marks
            // the start of the window.
            var n = 0;
            foreach (var t in q)
                if (t >= last - Freq) { if (n == 0) firstInWindow = t; n++; }
            if (n < 2 || last <= firstInWindow) return null;
            // n timestamps span n-1 intervals; for example, 61 frames whose first and last are
            // exactly Freq ticks apart give 60 * Freq / Freq = 60 fps.
            return (n - 1) * (double)Freq / (last - firstInWindow);
        }
    }

    /// <summary>
    /// Instant FPS + 1% low + a short frametime history (ms). false = not rendering.
    /// </summary>
    public static bool Stats(int pid, out double fps, out double low1, out double[] recentMs)
    {
        // Outputs are set first, so every false return leaves fps and low1 at 0 and recentMs null.
        fps = 0; low1 = 0; recentMs = null!;
        long[] ts;
        lock (gate)
        {
            // Three timestamps give at least two frame intervals; the queue is copied under the
            // lock so the rest of the work uses a private snapshot.
            if (!frames.TryGetValue(pid, out var q) || q.Count < 3) return false;
            ts = q.ToArray();
        }
        var last = ts[ts.Length - 1];
        if (Stopwatch.GetTimestamp() - last > Freq * 25 / 10) return false;
        // FpsOf takes the lock again and reads the live queue, so fps can include frames that
        // arrived after the snapshot.
        var one = FpsOf(pid);
        if (one == null) return false;
        fps = one.Value;
        var ms = new double[ts.Length - 1];
        // Entry i-1 is the time between presents i-1 and i, in milliseconds.
        for (var i = 1; i < ts.Length; i++) ms[i - 1] = (ts[i] - ts[i - 1]) * 1000.0 / Freq;
        var n = Math.Min(120, ms.Length); // small fixed-size handoff to the UI
        recentMs = new double[n];
        // recentMs holds the newest n intervals, oldest first.
        Array.Copy(ms, ms.Length - n, recentMs, 0, n);
        var span = (double)(last - ts[0]) / Freq;
        // The 1% low is computed only with at least 3 s of history and 30 intervals; otherwise
        // low1 stays 0.
        if (span >= 3 && ms.Length >= 30)
        {
            var s = (double[])ms.Clone();
            Array.Sort(s);
            // k is 1% of the intervals, at least one. The k largest frame times are averaged and
            // turned into FPS; for example, 600 intervals give k = 6, and an average of 25 ms
            // gives 40.
            var k = Math.Max(1, s.Length / 100);
            double sum = 0;
            for (var i = s.Length - k; i < s.Length; ++i) sum += s[i];
            low1 = 1000.0 / (sum / k);
        }
        return true;
    }

    /// <summary>Processes currently presenting, highest FPS first.</summary>
    public static List<KeyValuePair<int, double>> Top()
    {
        List<int> pids;
        // Keys are copied under the lock because FpsOf may remove stale entries while the loop
        // runs.
        lock (gate) pids = new List<int>(frames.Keys);
        var list = new List<KeyValuePair<int, double>>();
        // Processes for which FpsOf returns null are left out, and stale ones are pruned by that
        // call.
        foreach (var pid in pids)
            if (FpsOf(pid) is { } f) list.Add(new(pid, f));
        // Highest FPS first.
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        return list;
    }

    public static void Stop()
    {
        // This also runs after a failed Start, so each resource is released only if it was
        // allocated.
        Running = false;
        try
        {
            // The properties buffer is refilled because the stop call writes back into it;
            // stopping the session and closing the trace make ProcessTrace return.
            if (props != IntPtr.Zero) { Fill(props, 120 + 256, 120); ControlTraceW(session, null, props, 1 /*STOP*/); }
            if (trace != 0 && trace != ulong.MaxValue) CloseTrace(trace);
        }
        catch { }
        // The worker is joined for at most 2 s before the logfile and name buffers the trace was
        // opened with are freed.
        if (worker != null) { worker.Join(2000); worker = null; } // OpenTrace holds the cb
        if (props != IntPtr.Zero) { Marshal.FreeHGlobal(props); props = IntPtr.Zero; }
        if (logfile != IntPtr.Zero) { Marshal.FreeHGlobal(logfile); logfile = IntPtr.Zero; }
        if (namePtr != IntPtr.Zero) { Marshal.FreeHGlobal(namePtr); namePtr = IntPtr.Zero; }
        trace = 0;
        session = 0;
    }

    /// <summary>Share the trace session between users.</summary>
    private static int refs;
    /// <summary>
    /// The first Acquire starts the session; if that fails, refs stays 0 so the next Acquire tries
    /// again.
    /// </summary>
    public static bool Acquire()
    {
        if (refs == 0 && !Start()) return false;
        refs++;
        return true;
    }
    /// <summary>
    /// Release calls at zero are ignored; the Release that brings the count to zero stops the
    /// session.
    /// </summary>
    public static void Release() { if (refs > 0 && --refs == 0) Stop(); }

    /// <summary>
    /// Returns the id of the process that owns the foreground window, which callers use to pick
    /// whose FPS to read.
    /// </summary>
    public static int ForegroundPid()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        return (int)pid;
    }

    public static bool IsAdmin()
    {
        // Any failure while querying the token is reported as not an administrator.
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }
}
