// The whole UI: WebView2 hosting ui/index.html, and the two-way bridge.
//
// Page events (progress reports during a command) go out as their own messages alongside the command's reply.
using CalsaVia.Bridge;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace CalsaVia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Empty until a scanAc finds an install, and left empty when a scan finds none. An empty
        /// value is how probeServers tells that no install is known.
        /// </summary>
        private string _acRoot = "";
        /// <summary>
        /// Set only by scanAc and passed through to JoinGame.Join.
        /// </summary>
        private bool _cspOk;   // the detected AC install reports a CSP version

        public MainWindow()
        {
            InitializeComponent();      // WPF-generated; loads MainWindow.xaml
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Any failure to create the WebView2 environment closes the window, so nothing after the
        /// try block runs without a CoreWebView2.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // User-data folder must be writable; put it under LocalAppData (works regardless of install dir privilege)
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                           "CalsaVia", "WebView2");
            // WebView2 runtime missing or broken: name the problem and install path instead of dying silently at launch.
            try
            {
                // A null browser folder makes WebView2 use the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await Web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The WebView2 runtime is missing or broken, so the launcher UI cannot start.\n\n" +
                    "Install 'WebView2 Runtime (Evergreen)' from Microsoft, then reopen.\n\n" + ex.Message,
                    "IxvaZa", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }
            Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The handler is attached before navigation, so messages the page posts while loading
            // are not missed.
            Web.CoreWebView2.WebMessageReceived += OnMessage;

            // Navigate to the page embedded as a resource
            var asm = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource exactly; the null-forgiving operator
            // assumes it is present.
            var stream = asm.GetManifestResourceStream("CalsaVia.ui.index.html")!;
            using var reader = new StreamReader(stream);
            Web.CoreWebView2.NavigateToString(reader.ReadToEnd());
        }

        private string PlayerName()
        {
            string n = Config.Load().PlayerName;
            // A blank or whitespace-only configured name falls back to the Windows user name;
            // otherwise the name is trimmed, so "  Driver1 " becomes "Driver1".
            return string.IsNullOrWhiteSpace(n) ? Environment.UserName : n.Trim();
        }

        // The page's WebMessage handler: one message per command, the reply goes back as a page message.
        private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Filled while the JSON is parsed, then read by the switch. s holds the ip for join,
            // the path for setAcRoot, or the name for setName.
            string s = "";
            string car = "", track = "";
            int udp = 0, http = 0;
            // Each report goes through the Dispatcher, so Send touches the WebView on the UI
            // thread whichever thread reports. Each report carries car so the page can match it to
            // its install.
            void Progress(int pct, string phase)
                => Dispatcher.Invoke(() => Send(new { kind = "progress", car, percent = pct, phase }));
            try            // an escaped exception would just kill this handler: the reply would vanish silently
            {
                string cmd;
                // The document is disposed before the switch awaits anything, so every value a
                // command needs is copied into locals first. A missing required property throws,
                // and the catch below reports it as an error.
                using (var doc = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    var msg = doc.RootElement;
                    cmd = msg.GetProperty("cmd").GetString() ?? "";
                    if (cmd == "join")
                    {
                        s = msg.GetProperty("ip").GetString() ?? "";
                        udp = msg.GetProperty("udp").GetInt32();
                        http = msg.GetProperty("http").GetInt32();
                        car = msg.GetProperty("car").GetString() ?? "";
                        // Only track is optional for join; when it is absent it becomes an empty
                        // string.
                        track = msg.TryGetProperty("track", out var tk) ? (tk.GetString() ?? "") : "";
                    }
                    else if (cmd == "setAcRoot") s = msg.GetProperty("path").GetString() ?? "";
                    else if (cmd == "setName") s = msg.GetProperty("name").GetString() ?? "";
                    else if (cmd == "contentInstall") car = msg.GetProperty("car").GetString() ?? "";
                }
                // An unrecognised cmd matches no case and gets no reply.
                switch (cmd)
                {
                    case "getSettings":
                    {
                        var cfg = Config.Load();
                        // The protocol flag reports the result of registration at startup, not a
                        // fresh check.
                        Send(new { kind = "settings", acRoot = cfg.AcRootOverride, playerName = cfg.PlayerName, protocol = App.ProtocolRegistered });
                        break;
                    }
                    case "setAcRoot":
                    {
                        var cfg = Config.Load();
                        // The value is stored as sent, so an empty path is saved as empty.
                        cfg.AcRootOverride = s;
                        cfg.Save();
                        Send(new { kind = "settingsSaved" });
                        break;
                    }
                    case "setName":
                    {
                        var cfg = Config.Load();
                        cfg.PlayerName = s;
                        cfg.Save();
                        Send(new { kind = "settingsSaved" });
                        break;
                    }
                    case "scanAc":
                        // Rescanning is the only way _acRoot and _cspOk change; later commands use
                        // whatever the last scan stored.
                        var r = AcInstall.Detect();
                        _acRoot = r.Found ? r.Root : "";
                        _cspOk = r.Found && !string.IsNullOrEmpty(r.CspVersion);
                        Send(new { kind = "acScan", found = r.Found, root = r.Root, carCount = r.CarCount,
                            ixvaZaCars = r.IxvaZaCars, trackCount = r.TrackCount, note = r.Note, cspVersion = r.CspVersion });
                        // A pending join from the launch arguments waits for this scan because it
                        // needs _acRoot. It is cleared before use, so later scans never repeat it,
                        // even when this attempt fails.
                        if (App.PendingJoin != null)
                        {
                            var pj = App.PendingJoin;
                            App.PendingJoin = null;
                            if (!r.Found)
                                Send(new { kind = "joined", ok = false, message = "AC install not found - set it in Settings, then click the link again" });
                            else if (string.IsNullOrEmpty(pj.Car))
                                Send(new { kind = "browse" });
                            else
                            {
                                // When the link gave no track, it is asked for from the server's
                                // HTTP port.
                                string autoTrack = string.IsNullOrEmpty(pj.Track) ? await Servers.FetchTrack(pj.Ip, pj.Http) : pj.Track;
                                var jr2 = JoinGame.Join(_acRoot, pj.Ip, pj.Udp, pj.Http, pj.Car, autoTrack, PlayerName(), _cspOk);
                                Send(new { kind = "joined", ok = jr2.Ok, message = jr2.Message });
                            }
                        }
                        break;
                    case "probeServers":
                        var servers = await Servers.ProbeAll();
                        // One round trip: probe results + manifest ids, each car gets its state per row.
                        var dlIds = await ContentSync.ManifestIds();
                        var rows = servers.Select(v => {
                            // Tracks are resolved only when a root is known; otherwise the row
                            // gets canJoin false and an empty skin. The third value is discarded.
                            var (canJoin, skin, _) = _acRoot.Length > 0 ? JoinGame.ResolveTrack(_acRoot, v.Track) : (false, "", "");
                            return new {
                                key = v.Key, ip = v.Ip, http = v.Http, udp = v.Udp, name = v.Name,
                                track = v.Track, clients = v.Clients, maxClients = v.MaxClients, cars = v.Cars,
                                state = v.Cars.Select(c => _acRoot.Length > 0 && Directory.Exists(Path.Combine(_acRoot, "content", "cars", c)) ? "installed" : (dlIds.Contains(c) ? "get" : "na")).ToArray(),
                                canJoin,
                                skin
                            };
                        }).ToList();
                        Send(new { kind = "servers", list = rows });
                        break;
                    case "join":
                        // This uses whatever _acRoot and _cspOk the last scan left, which may be
                        // empty and false if no scan has run.
                        var jr = JoinGame.Join(_acRoot, s, udp, http, car, track, PlayerName(), _cspOk);
                        Send(new { kind = "joined", ok = jr.Ok, message = jr.Message });
                        break;
                    case "contentStatus":
                        var cs = await ContentSync.Status(_acRoot);
                        Send(new { kind = "content", amOk = cs.AmOk, amMessage = cs.AmMessage, cars = cs.Cars });
                        break;
                    case "contentInstall":
                        // Progress messages stream to the page during the install; the "installed"
                        // reply follows once it finishes.
                        var ir = await ContentSync.Install(_acRoot, car, Progress);
                        Send(new { kind = "installed", ok = ir.Ok, message = ir.Message, car });
                        break;
                    case "genManifest":
                        // Task.Run keeps the manifest generation off the UI thread, so the window
                        // stays responsive while it runs.
                        var gm = await Task.Run(() => Manifest.Generate(_acRoot));
                        Send(new { kind = "manifest", ok = gm.Ok, message = gm.Message, cars = gm.Cars, files = gm.Files, totalMb = gm.TotalMb, outPath = gm.OutPath });
                        break;
                    case "minimize":
                        WindowState = WindowState.Minimized;
                        break;
                    case "close":
                        Close();
                        break;
                }
            }
            catch (Exception ex) { Send(new { kind = "error", message = ex.Message }); }
        }

        // Posts a payload to the page as JSON.
        private void Send(object payload)
        {
            // The anonymous objects' property names are serialised as declared, so the page
            // receives kind, ok and the other fields exactly as written.
            Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
    }
}
