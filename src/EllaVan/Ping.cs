/*
 * Data holders for a ping target (name, host, custom flag) and its ping counts and timing
 * statistics.
 */
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalnoBex;

namespace EllaVan
{
    class Target
    {
        public string Name, Host;
        public bool Custom;
    }

    class PingStats
    {
        public int Sent, Recv;
        public bool Ok { get { return Recv > 0; } }
        /// <summary>
        /// Percent of sent pings without a reply, e.g. Sent=4, Recv=3 gives 25; zero sent gives 0.
        /// </summary>
        public double Loss { get { return Sent == 0 ? 0 : (Sent - Recv) * 100.0 / Sent; } }
        public double Min, Avg, Max, Jitter;
        public bool Tcp;
    }
}
