using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace EllaVan.Tests;

// FpsCounter receives frames from ETW's callback; these tests hand it EVENT_RECORD buffers the
// way ETW would, at the 64-bit offsets OnRecord reads.
public class FpsCounterTests
{
    private static readonly Guid Dxgi = new("ca11c036-0102-4a2d-a6ad-f03cfed5d3c9");
    private static readonly Guid D3D9 = new("783aca0a-790e-4d7f-8451-aa850511c6b9");
    private static readonly long Freq = Stopwatch.Frequency;
    private static readonly MethodInfo OnRecord =
        typeof(FpsCounter).GetMethod("OnRecord", BindingFlags.NonPublic | BindingFlags.Static)!;

    private static void Record(Guid provider, short id, int pid, long timestamp)
    {
        var rec = Marshal.AllocHGlobal(64);
        try
        {
            for (var i = 0; i < 64; i++) Marshal.WriteByte(rec, i, 0);
            Marshal.WriteInt32(rec, 12, pid);
            Marshal.WriteInt64(rec, 16, timestamp);
            Marshal.StructureToPtr(provider, rec + 24, false);
            Marshal.WriteInt16(rec, 40, id);
            OnRecord.Invoke(null, new object[] { rec });
        }
        finally { Marshal.FreeHGlobal(rec); }
    }

    // Presents one frame per entry of frameMs (milliseconds since the previous frame), the last
    // one endingAgo seconds before now.
    private static void Present(Guid provider, short id, int pid, IList<double> frameMs, double endingAgo = 0)
    {
        var ts = Stopwatch.GetTimestamp() - (long)(endingAgo * Freq) - (long)(frameMs.Sum() / 1000 * Freq);
        Record(provider, id, pid, ts);
        foreach (var ms in frameMs)
        {
            ts += (long)(ms / 1000 * Freq);
            Record(provider, id, pid, ts);
        }
    }

    [Fact]
    public void PresentStopsGiveFpsOnePercentLowAndTheBusiestFirst()
    {
        // 4 s at 10 ms a frame, with four 40 ms hitches early on: the 1% low averages those four.
        var frames = Enumerable.Repeat(10.0, 400).ToList();
        foreach (var i in new[] { 20, 60, 100, 140 }) frames[i] = 40;
        Present(Dxgi, 42, 4242, frames);
        Present(Dxgi, 42, 4343, Enumerable.Repeat(20.0, 75).ToList());

        Assert.Equal(100, FpsCounter.FpsOf(4242)!.Value, 0);
        Assert.True(FpsCounter.Stats(4242, out var fps, out var low1, out var recentMs));
        Assert.Equal(100, fps, 0);
        Assert.Equal(25, low1, 0);
        Assert.Equal(120, recentMs.Length);
        Assert.All(recentMs, ms => Assert.Equal(10, ms, 1));

        var top = FpsCounter.Top().Where(kv => kv.Key == 4242 || kv.Key == 4343).Select(kv => kv.Key);
        Assert.Equal(new[] { 4242, 4343 }, top);
    }

    [Fact]
    public void OtherEventsAndStalePidsAreNotCounted()
    {
        var steady = Enumerable.Repeat(10.0, 50).ToList();
        Present(Dxgi, 41, 5151, steady);
        Present(Dxgi, 1, 5151, steady);
        Present(D3D9, 42, 5151, steady);
        Present(Guid.NewGuid(), 42, 5151, steady);
        Assert.Null(FpsCounter.FpsOf(5151));
        Assert.False(FpsCounter.Stats(5151, out _, out _, out _));

        // D3D9's present-stats end (id 1) is a frame too.
        Present(D3D9, 1, 5252, steady);
        Assert.Equal(100, FpsCounter.FpsOf(5252)!.Value, 0);

        // Last frame 3 s ago: past the 2.5 s stale guard.
        Present(Dxgi, 42, 5353, steady, endingAgo: 3);
        Assert.False(FpsCounter.Stats(5353, out _, out _, out _));
        Assert.Null(FpsCounter.FpsOf(5353));
    }
}
