namespace EllaVan
{
    // Round-end summary shown after a session recording stops.
    // Pure data — no UI, no process access.
    internal class SessionSummary
    {
        public int Seconds;            // recorded length
        public double CpuAvg, CpuPeak, CoreAvg, CorePeak, GpuAvg, GpuPeak, RamAvg, RamPeak;
        /// <summary>
        /// Each Busy value is a share of samples, so it lies between 0 and 100.
        /// </summary>
        public double CpuBusy, CoreBusy, GpuBusy, RamBusy;   // % of samples over the saturation threshold
        /// <summary>
        /// Can be less than Seconds; FpsAvg and FpsLow cover only these seconds.
        /// </summary>
        public int FpsSeconds;         // seconds with FPS data (game in focus)
        public double FpsAvg, FpsLow;
        public string Game;
        public string Verdict, VerdictColor;
    }
}
