// The CalsaVia process.
using CalsaVia.Bridge;
using System.Threading;

namespace CalsaVia
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Join request parsed from the launch arguments; MainWindow consumes it once, after its
        /// first AC scan.
        /// </summary>
        public static Protocol.JoinArgs? PendingJoin;
        public static bool ProtocolRegistered;
        private static Mutex? _single;
#pragma warning disable CA1416
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Takes ownership of a named mutex; created is false when another process already
            // holds that name. The static field keeps the reference for as long as this process
            // runs.
            _single = new Mutex(true, "CalsaVia_Single", out bool created);
            if (!created)
            {
                System.Windows.MessageBox.Show("CalsaVia is already running - use that window.",
                    "IxvaZa", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Shutdown();
                // Returning here means the second instance never registers the protocol or parses
                // arguments.
                return;
            }
            ProtocolRegistered = Protocol.Register();
            PendingJoin = Protocol.ParseJoin(e.Args);
            base.OnStartup(e);
        }
#pragma warning restore CA1416
    }
}
