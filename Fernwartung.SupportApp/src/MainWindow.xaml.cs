/*
 * Runs the support app's main window, which acts as the customer side of a remote-support session
 * and can also open technician windows. On load it starts a local signaling server, adds LAN
 * discovery or a client for a configured central server, creates a session and shows its code.
 * When a technician claims the session, the customer is asked to consent; once accepted, captured
 * screen frames are pushed into a WebView2 page in a separate transport window, which does the
 * WebRTC work. That page sends control, clipboard and diagnostic messages back. Session state
 * arrives from SessionService events or from polling the central server, and both paths end in
 * ApplySnapshot on the UI thread.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Fernwartung.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;
using WpfWindowState = System.Windows.WindowState;

namespace Fernwartung.SupportApp;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Port for the local signaling server; LAN discovery is also told this port so peers can find
    /// the server.
    /// </summary>
    private const int LocalPort = 47831;
    private const int LanDiscoveryPort = 47832;
    /// <summary>
    /// Created in Window_Loaded before the WebView is set up; CustomerWebView throws until then.
    /// </summary>
    private TransportWindow? _transportWindow;

    private readonly SessionService _sessions = new();
    private readonly NativeInputController _input = new();
    /// <summary>
    /// Frames are limited to a payload of at most 2560 × 1440 before they reach the WebView.
    /// </summary>
    private readonly PrimaryScreenCaptureService _capture =
        new(maximumPayloadWidth: 2560, maximumPayloadHeight: 1440);
    private readonly TechnicalEventLog _technicalLog = new();
    /// <summary>
    /// Keeps every open technician window in a set until its Closed event removes it.
    /// </summary>
    private readonly HashSet<TechnicianWindow> _technicianWindows = [];
    /// <summary>
    /// Cancelled once in Window_Closing; the signaling server, central-server calls and the status
    /// poller all observe this token.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Runs on the UI thread from construction onward, but ClipboardTimer_Tick does nothing unless
    /// the session is Active.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clipboardTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };
    private LocalSignalingServer? _server;
    private LanPeerDiscovery? _lanDiscovery;
    private CentralServerClient? _centralServer;
    private Task? _centralPollingTask;
    private SessionHandle? _session;
    /// <summary>
    /// Last state known to this window. ApplySnapshot writes it, and some handlers set it directly.
    /// Message handling, frame forwarding and clipboard sync are gated on it.
    /// </summary>
    private SessionState? _currentState;
    private string? _webViewUserDataFolder;
    private bool _webViewReady;
    private bool _closing;
    /// <summary>
    /// Set to 1 while a frame post is queued on the dispatcher and back to 0 when it runs. This
    /// keeps at most one frame waiting at a time.
    /// </summary>
    private int _frameDispatchPending;
    /// <summary>
    /// Capture and bridge counters are used only to log the first frame and every hundredth;
    /// StartNewSessionAsync resets them.
    /// </summary>
    private int _capturedFrameCount;
    private int _bridgedFrameCount;
    /// <summary>
    /// The last clipboard text, image fingerprint and clipboard sequence number seen or written.
    /// They let the timer skip unchanged content and avoid sending back what the page just wrote.
    /// </summary>
    private string? _lastClipboardText;
    private string? _lastClipboardImageFingerprint;
    private uint _lastClipboardSequence;

    private WebView2 CustomerWebView =>
        _transportWindow?.WebView ?? throw new InvalidOperationException("Transportfenster ist nicht initialisiert.");

    public MainWindow()
    {
        InitializeComponent();
        // Points input at the capture's current display so coordinates match before any session
        // starts.
        _input.SetTargetDisplay(_capture.SelectedDisplay);
        _sessions.StateChanged += Sessions_StateChanged;
        _capture.FrameCaptured += Capture_FrameCaptured;
        _capture.CaptureFailed += Capture_CaptureFailed;
        _clipboardTimer.Tick += ClipboardTimer_Tick;
        _clipboardTimer.Start();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null central server URI selects local mode: LAN access on the signaling server,
            // and LAN discovery for finding peers.
            var centralServerUri = ServerConfiguration.LoadCentralServer();
            _centralServer = centralServerUri is null ? null : new CentralServerClient(centralServerUri);
            _server = new LocalSignalingServer(_sessions, LocalPort, allowLan: _centralServer is null,
                externalApiBaseUrl: _centralServer?.BaseUri.ToString());
            // The server must be running before the WebView is created, because navigation and
            // message sources are checked against its BaseUrl.
            await _server.StartAsync(_shutdown.Token);
            if (_centralServer is null)
            {
                _lanDiscovery = new LanPeerDiscovery(LanDiscoveryPort, LocalPort);
            }
            _technicalLog.Write("app-started");
            _transportWindow = new TransportWindow();
            _transportWindow.Show();
            // The WebView is initialized before the first session is created.
            // SendInitializationToWebView then waits for NavigationCompleted and is called again
            // from there.
            await InitializeWebViewAsync();
            await StartNewSessionAsync();
        }
        catch (Exception exception)
        {
            ShowError("Fernsupport konnte nicht gestartet werden: " + SafeMessage(exception));
            SetStatus("Fehler", "#FEECEB", "#8F1D17");
        }
    }

    private async Task InitializeWebViewAsync()
    {
        // Each run gets its own profile folder under the temp path, named with a fresh GUID.
        // TryDeleteWebViewData removes it on close.
        _webViewUserDataFolder = Path.Combine(Path.GetTempPath(), "welrira-fernsupport", Guid.NewGuid().ToString("N"));
        // These Chromium switches stop the renderer from throttling timers and rendering when its
        // window is in the background or hidden. That keeps streaming going when the transport
        // window is not in front.
        var environmentOptions = new CoreWebView2EnvironmentOptions(
            "--disable-background-timer-throttling --disable-backgrounding-occluded-windows --disable-renderer-backgrounding");
        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: _webViewUserDataFolder,
            options: environmentOptions);
        await CustomerWebView.EnsureCoreWebView2Async(environment);
        var core = CustomerWebView.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        // Marking every new-window request as handled keeps the page from opening any popup
        // windows.
        core.NewWindowRequested += (_, args) => { args.Handled = true; };
        core.NavigationStarting += (_, args) =>
        {
            // Only navigations whose URI starts with the local server's customer.html are allowed,
            // so query strings pass but any other page or host is cancelled.
            if (_server is null || !args.Uri.StartsWith(_server.BaseUrl + "/customer.html", StringComparison.Ordinal))
            {
                args.Cancel = true;
            }
        };
        core.WebMessageReceived += Core_WebMessageReceived;
        CustomerWebView.NavigationCompleted += CustomerWebView_NavigationCompleted;
        // The null-forgiving operator holds because Window_Loaded creates the server before
        // calling this method.
        CustomerWebView.Source = new Uri(_server!.BaseUrl + "/customer.html");
    }

    private async Task StartNewSessionAsync()
    {
        // Releases any held keys or buttons from a previous session before the display is
        // switched.
        _input.DisableAndReleaseAll();
        // Each new session starts on the first display in the list; First() throws if the capture
        // reports no displays.
        var firstDisplay = _capture.GetDisplays().First();
        _capture.TrySelectDisplay(firstDisplay.Id, out var selectedDisplay);
        _input.SetTargetDisplay(selectedDisplay);
        ErrorPanel.Visibility = WpfVisibility.Collapsed;
        ConsentPanel.Visibility = WpfVisibility.Collapsed;
        ActivePanel.Visibility = WpfVisibility.Collapsed;
        NewSessionButton.Visibility = WpfVisibility.Collapsed;
        // In local mode SessionService issues the session; otherwise the central server does, and
        // that call can throw back to the caller.
        _session = _centralServer is null ? _sessions.CreateSession() : await _centralServer.CreateSessionAsync(_shutdown.Token);
        _currentState = SessionState.Created;
        // Publishes the new code via LAN discovery so other instances can resolve it to this
        // machine's server.
        _lanDiscovery?.SetAddress(_session.Code);
        _capturedFrameCount = 0;
        _bridgedFrameCount = 0;
        _lastClipboardText = null;
        _lastClipboardImageFingerprint = null;
        // Records the current clipboard sequence, so content that was already on the clipboard is
        // not sent once the session becomes Active.
        _lastClipboardSequence = ClipboardImageTransfer.GetSequenceNumber();
        _technicalLog.Write("session-created", _session.SessionId, _currentState);
        SessionCodeText.Text = FormatCode(_session.Code);
        ExpiryText.Text = $"Gültig bis {_session.ExpiresAt.LocalDateTime:HH:mm} Uhr (zehn Minuten)";
        SetStatus("Wartet auf Techniker", "#E7EEF8", "#172033");
        SendInitializationToWebView();
        // A new status poller starts only when none is running. An older poller stops by itself
        // once it sees that _session holds a different session id.
        if (_centralServer is not null && (_centralPollingTask is null || _centralPollingTask.IsCompleted))
        {
            _centralPollingTask = PollCentralStatusAsync(_session, _shutdown.Token);
        }
    }

    private void CustomerWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // On a failed navigation _webViewReady stays false, so no initialization or frames are
        // sent to the page.
        if (!e.IsSuccess)
        {
            ShowError("Die interne WebRTC-Komponente konnte nicht geladen werden.");
            return;
        }
        _webViewReady = true;
        SendInitializationToWebView();
    }

    private void SendInitializationToWebView()
    {
        // Called both after session creation and after navigation completes. Whichever happens
        // second actually posts, because both the page and a session must exist.
        if (!_webViewReady || _session is null || CustomerWebView.CoreWebView2 is null)
        {
            return;
        }
        var displays = _capture.GetDisplays();
        // Gives the page the session id and customer token it needs to join signaling, the display
        // list, and the selected display. The policy server URL is sent as an empty string in
        // local mode.
        CustomerWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "initialize",
            sessionId = _session.SessionId,
            customerToken = _session.CustomerToken,
            policyServerUrl = _centralServer?.BaseUri.ToString() ?? string.Empty,
            displays = BuildDisplayPayload(displays),
            selectedDisplayId = _capture.SelectedDisplay.Id
        }));
    }

    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any document other than the local customer.html are dropped and only
        // logged with the session id.
        if (!IsTrustedCustomerSource(e.Source))
        {
            _technicalLog.Write("bridge-source-rejected", _session?.SessionId);
            return;
        }
        try
        {
            // A depth limit of 6 and no comments keep parsing strict. A parse failure ends in the
            // JsonException handler below.
            using var document = JsonDocument.Parse(e.WebMessageAsJson, new JsonDocumentOptions
            {
                MaxDepth = 6,
                CommentHandling = JsonCommentHandling.Disallow
            });
            var root = document.RootElement;
            if (!root.TryGetProperty("type", out var typeElement))
            {
                return;
            }
            var type = typeElement.GetString();
            switch (type)
            {
                case "input-suspend":
                    _input.DisableAndReleaseAll();
                    break;
                // Input can only be re-enabled while Active; in any other state the message
                // matches no case and is ignored.
                case "input-resume" when _currentState == SessionState.Active:
                    _input.Enable();
                    break;
                // Capture starts only after consent (Accepted) or during connection setup.
                // AcceptButton_Click sets Accepted directly in central mode so this case matches
                // before the poller reports it.
                case "capture-ready"
                    when _currentState is SessionState.Accepted or SessionState.Connecting:
                    _technicalLog.Write("capture-ready-received", _session?.SessionId, _currentState);
                    _capture.Start();
                    break;
                case "diagnostic":
                    WriteWebViewDiagnostic(root);
                    break;
                // Remote text is written only when Active and at most 16,384 characters long;
                // longer or non-string values match no case.
                case "clipboard-write"
                    when _currentState == SessionState.Active
                         && root.TryGetProperty("text", out var textElement)
                         && textElement.GetString() is { Length: <= 16_384 } clipboardText:
                    try
                    {
                        WpfClipboard.SetText(clipboardText);
                        // Storing the text and new sequence number makes the next timer tick see
                        // the same sequence and not send the text back to the page.
                        _lastClipboardText = clipboardText;
                        _lastClipboardSequence = ClipboardImageTransfer.GetSequenceNumber();
                    }
                    catch (ExternalException)
                    {
                        ShowError("Die lokale Zwischenablage ist momentan durch eine andere Anwendung belegt.");
                    }
                    break;
                case "clipboard-image-write"
                    when _currentState == SessionState.Active
                         && root.TryGetProperty("base64", out var imageBase64)
                         && imageBase64.GetString() is { } base64:
                    try
                    {
                        if (ClipboardImageTransfer.TryWritePng(base64, out var imageFingerprint))
                        {
                            _lastClipboardImageFingerprint = imageFingerprint;
                            // After an image write the text memory is cleared, so the next text
                            // change is not mistaken for a repeat.
                            _lastClipboardText = null;
                            _lastClipboardSequence = ClipboardImageTransfer.GetSequenceNumber();
                        }
                    }
                    catch (ExternalException)
                    {
                        ShowError("Die lokale Zwischenablage ist momentan durch eine andere Anwendung belegt.");
                    }
                    catch (NotSupportedException)
                    {
                    }
                    break;
                case "clipboard-read-request" when _currentState == SessionState.Active:
                    // Fire-and-forget: the read runs on the UI thread, and its clipboard errors
                    // are shown by the method itself.
                    _ = SendClipboardTextToWebViewAsync();
                    break;
                // TryHandleDisplaySelection returns true for any display-select payload, valid or
                // not, so only other payloads are parsed by ControlProtocol and applied as input.
                case "control"
                    when root.TryGetProperty("payload", out var payload)
                         && !TryHandleDisplaySelection(payload)
                         && ControlProtocol.TryParse(payload.GetRawText(), out var command)
                         && command is not null:
                    _input.TryApply(command);
                    break;
                case "connection-error":
                    // The page's own message is shown when present; an absent, empty or whitespace
                    // message gets the default text.
                    var message = root.TryGetProperty("message", out var messageElement)
                        ? messageElement.GetString()
                        : null;
                    ShowError(string.IsNullOrWhiteSpace(message)
                        ? "Die direkte Verbindung konnte nicht hergestellt werden."
                        : message);
                    _input.DisableAndReleaseAll();
                    break;
            }
        }
        catch (JsonException)
        {
            // Ignore malformed frames from the customer page; no data is reflected in logs.
        }
    }

    private bool TryHandleDisplaySelection(JsonElement payload)
    {
        // Display switching is honoured only while Active. Returning false here lets the caller
        // try the payload as an input command instead.
        if (_currentState != SessionState.Active ||
            !payload.TryGetProperty("type", out var typeElement) ||
            typeElement.GetString() != "display-select" ||
            !payload.TryGetProperty("displayId", out var displayIdElement))
        {
            return false;
        }
        var displayId = displayIdElement.GetString();
        // Empty ids, ids longer than 64 characters and unknown displays are consumed silently.
        // Returning true keeps them away from the input parser.
        if (string.IsNullOrWhiteSpace(displayId) || displayId.Length > 64 ||
            !_capture.TrySelectDisplay(displayId, out var display))
        {
            return true;
        }
        // Input is retargeted before the page is told about the change, so later pointer commands
        // map to the new display.
        _input.SetTargetDisplay(display);
        _technicalLog.Write("display-selected", _session?.SessionId, _currentState, width: display.Width,
            height: display.Height);
        SendDisplayConfigurationToWebView();
        return true;
    }

    private void SendDisplayConfigurationToWebView()
    {
        if (!_webViewReady || CustomerWebView.CoreWebView2 is null)
        {
            return;
        }
        CustomerWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "display-configuration",
            displays = BuildDisplayPayload(_capture.GetDisplays()),
            selectedDisplayId = _capture.SelectedDisplay.Id
        }));
    }

    /// <summary>
    /// Builds display entries with 1-based names in list order. For example, a primary display at
    /// index 0 with 1920 × 1080 gets "Bildschirm 1 (Primär) — 1920 × 1080".
    /// </summary>
    private static object[] BuildDisplayPayload(IReadOnlyList<ScreenDisplayTarget> displays) =>
        displays.Select((display, index) => (object)new
        {
            id = display.Id,
            name = display.IsPrimary
                ? $"Bildschirm {index + 1} (Primär) — {display.Width} × {display.Height}"
                : $"Bildschirm {index + 1} — {display.Width} × {display.Height}",
            width = display.Width,
            height = display.Height,
            isPrimary = display.IsPrimary
        }).ToArray();

    private async void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || !_webViewReady)
        {
            ShowError("Die Anfrage konnte nicht angenommen werden. Bitte eine neue Sitzung starten.");
            return;
        }
        if (_centralServer is null)
        {
            // In local mode SessionService changes state itself and raises StateChanged, so
            // _currentState is not set here. A false result means the claim could no longer be
            // answered.
            if (!_sessions.RespondToClaim(_session.CustomerToken, accept: true))
            {
                ShowError("Die Anfrage konnte nicht angenommen werden. Bitte eine neue Sitzung starten.");
                return;
            }
        }
        else
        {
            try
            {
                await _centralServer.RespondAsync(_session.CustomerToken, accept: true, _shutdown.Token);
            }
            catch (Exception exception)
            {
                ShowError("Zustimmung konnte nicht übermittelt werden: " + SafeMessage(exception));
                return;
            }
            // In central mode nothing raises a local event, so the state is set here; the
            // capture-ready message needs it.
            _currentState = SessionState.Accepted;
        }
        ConsentPanel.Visibility = WpfVisibility.Collapsed;
        ActivePanel.Visibility = WpfVisibility.Visible;
        ActiveDescriptionText.Text = "Der ausgewählte Bildschirm wird jetzt automatisch übertragen. Der Techniker kann bei mehreren Bildschirmen umschalten.";
        SetStatus("Verbindung wird aufgebaut", "#FFF3CD", "#6F4A00");
        _technicalLog.Write("consent-accepted", _session.SessionId, SessionState.Accepted);
        // Tells the page to start using native capture. The page is then expected to post
        // capture-ready, which starts _capture.
        await CustomerWebView.ExecuteScriptAsync("window.customerSession.acceptNativeCapture()");
    }

    private async void ConnectRemoteButton_Click(object sender, RoutedEventArgs e)
    {
        // Keeps only digits, so "1234-5678 9012" becomes "123456789012" before its length is
        // checked.
        var address = new string(RemoteAddressText.Text.Where(char.IsDigit).ToArray());
        if (address.Length != SessionService.CodeLength || _server is null)
        {
            ShowError("Bitte geben Sie eine vollständige zwölfstellige Adresse ein.");
            return;
        }
        RemoteAddressText.Text = FormatCode(address);
        ErrorPanel.Visibility = WpfVisibility.Collapsed;
        ConnectRemoteButton.IsEnabled = false;
        Uri? technicianServerUri;
        // With a central server, or when the entered code is this machine's own session, the
        // technician connects through the local server's URL; otherwise LAN discovery resolves the
        // code.
        if (_centralServer is not null || address == _session?.Code)
        {
            technicianServerUri = new Uri(_server.BaseUrl);
        }
        else
        {
            technicianServerUri = _lanDiscovery is null
                ? null
                : await _lanDiscovery.ResolveAsync(address, TimeSpan.FromSeconds(5));
        }
        // The button is disabled only while resolving, so repeated clicks cannot start overlapping
        // lookups.
        ConnectRemoteButton.IsEnabled = true;
        if (technicianServerUri is null)
        {
            ShowError("Das Gerät wurde im lokalen Netzwerk nicht gefunden. Prüfen Sie, ob beide Apps geöffnet sind und die Windows-Firewall den privaten Netzwerkzugriff erlaubt.");
            return;
        }
        // The trailing slash is trimmed so the technician window receives the base URL without
        // one.
        var technicianWindow = new TechnicianWindow(technicianServerUri.ToString().TrimEnd('/'), address, _centralServer?.BaseUri.ToString())
        { Owner = this };
        _technicianWindows.Add(technicianWindow);
        technicianWindow.Closed += (_, _) => _technicianWindows.Remove(technicianWindow);
        technicianWindow.Show();
    }

    private async void RejectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        if (_centralServer is null)
        {
            // A false result leaves the UI unchanged.
            if (!_sessions.RespondToClaim(_session.CustomerToken, accept: false))
            {
                return;
            }
        }
        else
        {
            try
            {
                await _centralServer.RespondAsync(_session.CustomerToken, accept: false, _shutdown.Token);
            }
            catch (Exception exception)
            {
                ShowError("Ablehnung konnte nicht übermittelt werden: " + SafeMessage(exception));
                return;
            }
            _currentState = SessionState.Rejected;
        }
        // Input is released before the page is told, so nothing stays pressed after a rejection.
        _input.DisableAndReleaseAll();
        _technicalLog.Write("consent-rejected", _session.SessionId, SessionState.Rejected);
        ConsentPanel.Visibility = WpfVisibility.Collapsed;
        await CustomerWebView.ExecuteScriptAsync("window.customerSession.reject()");
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await EndSessionAsync();
    }

    private async Task EndSessionAsync()
    {
        // Shutdown order: release input, stop capture, tell the page, then end the session locally
        // or on the central server.
        _input.DisableAndReleaseAll();
        await _capture.StopAsync();
        if (_webViewReady)
        {
            try
            {
                // An InvalidOperationException from the script call is ignored so the session is
                // still ended afterwards.
                await CustomerWebView.ExecuteScriptAsync("window.customerSession.stop('customer-ended', false)");
            }
            catch (InvalidOperationException)
            {
            }
        }
        if (_session is not null)
        {
            if (_centralServer is null)
            {
                _sessions.End(_session.CustomerToken);
            }
            else
            {
                try
                {
                    await _centralServer.EndAsync(_session.CustomerToken, _shutdown.Token);
                }
                catch (Exception exception)
                {
                    // A failed central end is shown to the user; the local UI does not change
                    // here.
                    ShowError("Sitzungsende konnte nicht bestätigt werden: " + SafeMessage(exception));
                }
            }
        }
    }

    private async void NewSessionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_webViewReady)
        {
            // The page is reset before StartNewSessionAsync sends it the new session's
            // initialization.
            await CustomerWebView.ExecuteScriptAsync("window.customerSession.reset()");
        }
        await StartNewSessionAsync();
    }

    private void Sessions_StateChanged(object? sender, SessionSnapshot snapshot)
    {
        // StateChanged may fire off the UI thread. Invoke runs ApplySnapshot on the dispatcher and
        // blocks the raising thread until it finishes.
        Dispatcher.Invoke(() => ApplySnapshot(snapshot));
    }

    private void ApplySnapshot(SessionSnapshot snapshot)
    {
        // Every snapshot overwrites the local state, including the Accepted or Rejected value set
        // by the button handlers.
        _currentState = snapshot.State;
        _technicalLog.Write("state-changed", snapshot.SessionId, snapshot.State);
        switch (snapshot.State)
        {
            case SessionState.Created:
                SetStatus("Wartet auf Techniker", "#E7EEF8", "#172033");
                break;
            case SessionState.Claimed:
                TechnicianText.Text = (snapshot.TechnicianLabel ?? "Lokaler Techniker") +
                    " möchte eine Sitzung starten.";
                ConsentPanel.Visibility = WpfVisibility.Visible;
                ActivePanel.Visibility = WpfVisibility.Collapsed;
                SetStatus("Bestätigung nötig", "#FFF3CD", "#6F4A00");
                Activate();
                // Setting Topmost on and off again brings the window to the front once without
                // keeping it above other windows.
                Topmost = true;
                Topmost = false;
                AcceptButton.Focus();
                break;
            case SessionState.Accepted:
                SetStatus("Verbindung wird aufgebaut", "#FFF3CD", "#6F4A00");
                break;
            case SessionState.Connecting:
                ActivePanel.Visibility = WpfVisibility.Visible;
                SetStatus("Verbindung wird aufgebaut", "#FFF3CD", "#6F4A00");
                break;
            case SessionState.Active:
                // Input is enabled only on entering Active. Each terminal state disables it and
                // releases everything held.
                _input.Enable();
                ActivePanel.Visibility = WpfVisibility.Visible;
                ActiveDescriptionText.Text = "Ihr Bildschirm ist sichtbar. Maus und Tastatur können gesteuert werden.";
                SetStatus("Sitzung aktiv", "#FEECEB", "#8F1D17");
                break;
            case SessionState.Rejected:
                _input.DisableAndReleaseAll();
                SetTerminalUi("Anfrage abgelehnt", "Die Verbindung wurde nicht gestartet.");
                break;
            case SessionState.Expired:
                _input.DisableAndReleaseAll();
                SetTerminalUi("Adresse abgelaufen", "Die Adresse ist abgelaufen.");
                break;
            case SessionState.Ended:
                _input.DisableAndReleaseAll();
                // Ending stops capture and tells the page the remote side ended;
                // StopWebRtcTransportAsync skips the page call while closing.
                _ = StopWebRtcTransportAsync();
                SetTerminalUi("Sitzung beendet", "Alle Steuerungsmöglichkeiten sind deaktiviert.");
                break;
            case SessionState.Failed:
                _input.DisableAndReleaseAll();
                // A connection failure after the capture started must stop it as well.
                _ = _capture.StopAsync();
                SetTerminalUi("Verbindungsfehler", snapshot.ErrorMessage ?? "Die direkte Verbindung konnte nicht hergestellt werden.");
                break;
        }
    }

    private void SetTerminalUi(string status, string message)
    {
        ConsentPanel.Visibility = WpfVisibility.Collapsed;
        ActivePanel.Visibility = WpfVisibility.Collapsed;
        NewSessionButton.Visibility = WpfVisibility.Visible;
        SetStatus(status, "#E7EEF8", "#172033");
        // Only the connection-failure status also shows the message in the error panel; other
        // terminal states only change the status and buttons.
        if (status == "Verbindungsfehler")
        {
            ShowError(message);
        }
    }

    private async Task StopWebRtcTransportAsync()
    {
        await _capture.StopAsync();
        // Capture is always stopped. The page is left alone when it never loaded or the window is
        // closing and the WebView may already be disposed.
        if (!_webViewReady || _closing)
        {
            return;
        }
        try
        {
            await CustomerWebView.ExecuteScriptAsync("window.customerSession.stop('remote-ended', false)");
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void SetStatus(string text, string backgroundHex, string foregroundHex)
    {
        StatusBadgeText.Text = text;
        // The badge colors depend only on whether the text is exactly the active-session label;
        // any other text gets the second pair of colors.
        var active = text == "Sitzung aktiv";
        StatusBadge.Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(active ? "#95C11F" : "#3C3C3C")!);
        StatusBadgeText.Foreground = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(active ? "#151515" : "#FFFFFF")!);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = WpfVisibility.Visible;
    }

    private void Capture_FrameCaptured(object? sender, CapturedScreenFrame frame)
    {
        // Runs on the capture's thread, so counters and the pending flag use Interlocked.
        var capturedCount = Interlocked.Increment(ref _capturedFrameCount);
        if (capturedCount == 1 || capturedCount % 100 == 0)
        {
            _technicalLog.Write("native-frame-captured", _session?.SessionId, _currentState,
                frame: capturedCount, width: frame.Width, height: frame.Height,
                payloadSize: frame.JpegBytes.Length, captureMilliseconds: frame.CaptureMilliseconds);
        }
        // If a post is still queued, this frame is dropped instead of queued. The page then gets
        // the newest frame once the UI thread is free, instead of a growing backlog.
        if (Interlocked.Exchange(ref _frameDispatchPending, 1) != 0)
        {
            return;
        }
        _ = Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Frames queued before a state change are checked again here and dropped unless
                // the session is Accepted, Connecting or Active.
                if (_webViewReady && !_closing &&
                    _currentState is SessionState.Accepted or SessionState.Connecting or SessionState.Active)
                {
                    PostScreenFrame(frame);
                    var bridgedCount = Interlocked.Increment(ref _bridgedFrameCount);
                    if (bridgedCount == 1 || bridgedCount % 100 == 0)
                    {
                        _technicalLog.Write("frame-sent-to-webview", _session?.SessionId, _currentState,
                            frame: bridgedCount, width: frame.Width, height: frame.Height,
                            payloadSize: frame.JpegBytes.Length, captureMilliseconds: frame.CaptureMilliseconds);
                    }
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception from posting cannot block every
                // later frame.
                Interlocked.Exchange(ref _frameDispatchPending, 0);
            }
        });
    }

    private void PostScreenFrame(CapturedScreenFrame frame)
    {
        try
        {
            // The JPEG bytes are copied into a WebView2 shared buffer, and the page gets read-only
            // access. The using disposes the host's buffer handle after posting.
            using var sharedBuffer = CustomerWebView.CoreWebView2!.Environment.CreateSharedBuffer((ulong)frame.JpegBytes.Length);
            using (var stream = sharedBuffer.OpenStream())
            {
                stream.Write(frame.JpegBytes);
            }
            var metadata = JsonSerializer.Serialize(new
            {
                type = "screen-frame-binary",
                width = frame.Width,
                height = frame.Height,
                captureMilliseconds = frame.CaptureMilliseconds
            });
            CustomerWebView.CoreWebView2.PostSharedBufferToScript(
                sharedBuffer,
                CoreWebView2SharedBufferAccess.ReadOnly,
                metadata);
        }
        catch (COMException)
        {
            // If shared buffers fail or are not available, the frame is sent as base64 inside a
            // JSON message instead.
            CustomerWebView.CoreWebView2!.PostWebMessageAsJson(SerializeScreenFrame(frame));
        }
        catch (NotImplementedException)
        {
            CustomerWebView.CoreWebView2!.PostWebMessageAsJson(SerializeScreenFrame(frame));
        }
    }

    /// <summary>
    /// Internal and static; builds the fallback message with the JPEG bytes as base64 plus the same
    /// metadata as the binary path.
    /// </summary>
    internal static string SerializeScreenFrame(CapturedScreenFrame frame) =>
        JsonSerializer.Serialize(new
        {
            type = "screen-frame",
            jpegBase64 = Convert.ToBase64String(frame.JpegBytes),
            width = frame.Width,
            height = frame.Height,
            captureMilliseconds = frame.CaptureMilliseconds
        });

    private void Capture_CaptureFailed(object? sender, string message)
    {
        // Capture failures are raised off the UI thread, so the handling is queued on the
        // dispatcher.
        _ = Dispatcher.BeginInvoke(() =>
        {
            _input.DisableAndReleaseAll();
            _technicalLog.Write("native-capture-failed", _session?.SessionId, _currentState,
                detail: "screen-capture-failed");
            ShowError(message);
            if (_session is not null)
            {
                if (_centralServer is null)
                {
                    _sessions.Fail(_session.CustomerToken, "screen-capture-failed", message);
                }
                else
                {
                    // Fire-and-forget: any failure of this central call is not observed here.
                    _ = _centralServer.FailAsync(_session.CustomerToken, "screen-capture-failed", message, _shutdown.Token);
                }
            }
        });
    }

    private bool IsTrustedCustomerSource(string source)
    {
        if (_server is null || !Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) ||
            !Uri.TryCreate(_server.BaseUrl, UriKind.Absolute, out var localUri))
        {
            return false;
        }
        // Scheme and host are compared case-insensitively, the port exactly, and the path
        // ordinally. The query string and fragment are not part of AbsolutePath, so they do not
        // matter.
        return string.Equals(sourceUri.Scheme, localUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(sourceUri.Host, localUri.Host, StringComparison.OrdinalIgnoreCase) &&
            sourceUri.Port == localUri.Port &&
            string.Equals(sourceUri.AbsolutePath, "/customer.html", StringComparison.Ordinal);
    }

    private void WriteWebViewDiagnostic(JsonElement root)
    {
        if (_session is null || !root.TryGetProperty("eventName", out var eventNameElement))
        {
            return;
        }
        var eventName = eventNameElement.GetString();
        // Only these event names are logged; any other name, or a missing one, is ignored.
        if (eventName is not ("capture-requested" or "first-frame-drawn" or "offer-sent" or
            "ice-config" or "peer-connected" or "ice-candidate" or "ice-state" or "ice-error" or
            "ice-restart" or "video-codecs"))
        {
            return;
        }
        int? width = null;
        int? height = null;
        if (root.TryGetProperty("detail", out var detailElement))
        {
            // A detail such as "1920x1080" gives width 1920 and height 1080. Anything that does
            // not split into two integers leaves both null.
            var dimensions = (detailElement.GetString() ?? string.Empty).Split('x');
            if (dimensions.Length == 2 && int.TryParse(dimensions[0], out var parsedWidth) &&
                int.TryParse(dimensions[1], out var parsedHeight))
            {
                width = parsedWidth;
                height = parsedHeight;
            }
        }
        string? diagnosticDetail = null;
        if (eventName.StartsWith("ice-", StringComparison.Ordinal) &&
            root.TryGetProperty("detail", out var iceDetailElement))
        {
            var rawDetail = iceDetailElement.GetString() ?? string.Empty;
            // For ice-* events the detail keeps only ASCII letters, digits and hyphens, cut to 32
            // characters. For example, "state: failed!" becomes "statefailed". An empty result is
            // logged as no detail.
            var normalizedDetail = new string(rawDetail.Where(character =>
                char.IsAsciiLetterOrDigit(character) || character == '-').Take(32).ToArray());
            diagnosticDetail = normalizedDetail.Length > 0 ? normalizedDetail : null;
        }
        _technicalLog.Write("webview-" + eventName, _session.SessionId, _currentState, width: width, height: height,
            detail: diagnosticDetail);
    }

    private async Task SendClipboardTextToWebViewAsync()
    {
        string text;
        try
        {
            text = WpfClipboard.ContainsText() ? WpfClipboard.GetText() : string.Empty;
        }
        catch (ExternalException)
        {
            ShowError("Die lokale Zwischenablage ist momentan durch eine andere Anwendung belegt.");
            return;
        }
        // Over-long text is refused with a message. The limit is the same one applied to writes
        // from the page.
        if (text.Length > 16_384)
        {
            ShowError("Der Zwischenablagetext ist für Phase 1 zu gross (maximal 16 384 Zeichen).");
            return;
        }
        await CustomerWebView.ExecuteScriptAsync(
            "window.customerSession.sendClipboardText(" + JsonSerializer.Serialize(text) + ")");
    }

    private async void ClipboardTimer_Tick(object? sender, EventArgs e)
    {
        if (_currentState != SessionState.Active || !_webViewReady || _closing)
        {
            return;
        }
        try
        {
            // The clipboard sequence number lets each tick skip unchanged content without opening
            // or reading the clipboard.
            var sequenceNumber = ClipboardImageTransfer.GetSequenceNumber();
            if (sequenceNumber == _lastClipboardSequence)
            {
                return; // Avoid reading/encoding clipboard contents while nothing changed.
            }
            if (ClipboardImageTransfer.TryReadPng(out var pngBase64, out var imageFingerprint))
            {
                // The sequence is stored only once the clipboard was read, so a read that fails
                // while another application holds the clipboard is retried on the next tick.
                _lastClipboardSequence = sequenceNumber;
                // An image that matches the last one written or sent is not sent again; the
                // sequence is still recorded.
                if (imageFingerprint == _lastClipboardImageFingerprint)
                {
                    return;
                }
                _lastClipboardImageFingerprint = imageFingerprint;
                _lastClipboardText = null;
                await CustomerWebView.ExecuteScriptAsync(
                    "window.customerSession.sendClipboardImage(" + JsonSerializer.Serialize(pngBase64) + ")");
                return;
            }
            var text = WpfClipboard.ContainsText() ? WpfClipboard.GetText() : string.Empty;
            // Text is read only when no image was read; the sequence is recorded before the size
            // and duplicate checks.
            _lastClipboardSequence = sequenceNumber;
            // Text over 16,384 characters and a repeat of the last text are skipped, so a page
            // write is not sent back.
            if (text.Length > 16_384 || text == _lastClipboardText)
            {
                return;
            }
            _lastClipboardText = text;
            _lastClipboardImageFingerprint = null;
            await CustomerWebView.ExecuteScriptAsync(
                "window.customerSession.sendClipboardText(" + JsonSerializer.Serialize(text) + ")");
        }
        catch (ExternalException)
        {
            // The source application may hold the clipboard briefly; the next tick retries.
        }
        catch (InvalidOperationException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The second Close() at the end comes back in here. Because _closing is already set, it
        // returns at once and the close goes ahead.
        if (_closing)
        {
            return;
        }
        _closing = true;
        _clipboardTimer.Stop();
        // The first close is cancelled so the async cleanup below can finish before the window
        // really closes.
        e.Cancel = true;
        _input.DisableAndReleaseAll();
        Hide();
        // Cancelling the token stops the status poller and any pending central-server calls that
        // use it.
        _shutdown.Cancel();
        await _capture.StopAsync();
        if (_session is not null)
        {
            if (_centralServer is null)
            {
                _sessions.End(_session.CustomerToken);
            }
            else
            {
                // Ending on the central server gets its own three-second token, since _shutdown is
                // already cancelled. Failures or timeouts here do not stop the close.
                using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try
                {
                    await _centralServer.EndAsync(_session.CustomerToken, closeTimeout.Token);
                }
                catch (HttpRequestException)
                {
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
        if (_server is not null)
        {
            await _server.DisposeAsync();
        }
        if (_lanDiscovery is not null)
        {
            await _lanDiscovery.DisposeAsync();
        }
        if (_transportWindow is not null)
        {
            // The WebView is disposed before its window is closed and before its profile folder is
            // deleted.
            CustomerWebView.Dispose();
        }
        _transportWindow?.Close();
        _centralServer?.Dispose();
        TryDeleteWebViewData();
        // Cancel is reset so this pass does not block the close. Close() then starts the real
        // close, which the _closing check lets through.
        e.Cancel = false;
        Close();
    }

    private void TryDeleteWebViewData()
    {
        if (string.IsNullOrWhiteSpace(_webViewUserDataFolder))
        {
            return;
        }
        try
        {
            var path = Path.GetFullPath(_webViewUserDataFolder);
            // Only folders under the app's own temp root are deleted. This guards against an
            // unexpected path in the field.
            var expectedRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "welrira-fernsupport"));
            if (path.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase) && Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // The folder is owned by this process. A failure is deliberately non-fatal during shutdown.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Splits a twelve-character code into three groups of four: "123456789012" becomes "1234 5678
    /// 9012". Shorter input makes Substring throw.
    /// </summary>
    private static string FormatCode(string code) => string.Join(' ', Enumerable.Range(0, 3).Select(index => code.Substring(index * 4, 4)));

    /// <summary>
    /// Missing runtime and DNS lookup failures get fixed messages. Any other message has its
    /// control characters, such as newlines, removed before display.
    /// </summary>
    private static string SafeMessage(Exception exception) => exception switch
    {
        WebView2RuntimeNotFoundException => "Microsoft Edge WebView2 Runtime fehlt. Bitte WebView2 installieren und erneut starten.",
        HttpRequestException { InnerException: System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound } } => "Der Servername konnte nicht aufgelöst werden. Bitte Internet- und DNS-Verbindung prüfen und erneut versuchen.",
        _ => new string(exception.Message.Where(character => !char.IsControl(character)).ToArray())
    };

    private async Task PollCentralStatusAsync(SessionHandle session, CancellationToken cancellationToken)
    {
        SessionState? lastState = null;
        // The loop ends once this session is no longer current, so a poller never applies
        // snapshots to a newer session.
        while (!cancellationToken.IsCancellationRequested && _session?.SessionId == session.SessionId)
        {
            try
            {
                var snapshot = await _centralServer!.StatusAsync(session.CustomerToken, cancellationToken);
                // Only state changes are applied, so repeated polls with the same state do not log
                // or touch the UI again.
                if (snapshot.State != lastState)
                {
                    lastState = snapshot.State;
                    await Dispatcher.InvokeAsync(() => ApplySnapshot(snapshot));
                }
                // A terminal state ends polling. The next session needs a new poller, started by
                // StartNewSessionAsync.
                if (snapshot.State.IsTerminal())
                {
                    return;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                await Dispatcher.InvokeAsync(() => ShowError("Vermittlungsserver nicht erreichbar: " + SafeMessage(exception)));
            }
            // Polls every 500 ms. If cancellation hits during this delay, the exception leaves the
            // method and ends the task as cancelled.
            await Task.Delay(500, cancellationToken);
        }
    }
}
