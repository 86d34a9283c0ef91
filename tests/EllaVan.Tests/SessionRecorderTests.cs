/*
 * Stopping a fresh SessionRecorder with no samples must give zero seconds, zero FPS seconds and no
 * verdict.
 */
using Xunit;

namespace EllaVan.Tests;

public class SessionRecorderTests
{
    [Fact]
    public void StopWithoutSamplesGivesAnEmptySummary()
    {
        var r = new SessionRecorder().Stop();
        Assert.Equal(0, r.Seconds);
        Assert.Equal(0, r.FpsSeconds);
        Assert.Null(r.Verdict);
    }
}
