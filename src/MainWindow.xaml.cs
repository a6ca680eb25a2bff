/*
 * Hosts the chat page in a WebView2 control and connects it to native services: global keybinds,
 * an audio bridge, music playback, game and streaming-app detection, autostart, updates, a mic
 * overlay and a tray icon. The constructor wires events, the tray and the saved theme. Loaded then
 * creates a fresh temporary WebView2 profile, restricts navigation to the app origin, registers
 * the prefs and session bootstrap scripts, maps the virtual host to wwwroot and navigates to the
 * page. The page sends JSON messages of the form {action, data}, and OnWebMessageReceived
 * dispatches them by action. Native code answers through SendToJs, which does nothing until
 * CoreWebView2 exists. Closing the window hides it to the tray unless _exitRequested is set;
 * Closed disposes the services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

/// <summary>
/// Hop'un masaüstü istemcisi: sohbet arayüzü (wwwroot/index.html) WebView2'de açılır
/// ve yeniden yazılmadan aynen kullanılır. Bu katman yerel köprüyü kurar: global
/// Bas-Konuş kısayolları, global Sessize Al/Sesi Kes, WASAPI mikrofonu (bastırma
/// DSP'siz), masaüstü sesi yakalama, oyun ve OBS algılama, mikrofon kapatılmış
/// olsa bile ekran paylaşırken masaüstü sesini gönderme.
/// </summary>
namespace VoiceChat.Client
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Created in the constructor and attached to _keybinds there, but installed only in Loaded
        /// via Hook(). Closed unhooks it before disposing it.
        /// </summary>
        private readonly GlobalKeyboardHook _keyboardHook;

        private readonly GameDetector _games = new GameDetector();
        private readonly ObsAudioWindow _obsAudio = new ObsAudioWindow();
        /// <summary>
        /// Started in Loaded. If its Port is 0, get_audio_bridge reports null to the page;
        /// otherwise the page receives its Url and Token.
        /// </summary>
        private readonly AudioBridge _audioBridge = new AudioBridge(AppOrigin);
        private readonly PrefsStore _prefs = new PrefsStore();
        private readonly SessionStore _session = new SessionStore();
        private readonly Keybinds _keybinds = new Keybinds();
        private readonly MusicPlayer _music = new MusicPlayer();
        /// <summary>
        /// Created lazily by the first mic_overlay message with show true, then reused. Later
        /// messages only call Apply on it.
        /// </summary>
        private MicOverlayWindow? _micOverlay;
        /// <summary>
        /// Stays null until Loaded reaches it, which is why the get_update and apply_update
        /// handlers use null-conditional calls.
        /// </summary>
        private Updater? _updater;
        /// <summary>
        /// Assigned after the prefs script is registered and before the session script is.
        /// SetSession and set_chrome do nothing with it while it is null.
        /// </summary>
        private CoreWebView2? _core;
        /// <summary>
        /// Id of the session bootstrap script currently registered. SetSession removes it before
        /// registering a replacement, so only one session script runs on each new document.
        /// </summary>
        private string? _sessionScriptId;
        private NotifyIcon? _tray;
        private ToolStripMenuItem? _trayMute;
        private ToolStripMenuItem? _trayDeafen;
        /// <summary>
        /// Set by the tray Quit item, by apply_update and by the end of the Windows session. Only
        /// when it is true does MainWindow_Closing let the window really close instead of hiding
        /// it.
        /// </summary>
        private bool _exitRequested;
        /// <summary>
        /// Makes the "running in background" balloon appear at most once per process.
        /// </summary>
        private bool _trayHintShown;

        /// <summary>
        /// Virtual host name mapped to the wwwroot folder. IsAppUri accepts only https URLs on
        /// exactly this host.
        /// </summary>
        private const string AppHost = "hop";
        private const string AppOrigin = "https://" + AppHost;

        // WM_NCHITTEST değerleri (HTLEFT … HTBOTTOMRIGHT)
        private static readonly Dictionary<string, int> ResizeEdges = new Dictionary<string, int>
        {
            ["left"] = 10,
            ["right"] = 11,
            ["top"] = 12,
            ["topleft"] = 13,
            ["topright"] = 14,
            ["bottom"] = 15,
            ["bottomleft"] = 16,
            ["bottomright"] = 17,
        };

        /// <summary>
        /// Win32 imports used for the maximized-layout padding, for handing a border drag to the
        /// system and for limiting the maximized size to the monitor work area.
        /// </summary>
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int nIndex);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        /// <summary>
        /// Sequential layouts mirroring Win32 structs; the field order must match the native layout
        /// because these are marshalled directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            /// <summary>
            /// Must hold the struct size before GetMonitorInfo is called; WndProc sets it when
            /// creating the struct.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            /// <summary>
            /// Only ptMaxPosition and ptMaxSize are rewritten by WndProc; the other fields go back
            /// unchanged.
            /// </summary>
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// Registers its own handlers and creates the tray. Everything that needs WebView2 waits
        /// for Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _keyboardHook = new GlobalKeyboardHook();
            _keybinds.Attach(_keyboardHook);
            _keybinds.Triggered += (action, active) => SendToJs("keybind", new { action, active });
            // Music status is forwarded through the dispatcher so that SendToJs touches the
            // WebView on the UI thread.
            _music.Status += st => Dispatcher.BeginInvoke(new Action(() => SendToJs("music_status", st)));

            // Static event. Closed unsubscribes from it, because SystemEvents would otherwise keep
            // this window referenced.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
            StateChanged += (_, _) => UpdateMaximizedLayout();
            // The WndProc hook needs a window handle, which first exists at SourceInitialized; the
            // layout is also applied then so a window that opens maximized gets its margin.
            SourceInitialized += (_, _) =>
            {
                UpdateMaximizedLayout();
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
            };
            // A logoff or shutdown must close the window for real, so the flag stops
            // MainWindow_Closing from cancelling.
            Application.Current.SessionEnding += (_, _) => _exitRequested = true;

            // Missing or unreadable icon and logo files are ignored, and the window keeps its
            // defaults.
            try
            {
                using (Stream iconStream = AppIconStream())
                if (iconStream != null)
                    Icon = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                string logo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot", "logo.png");
                if (File.Exists(logo)) TitleLogo.Source = new BitmapImage(new Uri(logo));
            }
            catch { }
            // Açılış rengi (kayıtlı tema) başlık çubuğuna WebView2'den önce girsin.
            ApplyChrome(ChromeFor(_prefs.Get("hop_theme")));
            SetupTray();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and restored, so one button serves both states.
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// In the maximized state the root border is inset by the system resize border plus the
        /// padded border. The padded border is read in device pixels and converted to DIPs by
        /// dividing by the DPI scale; for example, 4 px at 150% gives about 2.67 per side. Both
        /// branches update the maximize glyph and tooltip and report the state to the page.
        /// </summary>
        private void UpdateMaximizedLayout()
        {
            if (WindowState == WindowState.Maximized)
            {
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                double f = GetSystemMetrics(SM_CXPADDEDBORDER) / dpi.DpiScaleX;
                Thickness rb = SystemParameters.WindowResizeBorderThickness;
                RootBorder.Margin = new Thickness(rb.Left + f, rb.Top + f, rb.Right + f, rb.Bottom + f);
                BtnMaximize.Content = "\uE923"; // pencereyi geri al
                BtnMaximize.ToolTip = "Aşağı Geri Getir";
            }
            else
            {
                RootBorder.Margin = new Thickness(0);
                BtnMaximize.Content = "\uE922"; // pencereyi kapla
                BtnMaximize.ToolTip = "Ekranı Kapla";
            }
            // Runs on every state change, including at SourceInitialized before WebView2 exists,
            // when SendToJs silently drops it. The page can ask again with get_window_state.
            SendToJs("window_state", new { maximized = WindowState == WindowState.Maximized });
        }

        private const int SM_CXPADDEDBORDER = 92;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int VK_LBUTTON = 0x01;
        private const int VK_RBUTTON = 0x02;
        private const int SM_SWAPBUTTON = 23;

        /// <summary>
        /// Called from the page with an edge name, so the page can draw its own resize borders
        /// while Windows runs the actual sizing loop.
        /// </summary>
        private void StartResize(string? edge)
        {
            int ht;
            // A null or unknown edge name does nothing; for example, "bottomright" maps to 17 and
            // "middle" is ignored.
            if (edge == null || !ResizeEdges.TryGetValue(edge, out ht)) return;
            // Yalnız normal pencere boyutlandırılabilir.
            if (WindowState != WindowState.Normal || ResizeMode != ResizeMode.CanResize) return;
            // Birincil fare düğmesi gerçekten basılı değilse boyutlandırma başlatılmaz.
            int primary = GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON;
            // The high bit of GetAsyncKeyState is set while the key is held down at the moment of
            // the call.
            if ((GetAsyncKeyState(primary) & 0x8000) == 0) return;

            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Releasing capture and then posting a non-client button-down with the hit-test code
            // makes Windows treat the drag as if that border had been pressed.
            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, ht, IntPtr.Zero);
        }

        /// <summary>
        /// Both callers treat a null result as having no icon.
        /// </summary>
        private static Stream? AppIconStream() =>
            Application.GetResourceStream(new Uri("pack://application:,,,/wwwroot/logo.ico"))?.Stream;

        // ---- Sistem tepsisi ---------------------------------------------------

        private void SetupTray()
        {
            // Built once; the mute and deafen items are kept in fields so their checkmarks can be
            // updated later.
            var menu = new ContextMenuStrip();
            var open = new ToolStripMenuItem("Hop'u Aç", null, (s, e) => ShowFromTray());
            open.Font = new System.Drawing.Font(open.Font, System.Drawing.FontStyle.Bold);
            // The tray items change no state themselves: they ask the page to toggle, and the
            // checkmarks follow from the page's later state_changed message.
            _trayMute = new ToolStripMenuItem("Mikrofonu Kapat", null, (s, e) => SendToJs("toggle_mute", null));
            _trayDeafen = new ToolStripMenuItem("Sesi Kapat", null, (s, e) => SendToJs("toggle_deafen", null));
            var quit = new ToolStripMenuItem("Hop'tan Çık", null, (s, e) => ExitApp());
            menu.Items.AddRange(new ToolStripItem[]
            {
                open,
                new ToolStripSeparator(),
                _trayMute,
                _trayDeafen,
                new ToolStripSeparator(),
                quit,
            });

            // If the resource is missing or cannot be read as an icon, the generic application
            // icon is used.
            System.Drawing.Icon icon;
            try
            {
                using (Stream s = AppIconStream())
                    icon = s != null ? new System.Drawing.Icon(s, SystemInformation.SmallIconSize)
                                     : System.Drawing.SystemIcons.Application;
            }
            catch { icon = System.Drawing.SystemIcons.Application; }

            _tray = new NotifyIcon
            {
                Text = "Hop",
                Icon = icon,
                ContextMenuStrip = menu,
                Visible = true,
            };
            // A left click restores the window; the right click opens the ContextMenuStrip.
            _tray.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) ShowFromTray();
            };
        }

        /// <summary>
        /// Driven only by state_changed messages from the page.
        /// </summary>
        private void UpdateTrayVoiceState(bool isMuted, bool isDeafened)
        {
            if (_trayMute != null) _trayMute.Checked = isMuted;
            if (_trayDeafen != null) _trayDeafen.Checked = isDeafened;
        }

        /// <summary>
        /// Shows, restores from minimized and brings the window to the front. It is also reachable
        /// from other classes in the assembly.
        /// </summary>
        internal void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
                SystemCommands.RestoreWindow(this);
            Activate();
            // Aksi halde pencere açılsa bile üzerindeki tüm uygulamalarla
            // üst üste gelir; geçici olarak her şeyin üstüne al.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// The window is hidden, not closed, so the hook, the bridge and the services keep running.
        /// </summary>
        private void HideToTray()
        {
            Hide();
            // The balloon is shown for 4000 ms, and only on the first hide of the run.
            if (!_trayHintShown && _tray != null)
            {
                _trayHintShown = true;
                _tray.ShowBalloonTip(4000, "Hop arka planda çalışıyor",
                    "Tamamen kapatmak için saatin yanındaki Hop simgesine sağ tıklayıp \"Hop'tan Çık\"ı seç.",
                    ToolTipIcon.None);
            }
        }

        /// <summary>
        /// The flag must be set before Close, or MainWindow_Closing would cancel and hide the
        /// window instead.
        /// </summary>
        private void ExitApp()
        {
            _exitRequested = true;
            Close();
        }

        /// <summary>
        /// Close requests without the flag, such as the title-bar close button, are cancelled and
        /// turned into a hide to the tray.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_exitRequested) return; // gerçek çıkış (tepsi menüsü veya oturum sonu)

            // X ile kapat → arka plana; masaüstü sesi paylaşım ve global kısayollar
            // pencere kapanınca zaten hiç çalışmıyordu.
            e.Cancel = true;
            HideToTray();
        }

        /// <summary>
        /// Async void, so every failure in the WebView2 setup ends in the one catch that shows the
        /// runtime message box. The navigation guards, host mapping and bootstrap scripts are all
        /// set up before Source is assigned, so they already apply to the first document.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs before the new folder is created, so only leftovers from earlier runs are
                // candidates. Each run gets a folder named with the prefix plus a 32-character
                // GUID without dashes.
                CleanupStaleProfiles();
                string userDataFolder = Path.Combine(
                    Path.GetTempPath(), ProfilePrefix + Guid.NewGuid().ToString("N"));
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, new CoreWebView2EnvironmentOptions());
                await webView.EnsureCoreWebView2Async(environment);

                CoreWebView2 core = webView.CoreWebView2;
                // Blocks page access to host objects and disables DevTools.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;

                // Uygulama içeriği YALNIZ Hop kaynağındadır; açık bağlantı veya
                // sessiz yeni pencere gömülü çerçeveyi harici dünyaya çıkarırdı.
                core.NavigationStarting += (s, args) =>
                {
                    // Navigations outside the app origin are always cancelled. Only user-initiated
                    // ones are passed on to the system browser, so script redirects are simply
                    // dropped.
                    if (IsAppUri(args.Uri)) return;
                    args.Cancel = true;
                    if (args.IsUserInitiated) OpenInBrowser(args.Uri);
                };
                core.FrameNavigationStarting += (s, args) =>
                {
                    // Frames may load the app origin or about:blank; anything else is cancelled.
                    if (!IsAppUri(args.Uri) && args.Uri != "about:blank") args.Cancel = true;
                };
                core.NewWindowRequested += (s, args) =>
                {
                    // Every new-window request is marked handled, so WebView2 never opens its own
                    // window; OpenInBrowser ignores anything that is not http or https.
                    args.Handled = true;
                    OpenInBrowser(args.Uri);
                };

                string webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
                // Makes sure the folder exists before the mapping is registered, even if wwwroot
                // is missing.
                if (!Directory.Exists(webRoot)) Directory.CreateDirectory(webRoot);
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    AppHost, webRoot, CoreWebView2HostResourceAccessKind.Allow);

                // A bridge start failure is only logged and loading continues.
                try { _audioBridge.Start(); }
                catch (Exception ex) { Console.WriteLine("Ses köprüsü başlatılamadı: " + ex.Message); }
                // Registered before navigation so the saved preferences are available to the first
                // document.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(_prefs.BootstrapScript());
                _core = core;

                // Its id is kept so SetSession can replace the script when the token changes.
                _sessionScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(_session.BootstrapScript());
                _updater = new Updater(SendToJs);
                _updater.Start();

                webView.Source = new Uri(AppOrigin + "/index.html");

                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                // Requests from outside the app origin are denied. Microphone and camera are
                // granted without a prompt. Other permission kinds are left unhandled, so
                // WebView2's default handling applies.
                webView.CoreWebView2.PermissionRequested += (s, args) =>
                {
                    // Üst çerçeve bir an eski adrese düşüyorken gelen ses/kamera
                    // izin isteği de reddedilir.
                    if (!IsAppUri(args.Uri))
                    {
                        args.State = CoreWebView2PermissionState.Deny;
                        args.Handled = true;
                        return;
                    }
                    if (args.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                        args.PermissionKind == CoreWebView2PermissionKind.Camera)
                    {
                        args.State = CoreWebView2PermissionState.Allow;
                        args.Handled = true;
                    }
                };

                // The hook, game detection and OBS audio window start only after the page is set
                // up, so their events have somewhere to go.
                _keyboardHook.Hook();
                // Detector events are marshalled to the dispatcher before touching the WebView.
                _games.Changed += g => Dispatcher.BeginInvoke(new Action(() => SendGameActivity(g)));
                _games.StreamingChanged += on => Dispatcher.BeginInvoke(new Action(() => SendToJs("streaming_app", new { on })));
                _games.Start();
                _obsAudio.Create();

                // When launched hidden by autostart, the window stays out of sight until
                // ShowFromTray.
                if (Autostart.StartedHidden)
                {
                    Hide();
                    ShowInTaskbar = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 başlatılırken hata oluştu: " + ex.Message + "\nLütfen bilgisayarınızda WebView2 Runtime kurulu olduğundan emin olun.",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static bool IsAppUri(string uri) =>
            Uri.TryCreate(uri, UriKind.Absolute, out Uri u)
            && u.Scheme == Uri.UriSchemeHttps && u.Host == AppHost && u.IsDefaultPort;

        /// <summary>
        /// Only http and https URLs are handed to the shell; other schemes and unparsable strings
        /// are dropped, and shell failures are ignored.
        /// </summary>
        private static void OpenInBrowser(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri u)) return;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
            try
            {
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
        }

        private const string ProfilePrefix = "VoiceChatClient_";

        /// <summary>
        /// A running instance holds its lockfile, so opening it with FileShare.None throws; the
        /// exception skips the delete and that folder is kept. A folder with no lockfile, or with a
        /// lockfile that can be opened, is deleted recursively. Any other error is ignored per
        /// folder or for the whole scan.
        /// </summary>
        private static void CleanupStaleProfiles()
        {
            try
            {
                string tempRoot = Path.GetTempPath();
                foreach (string dir in Directory.GetDirectories(tempRoot, ProfilePrefix + "*"))
                {
                    try
                    {
                        string lockFile = Path.Combine(dir, "EBWebView", "lockfile");
                        if (File.Exists(lockFile))
                        {
                            using (new FileStream(lockFile, FileMode.Open,
                                FileAccess.ReadWrite, FileShare.None))
                            { } // kilidi bırak, örnek durmuş demek
                        }
                        Directory.Delete(dir, true);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts messages only from the app origin. The posted value is deserialized into
        /// WebMessage with case-insensitive property names, then dispatched on Action. Unknown
        /// actions are ignored, and any exception, including a malformed JSON value, is only
        /// logged.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsAppUri(e.Source)) return;

            try
            {
                string json = e.WebMessageAsJson;
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var message = JsonSerializer.Deserialize<WebMessage>(json, options);
                
                if (message != null)
                {
                    switch (message.Action)
                    {
                        // Replaces all bindings with the list received. Entries without a string
                        // action or a keys array are skipped; non-integer key values are dropped
                        // and duplicates removed, so keys [17, 17, 65, "x"] become [17, 65]. An
                        // empty array clears every binding.
                        case "set_keybinds":
                        {
                            if (!(message.Data is JsonElement kbBinds) || kbBinds.ValueKind != JsonValueKind.Array)
                                break;
                            var list = new List<Keybinds.Binding>();
                            foreach (JsonElement b in kbBinds.EnumerateArray())
                            {
                                if (b.ValueKind != JsonValueKind.Object) continue;
                                string kbAction = Str(b, "action");
                                if (kbAction == null || !b.TryGetProperty("keys", out JsonElement kbKeys) || kbKeys.ValueKind != JsonValueKind.Array)
                                    continue;
                                int[] keys = kbKeys.EnumerateArray()
                                    .Where(k => k.ValueKind == JsonValueKind.Number && k.TryGetInt32(out _))
                                    .Select(k => k.GetInt32())
                                    .Distinct().ToArray();
                                list.Add(new Keybinds.Binding(kbAction, keys));
                            }
                            _keybinds.Set(list);
                            break;
                        }
                        case "keybinds_paused":
                            // Only a literal JSON true pauses the keybinds; false, a missing value
                            // or any other value resumes them.
                            _keybinds.SetPaused(message.Data is JsonElement p && p.ValueKind == JsonValueKind.True);
                            break;
                        case "set_session":
                            // A non-string value passes null to SetSession.
                            SetSession(message.Data is JsonElement t && t.ValueKind == JsonValueKind.String ? t.GetString() : null);
                            break;
                        case "get_autostart":
                            SendToJs("autostart_state", Autostart.State());
                            break;
                        case "set_autostart":
                            // enabled counts only when it is literally true, while minimized
                            // defaults to true unless it is literally false. For example,
                            // {enabled: true} calls Set(true, true). The new state is sent back
                            // either way.
                            if (!(message.Data is JsonElement asData) || asData.ValueKind != JsonValueKind.Object)
                                break;
                            Autostart.Set(
                                asData.TryGetProperty("enabled", out JsonElement asEn) && asEn.ValueKind == JsonValueKind.True,
                                !asData.TryGetProperty("minimized", out JsonElement asMin) || asMin.ValueKind != JsonValueKind.False);
                            SendToJs("autostart_state", Autostart.State());
                            break;
                        case "music_resolve":
                        {
                            if (!(message.Data is JsonElement mr) || mr.ValueKind != JsonValueKind.Object) break;
                            // The search keeps running after the handler returns; its answer
                            // arrives later as music_resolved carrying the same id, so the page
                            // can match it to the request.
                            ResolveMusic(Str(mr, "id"), Str(mr, "query"));
                            break;
                        }
                        case "music_play":
                        {
                            if (!(message.Data is JsonElement mp) || mp.ValueKind != JsonValueKind.Object) break;
                            string videoId = Str(mp, "videoId");
                            if (videoId == null) break;
                            // A missing or non-integer positionMs starts playback at 0.
                            _music.Play(videoId, Long(mp, "positionMs"));
                            break;
                        }
                        case "music_sync":
                        {
                            if (!(message.Data is JsonElement ms) || ms.ValueKind != JsonValueKind.Object) break;
                            string videoId = Str(ms, "videoId");
                            if (videoId == null) break;
                            // Same input rules as music_play, but calls Sync instead of Play.
                            _music.Sync(videoId, Long(ms, "positionMs"));
                            break;
                        }
                        case "music_preload":
                            if (!(message.Data is JsonElement mpl) || mpl.ValueKind != JsonValueKind.String) break;
                            _music.Preload(mpl.GetString());
                            break;
                        case "music_pause": _music.Pause(); break;
                        case "music_stop": _music.Stop(); break;
                        case "music_volume":
                            if (!(message.Data is JsonElement mv) || mv.ValueKind != JsonValueKind.Number) break;
                            // Any JSON number is passed through as a float; the range is not
                            // checked here.
                            _music.SetVolume((float)mv.GetDouble());
                            break;
                        case "state_changed":
                        {
                            // Missing flags count as false. A non-boolean value makes GetBoolean
                            // throw, which the outer catch logs, so the tray keeps its previous
                            // checkmarks.
                            if (!(message.Data is JsonElement scData)) break;
                            bool isMuted = false, isDeafened = false;
                            if (scData.TryGetProperty("isMuted", out JsonElement m)) isMuted = m.GetBoolean();
                            if (scData.TryGetProperty("isDeafened", out JsonElement d)) isDeafened = d.GetBoolean();
                            UpdateTrayVoiceState(isMuted, isDeafened);
                            break;
                        }
                        case "mic_overlay":
                        {
                            if (!(message.Data is JsonElement mo) || mo.ValueKind != JsonValueKind.Object) break;
                            // Only a literal true counts as set for each flag.
                            bool Flag(string n) => mo.TryGetProperty(n, out JsonElement p) && p.ValueKind == JsonValueKind.True;
                            bool want = Flag("show");
                            // The overlay's buttons send the same toggle actions as the tray, and
                            // its off button tells the page to turn the overlay setting off.
                            if (want && _micOverlay == null)
                                _micOverlay = new MicOverlayWindow(_prefs,
                                    () => SendToJs("toggle_mute", null),
                                    () => SendToJs("toggle_deafen", null),
                                    () => SendToJs("mic_overlay_off", null));
                            // Called with want false to hide an existing overlay. canSpeak is
                            // treated as true unless it is literally false.
                            _micOverlay?.Apply(want, Flag("muted"), Flag("deafened"),
                                Flag("talking"), Flag("speaking"), Flag("noMic"),
                                !mo.TryGetProperty("canSpeak", out JsonElement cs) || cs.ValueKind != JsonValueKind.False);
                            break;
                        }
                        case "start_resize":
                        {
                            // A non-string value passes null, which StartResize ignores.
                            StartResize(message.Data is JsonElement en && en.ValueKind == JsonValueKind.String
                                ? en.GetString() : null);
                            break;
                        }
                        case "set_pref":
                        {
                            if (!(message.Data is JsonElement pData) || pData.ValueKind != JsonValueKind.Object)
                                break;
                            // A non-string key or value becomes null and is passed to the store as
                            // is.
                            string prefKey = pData.TryGetProperty("key", out JsonElement pk) && pk.ValueKind == JsonValueKind.String
                                ? pk.GetString() : null;
                            string prefValue = pData.TryGetProperty("value", out JsonElement pv) && pv.ValueKind == JsonValueKind.String
                                ? pv.GetString() : null;
                            _prefs.Set(prefKey, prefValue);
                            break;
                        }
                        case "get_game_activity":
                            // Answers with both the current game and the streaming-app flag, the
                            // same values the detector events send as they change.
                            SendGameActivity(_games.Current);
                            SendToJs("streaming_app", new { on = _games.StreamingAppRunning });
                            break;
                        case "get_update":
                            _updater?.SendState();
                            break;
                        case "apply_update":
                            // Exits only when the updater reports that it is ready to apply;
                            // otherwise the request is ignored.
                            if (_updater?.PrepareApply() == true) ExitApp();
                            break;
                        case "get_audio_bridge":
                            // A port of 0 is reported as null. Otherwise the page gets the bridge
                            // URL, the token and whether process loopback capture is supported.
                            SendToJs("audio_bridge", _audioBridge.Port == 0
                                ? null
                                : new { url = _audioBridge.Url, token = _audioBridge.Token,
                                        loopback = ProcessLoopback.Supported });
                            break;
                        case "audio_output":
                        {
                            // The same label goes to the audio bridge and to music playback; a
                            // missing label passes null to both.
                            string label = message.Data is JsonElement ao && ao.ValueKind == JsonValueKind.Object
                                ? Str(ao, "label") : null;
                            _audioBridge.SetOutputDevice(label);
                            _music.SetDevice(label);
                            break;
                        }
                        case "set_title":
                        {
                            if (!(message.Data is JsonElement ti) || ti.ValueKind != JsonValueKind.Object)
                                break;
                            string text = ti.TryGetProperty("text", out JsonElement tt) && tt.ValueKind == JsonValueKind.String
                                ? tt.GetString() : null;
                            string ico = ti.TryGetProperty("icon", out JsonElement tc) && tc.ValueKind == JsonValueKind.String
                                ? tc.GetString() : null;
                            SetTitle(text, ico);
                            break;
                        }
                        case "set_chrome":
                        {
                            // Başlık ve gezinti çubuğu tema renklerini arayüzden alır.
                            if (!(message.Data is JsonElement ch) || ch.ValueKind != JsonValueKind.Object)
                                break;
                            // Only string values are kept; ApplyChrome later discards unknown keys
                            // and malformed colors.
                            var colors = new Dictionary<string, string>();
                            foreach (JsonProperty prop in ch.EnumerateObject())
                                if (prop.Value.ValueKind == JsonValueKind.String)
                                    colors[prop.Name] = prop.Value.GetString();
                            ApplyChrome(colors);
                            // Başlık çubuğu yerel çizilir; koyu/açık kipi WebView2
                            // kaydırma çubuğunu, denetimleri ve dosya seçiciyi da
                            // yönetsin.
                            if (_core != null && colors.TryGetValue("scheme", out string scheme))
                                _core.Profile.PreferredColorScheme = scheme == "light"
                                    ? CoreWebView2PreferredColorScheme.Light
                                    : CoreWebView2PreferredColorScheme.Dark;
                            break;
                        }
                        case "get_window_state":
                            SendToJs("window_state", new { maximized = WindowState == WindowState.Maximized });
                            break;
                        case "log":
                            // Data is printed as the JsonElement's raw text.
                            Console.WriteLine($"[JS Log] {message.Data}");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Mesaj işleme hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the property is missing or is not a string.
        /// </summary>
        private static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

        /// <summary>
        /// Returns 0 when the property is missing, is not a number or does not fit a 64-bit
        /// integer, for example 1.5.
        /// </summary>
        private static long Long(JsonElement e, string name) =>
            e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out long v) ? v : 0;

        /// <summary>
        /// A null query is searched as an empty string. An InvalidOperationException message is
        /// shown to the page as is, while any other failure becomes a fixed generic message.
        /// </summary>
        private async Task ResolveMusic(string id, string query)
        {
            try
            {
                List<object> songs = await _music.Resolve(query ?? "");
                SendToJs("music_resolved", new { id, songs });
            }
            catch (Exception ex)
            {
                SendToJs("music_resolved", new { id, error = ex is InvalidOperationException ? ex.Message : "YouTube'da bulunamadı veya ulaşılamadı." });
            }
        }

        // ---- Oturum tokeni ----------------------------------------------------
        private async void SetSession(string token)
        {
            // The token is stored first, so it is kept even before WebView2 is ready; Loaded then
            // registers the script built from it. The replaced script affects only documents
            // created later, not the current page, and registration failures are ignored.
            _session.Set(token);
            if (_core == null) return;
            try
            {
                if (_sessionScriptId != null)
                    _core.RemoveScriptToExecuteOnDocumentCreated(_sessionScriptId);
                _sessionScriptId = await _core.AddScriptToExecuteOnDocumentCreatedAsync(_session.BootstrapScript());
            }
            catch { }
        }

        // ---- Uyku / uyanma -------------------------------------------------
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Suspend and resume are forwarded through the dispatcher because SendToJs must run on
            // the UI thread; other power modes are ignored.
            if (e.Mode == PowerModes.Suspend)
                Dispatcher.BeginInvoke(new Action(() => SendToJs("system_suspend", null)));
            else if (e.Mode == PowerModes.Resume)
                Dispatcher.BeginInvoke(new Action(() => SendToJs("system_resume", null)));
        }

        // ---- Başlık çubuğu ---------------------------------------------------
        private nint WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Handles only WM_GETMINMAXINFO and never sets handled, so default processing still
            // runs. It limits the maximized window to the monitor work area; the position is
            // relative to the monitor origin. For example, with monitor 0,0–1920,1080 and a left
            // taskbar making the work area 48,0–1920,1080, the position becomes (48, 0) and the
            // size 1872×1080.
            if (msg != 0x0024 /* WM_GETMINMAXINFO */) return IntPtr.Zero;
            IntPtr mon = MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            // If no monitor information is available, the message is left unchanged.
            if (mon == IntPtr.Zero || !GetMonitorInfo(mon, ref info)) return IntPtr.Zero;
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            RECT work = info.rcWork, bounds = info.rcMonitor;
            mmi.ptMaxPosition.X = work.Left - bounds.Left;
            mmi.ptMaxPosition.Y = work.Top - bounds.Top;
            mmi.ptMaxSize.X = work.Right - work.Left;
            mmi.ptMaxSize.Y = work.Bottom - work.Top;
            // Writes the edited struct back into the buffer the system passed in.
            Marshal.StructureToPtr(mmi, lParam, true);
            return IntPtr.Zero;
        }

        // ---- Sohbetin paylaştığı tarayıcı teması ------------------------------

        /// <summary>
        /// Bilinmeyen bir tema kimliği varsayılan (koyu) renkleri kullanır.
        /// </summary>
        private static Dictionary<string, string> ChromeFor(string theme)
        {
            switch (theme)
            {
                case "legacy": return new Dictionary<string, string>
                {
                    ["background"] = "#101116", ["text"] = "#A2A5B5",
                    ["title"] = "#C5C7D3", ["hover"] = "#242631", ["pressed"] = "#2B2D3A",
                    ["strong"] = "#EFF0F5",
                };
                case "midnight": return new Dictionary<string, string>
                {
                    ["background"] = "#0A0908", ["text"] = "#978E82",
                    ["title"] = "#C2B9AC", ["hover"] = "#1B1917", ["pressed"] = "#24211E",
                    ["strong"] = "#E9E3DA",
                };
                case "light": return new Dictionary<string, string>
                {
                    ["background"] = "#E9E4DC", ["text"] = "#6B6257",
                    ["title"] = "#4E463D", ["hover"] = "#FFFFFF", ["pressed"] = "#EEE9E1",
                    ["strong"] = "#26211C",
                };
                // Each palette has the same six keys that ApplyChrome maps to resources, and each
                // call returns a new dictionary.
                default: return new Dictionary<string, string>
                {
                    ["background"] = "#131210", ["text"] = "#A39A8D",
                    ["title"] = "#CDC4B7", ["hover"] = "#2A2723", ["pressed"] = "#34302B",
                    ["strong"] = "#F4EFE7",
                };
            }
        }

        /// <summary>
        /// Used both for the saved theme at startup and for set_chrome messages. Only known keys
        /// with #RRGGBB values are applied, so "#abc", "red" or a "scheme" entry are skipped. Each
        /// accepted color replaces the brush under its resource key.
        /// </summary>
        private void ApplyChrome(IReadOnlyDictionary<string, string> colors)
        {
            var keys = new Dictionary<string, string>
            {
                ["background"] = "ChromeBackground",
                ["text"] = "ChromeText",
                ["title"] = "ChromeTitle",
                ["hover"] = "ChromeHover",
                ["pressed"] = "ChromePressed",
                ["strong"] = "ChromeStrong",
            };
            foreach (KeyValuePair<string, string> c in colors)
            {
                if (!keys.TryGetValue(c.Key, out string resource)
                    || c.Value == null || !System.Text.RegularExpressions.Regex.IsMatch(c.Value, "^#[0-9a-fA-F]{6}$"))
                    continue;
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c.Value);
                Resources[resource] = new System.Windows.Media.SolidColorBrush(color);
                // The background also becomes WebView2's default background, so the area shown
                // before the page paints matches the theme.
                if (c.Key == "background")
                    webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
            }
        }

        // ---- Oda ikonu (ikon) --------------------------------------------------

        private void SetTitle(string text, string icon)
        {
            // Blank text counts as having no title; other text is trimmed and cut to 100
            // characters.
            text = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            if (text?.Length > 100) text = text.Substring(0, 100);

            TitleText.Text = text ?? "";
            // Hidden rather than Collapsed keeps the center area's layout space when there is no
            // title.
            TitleCenter.Visibility = text == null ? Visibility.Hidden : Visibility.Visible;
            // With no title the window title is just the app name; otherwise the app name is
            // appended after a dash.
            Title = text == null ? "Hop" : text + " - Hop";

            // The old icon is cleared first, so an invalid URL or a load failure leaves no icon at
            // all. An icon is only loaded alongside a title and from an absolute http or https
            // URL.
            TitleIconBox.Visibility = Visibility.Collapsed;
            TitleIcon.ImageSource = null;
            if (text == null || !Uri.TryCreate(icon, UriKind.Absolute, out Uri u)
                || u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
                return;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = u;
                img.DecodePixelWidth = 32; // yalnız 16px daire içinde gösterilir
                // OnLoad reads the image fully when it loads, so the image does not depend on the
                // source later.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                TitleIcon.ImageSource = img;
                TitleIconBox.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// Sends null when no game is running, so the page can clear the activity.
        /// </summary>
        private void SendGameActivity(GameDetector.Game g)
        {
            SendToJs("game_activity", g == null ? null : new
            {
                name = g.Name,
                startedAt = g.StartedAt.ToString("o"), // round-trip ISO (yerel offset dahil)
            });
        }

        /// <summary>
        /// Serializes {action, data} and posts it as a string, so the page must parse the JSON
        /// itself. When CoreWebView2 does not exist yet, the message is dropped without notice.
        /// </summary>
        private void SendToJs(string action, object data)
        {
            if (webView.CoreWebView2 != null)
            {
                var payload = new { action, data };
                string json = JsonSerializer.Serialize(payload);
                webView.CoreWebView2.PostWebMessageAsString(json);
            }
        }

        /// <summary>
        /// Runs only after a real close, since hiding to the tray never raises it. The hook is
        /// removed before it is disposed. The tray icon is made invisible before disposal so it
        /// leaves the notification area.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _keyboardHook.Unhook();
            _keyboardHook.Dispose();
            _keybinds.Dispose();
            _music.Dispose();
            _games.Dispose();
            _audioBridge.Dispose();
            _obsAudio.Dispose();
            _micOverlay?.Close();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        }
    }
}
