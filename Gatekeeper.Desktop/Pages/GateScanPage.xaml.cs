/*
 * Runs a gate's scanning screen: badge payloads arrive from BadgeScanner's Scanned event or from
 * text typed into ScanInput and ended with Enter, and both paths go to Preview. Preview checks the
 * payload against AppState.Gate without recording it. It then records through Scan at once
 * (automatic admission, warnings, denials) or leaves an amber card that waits for Admit, Deny or
 * Override. Scan records with the direction captured at preview, redraws the result through Show
 * and starts a sync. _lastPayload, _last and _pendingDirection carry one scan from preview to the
 * operator's follow-up action. Three timers drive the periodic sync, the clock and the return to
 * idle.
 */
using Gatekeeper.Client;
using Gatekeeper.Domain;
using Gatekeeper.Contracts;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class GateScanPage : Page
{
    /// <summary>
    /// Runs only between OnNavigatedTo and OnNavigatedFrom; each tick calls SyncAsync to refresh
    /// the connectivity line.
    /// </summary>
    private readonly DispatcherTimer _sync = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Payload of the latest preview or scan. Admit, Deny and Override all re-record this value,
    /// and each does nothing while it is still null before the first scan.
    /// </summary>
    private string? _lastPayload;
    /// <summary>
    /// Direction captured when a scan is previewed, so that a later Admit or Deny records with the
    /// same direction that was shown.
    /// </summary>
    private ScanDirection _pendingDirection = ScanDirection.In;
    /// <summary>
    /// Latest result; LoadPhotoAsync compares its attendee id to discard a photo that arrives after
    /// a newer scan replaced it.
    /// </summary>
    private LocalScanResult? _last;
    /// <summary>
    /// Taken from the selected gate's Direction; it stays In until a gate is selected.
    /// </summary>
    private ScanDirection _scanDirection = ScanDirection.In;
    /// <summary>
    /// Cache key for _photoBitmap: the attendee id when that attendee has a photo path, otherwise
    /// null.
    /// </summary>
    private Guid? _photoAttendeeId;
    private BitmapImage? _photoBitmap;

    /// <summary>
    /// Show maps its resource key names onto these stage colours, and any unmatched key falls back
    /// to StageRed.
    /// </summary>
    static readonly SolidColorBrush StageIdle = new(Windows.UI.Color.FromArgb(255, 35, 43, 58));
    static readonly SolidColorBrush StageGreen = new(Windows.UI.Color.FromArgb(255, 11, 143, 82));
    static readonly SolidColorBrush StageBlue = new(Windows.UI.Color.FromArgb(255, 11, 101, 194));
    static readonly SolidColorBrush StageAmber = new(Windows.UI.Color.FromArgb(255, 194, 106, 5));
    static readonly SolidColorBrush StageRed = new(Windows.UI.Color.FromArgb(255, 200, 30, 58));

    /// <summary>
    /// _reset has no fixed interval; ShowStage sets it for each result.
    /// </summary>
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer _reset = new();
    /// <summary>
    /// Tracks the presenter state so that SetFullScreen can return early when nothing would change.
    /// </summary>
    bool _fullScreen;

    public GateScanPage()
    {
        // InitializeComponent must run before any named control (Gate, GateNote, EventName) is
        // touched.
        InitializeComponent();
        Gate.ItemsSource = AppState.Gates;
        // One scanner per gate: a scanner account is assigned to a gate and its direction is
        // fixed there, and only there.
        // Anyone else at a shared machine may still switch the screen between gates.
        if (AppState.MyGate is { } mine)
        {
            // The combo is disabled so that a scanner account cannot move to another gate;
            // Gate_SelectionChanged derives the direction from whichever gate is selected.
            Gate.SelectedItem = AppState.Gates.FirstOrDefault(g => g.Id == mine.Id);
            Gate.IsEnabled = false;
            GateNote.Text = "Assigned to you · direction locked by gate configuration";
        }
        else if (AppState.Gates.Count > 0)
        {
            Gate.SelectedIndex = 0;
        }
        else
        {
            GateNote.Text = "No gates yet: add them on Events";
        }
        EventName.Text = AppState.CurrentEvent?.Name ?? "";
        // Draws the mode text for the default In direction before any sync has run.
        ShowMode();
        // Handlers are attached once here; the timers themselves are started and stopped
        // elsewhere.
        _sync.Tick += async (_, _) => await SyncAsync();
        _clock.Tick += (_, _) => Clock.Text = DateTime.Now.ToString("HH:mm");
        _reset.Tick += (_, _) => ShowIdle();
        // The clock text is set at once on load so it does not stay blank until the first
        // one-second tick.
        Loaded += (_, _) =>
        {
            Clock.Text = DateTime.Now.ToString("HH:mm");
            _clock.Start();
            // Kiosk accounts go straight into full screen.
            if (AppState.Api.CurrentUser?.Role == StaffRole.GateStaff) SetFullScreen(true);
        };
        // Leaving full screen on unload returns the main window to its normal presenter and shows
        // the sidebar again; the sync timer is stopped in OnNavigatedFrom instead.
        Unloaded += (_, _) => { _clock.Stop(); _reset.Stop(); SetFullScreen(false); };
    }

    /// <summary>The result card is all that is shown when not idle: the whole stage.</summary>
    void ShowStage(SolidColorBrush colour, TimeSpan? resetAfter)
    {
        // A null resetAfter keeps the card up until the operator acts, which is how preview cards
        // wait for Admit or Deny.
        ResultBar.Background = colour;
        IdlePanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        // Stopping before restarting means a second scan inside the hold window starts a fresh
        // countdown instead of inheriting the old one.
        _reset.Stop();
        if (resetAfter is { } after) { _reset.Interval = after; _reset.Start(); }
    }

    void ShowIdle()
    {
        // Stopping the timer here keeps a pending tick from calling ShowIdle again over a newer
        // card.
        _reset.Stop();
        ResultBar.Background = StageIdle;
        ResultPanel.Visibility = Visibility.Collapsed;
        IdlePanel.Visibility = Visibility.Visible;
        // Hiding AdmitButton also turns off Enter admission, because Admit_Invoked checks whether
        // that button is visible.
        AdmitButton.Visibility = DenyButton.Visibility = OverrideButton.Visibility = Visibility.Collapsed;
        FocusStage();
    }

    /// <summary>
    /// Focuses the page itself, which Admit_Invoked requires before Enter admits.
    /// </summary>
    void FocusStage() => Focus(FocusState.Programmatic);

    void Settings_Closed(object sender, object e) => FocusStage();

    void Gate_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Gate.SelectedItem is GateDto gate)
        {
            GateTitle.Text = gate.Name;
            // The entry or exit direction comes only from the gate record, never from the
            // operator.
            _scanDirection = gate.Direction;   // the gate decides: entry means entry
            _pendingDirection = gate.Direction;
        }
        else GateTitle.Text = "No gate";
        ShowMode();
        // Clears any card left over from the previously selected gate.
        ShowIdle();
    }

    void ShowMode()
    {
        // Returns early while ModeText is null, so a call made before that element exists does
        // nothing.
        if (ModeText is null) return;
        var isIn = _scanDirection == ScanDirection.In;
        // Reads the admission mode from AppState.Gate, not from the combo; with no gate loaded the
        // mode counts as identity confirmation.
        var automatic = AppState.Gate?.AdmissionMode == AdmissionMode.Automatic;
        DirectionText.Text = isIn ? "↓  ENTRY / IN" : "↑  EXIT / OUT";
        DirectionBadge.Background = isIn ? StageGreen : StageBlue;
        // For example, an entry gate in automatic mode reads "ENTRY gate · every scan records IN ·
        // locked by gate configuration · automatic admission".
        ModeText.Text = (isIn ? "ENTRY gate · every scan records IN" : "EXIT gate · every scan records OUT")
            + " · locked by gate configuration · "
            + (automatic ? "automatic admission" : "identity confirmation");
        IdleInstruction.Text = automatic ? "Valid badges are processed automatically for this event"
            : "Hold the QR code on the badge in front of the scanner";
        AutomaticAdmissionCard.Visibility = automatic ? Visibility.Visible : Visibility.Collapsed;
    }

    void FullScreen_Click(object sender, RoutedEventArgs e) => SetFullScreen(!_fullScreen);

    void Escape_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // Escape is consumed only in full screen; otherwise it passes on to other handlers.
        if (_fullScreen) { SetFullScreen(false); args.Handled = true; }
    }

    void SetFullScreen(bool on)
    {
        // The early return makes repeated calls harmless, such as the call in Unloaded when full
        // screen was never entered.
        if (_fullScreen == on || App.MainWindow is not MainWindow window) return;
        _fullScreen = on;
        window.AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
        // The sidebar is hidden for exactly as long as the window is full screen.
        window.SetSidebarVisible(!on);
        FullScreenButton.Content = on ? "Exit full screen (Esc)" : "⛶  Full screen";
        FocusStage();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Each subscription made here is removed in OnNavigatedFrom, and the scanner is started on
        // the window's root content.
        _sync.Start();
        BadgeScanner.Scanned += OnScanned;
        BadgeScanner.StatusChanged += ShowScannerStatus;
        if (App.MainWindow?.Content is { } root) BadgeScanner.Start(root);
        ShowScannerStatus();
        FocusStage();
        // Syncs immediately instead of waiting 30 seconds for the first tick.
        await SyncAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _sync.Stop();
        BadgeScanner.Scanned -= OnScanned;
        BadgeScanner.StatusChanged -= ShowScannerStatus;
        // Unsubscribes before stopping, so no scan event reaches this page after it has been left.
        BadgeScanner.Stop();
    }

    void OnScanned(string payload)
    {
        // Clears the typed box so that leftover text is not submitted with a later Enter.
        ScanInput.Text = "";
        ScannerLast.Text = $"· last scan {DateTime.Now:HH:mm:ss}";
        Preview(payload);
    }

    void ShowScannerStatus()
    {
        ScannerStatus.Text = BadgeScanner.Status;
        // The dot colour comes from app resources, green-keyed when the scanner reports healthy
        // and error-keyed otherwise.
        ScannerDot.Fill = (Brush)Application.Current.Resources[BadgeScanner.IsHealthy ? "SuccessBrush" : "ErrorBrush"];
    }

    async void ScannerSettings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is built in code, and nothing is applied unless Save is pressed.
        var current = BadgeScanner.Settings;
        var keyboard = new RadioButton { Content = "Keyboard mode: USB or Bluetooth scanner that types the code (most scanners)", GroupName = "mode",
            IsChecked = current.Mode == ScannerMode.Keyboard };
        var serial = new RadioButton { Content = "Serial port: Bluetooth (SPP) or USB scanner that shows up as a COM port", GroupName = "mode",
            IsChecked = current.Mode == ScannerMode.Serial };
        var ports = BadgeScanner.SerialPorts();
        var portList = new ComboBox { Header = "COM port", ItemsSource = ports, PlaceholderText = ports.Length == 0 ? "No COM ports found" : "Choose a port", MinWidth = 160 };
        // Keeps the saved port only if it is still listed; otherwise the first port is chosen.
        // With no ports nothing is selected, and PortName is saved as null.
        if (current.PortName is { } wanted && ports.Contains(wanted)) portList.SelectedItem = wanted;
        else if (ports.Length > 0) portList.SelectedIndex = 0;
        // A saved rate not in this list leaves nothing selected, and saving then falls back to
        // 9600.
        var rate = new ComboBox { Header = "Speed (baud)", ItemsSource = new[] { 9600, 19200, 38400, 57600, 115200 }, SelectedItem = current.BaudRate, MinWidth = 140 };
        var serialPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { portList, rate } };
        // The port and speed pickers appear only while serial mode is checked.
        void showPanel() => serialPanel.Visibility = serial.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        keyboard.Checked += (_, _) => showPanel();
        serial.Checked += (_, _) => showPanel();
        showPanel();
        var help = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            Text = "Keyboard mode: pair the Bluetooth scanner in Windows (Settings → Bluetooth & devices) or plug in the USB cable, " +
                   "then just scan on this screen. Any keyboard layout works. The scanner should end each scan with Enter (most do by default).\n" +
                   "Serial port: pair the scanner, then pick the COM port Windows assigned (Device Manager → Ports). Most scanners use 9600 baud.",
        };
        // Shows the last raw data received, which lets the operator see what the scanner actually
        // sent.
        var capture = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Text = BadgeScanner.LastRaw is { } raw ? $"Last data received ({BadgeScanner.LastScanAt:HH:mm:ss}): {raw}" : "No scan received yet." };
        var dialog = new ContentDialog { Title = "Scanner settings", PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            Content = new StackPanel { Width = 460, Spacing = 12, Children = { keyboard, serial, serialPanel, help, capture } } };
        // Cancel or dismissal returns before any setting changes.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        BadgeScanner.Apply(new ScannerSettings
        {
            Mode = serial.IsChecked == true ? ScannerMode.Serial : ScannerMode.Keyboard,
            PortName = portList.SelectedItem as string,
            BaudRate = rate.SelectedItem is int baud ? baud : 9600,
        });
        // Refreshes the status text and dot after Apply, since the mode or port may have changed.
        ShowScannerStatus();
        FocusStage();
    }

    async Task SyncAsync()
    {
        // SyncOnceAsync reports whether the device is online; ShowMode then re-reads the admission
        // mode, which the sync may have updated.
        var online = await AppState.SyncOnceAsync();
        var gate = AppState.Gate;
        ShowMode();
        // For example "● online · outbox 3 · 250 attendees"; the offline text leaves out the
        // attendee count.
        Connectivity.Text = online
            ? $"● online · outbox {gate?.OutboxDepth ?? 0} · {gate?.AttendeeCount ?? 0} attendees"
            : $"● offline · outbox {gate?.OutboxDepth ?? 0}";
        Connectivity.Foreground = new SolidColorBrush(online
            ? Windows.UI.Color.FromArgb(255, 0x1A, 0xCD, 0x77)
            : Windows.UI.Color.FromArgb(255, 0xFF, 0xB1, 0x68));
    }

    void ScanInput_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Only Enter submits. Text that normalizes to empty is dropped, but the box is cleared
        // either way.
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        var payload = BadgeScanner.Normalize(ScanInput.Text);
        ScanInput.Text = "";
        if (payload.Length > 0) Preview(payload);
    }

    void Preview(string payload)
    {
        var gate = AppState.Gate;
        // With no gate data loaded, a scan is ignored entirely and nothing is shown.
        if (gate is null) return;
        var now = DateTimeOffset.UtcNow;
        var direction = _scanDirection;
        // Evaluate only previews the payload; recording happens in Scan, possibly later from a
        // button.
        var r = gate.Evaluate(payload, direction, now);
        _last = r;
        _lastPayload = payload;
        _pendingDirection = direction;
        // Order of decisions: automatic admission and warnings are recorded as admitted at once.
        // Otherwise the card is shown, waiting for staff when the result is admittable. A denial
        // is recorded immediately after it is shown.
        if (GateScanPresentation.ShouldAutoAdmit(gate.AdmissionMode, r))
        {
            Scan(payload, admit: true, isOverride: false, note: "Automatically admitted by event configuration");
            return;
        }
        if (r.IsWarning) { Scan(payload, admit: true, isOverride: false, note: null); return; }
        Show(r, direction, previewOnly: r.Admittable);
        // Scan then redraws the card with the recorded denial, which adds the hold timer, the
        // sound and the last-scan entry.
        if (r.IsDenied) Scan(payload, admit: false, isOverride: false, note: null);
    }

    void Scan(string payload, bool admit, bool isOverride, string? note)
    {
        var gate = AppState.Gate;
        if (gate is null) return;
        // Uses the direction from preview time, so a confirmation always matches the direction the
        // operator saw.
        var direction = _pendingDirection;
        // The gate id comes from the combo's selected item and is null when nothing is selected.
        _last = gate.Scan(payload, direction, (Gate.SelectedItem as GateDto)?.Id, DateTimeOffset.UtcNow, admit, isOverride, note);
        _lastPayload = payload;
        Show(_last, direction, previewOnly: false);
        // Fire-and-forget sync after each recorded scan, so the outbox is pushed without waiting
        // for the next timer tick.
        _ = SyncAsync();
    }

    void Show(LocalScanResult r, ScanDirection direction, bool previewOnly)
    {
        var a = r.Attendee;
        AttendeeName.Text = a is null ? "Unknown badge" : $"{a.FirstName} {a.LastName}";
        Initials.Text = a is null ? "?"
            : $"{a.FirstName.FirstOrDefault()}{a.LastName.FirstOrDefault()}".ToUpperInvariant();
        ShowIdentityPhoto(a);
        // Falls back to the raw country code when Countries.ByCode finds no match.
        Line1.Text = a is null ? "" : (Countries.ByCode(a.CountryCode)?.Name ?? a.CountryCode) + " · " + a.RoleName;
        Line2.Text = a is null ? "" : $"{a.Organisation} · badge v{a.BadgeVersion} · {a.BadgeStatus}";
        Line3.Text = a?.LastScanAt is { } last ? $"Last scan {last.LocalDateTime:g}" : "";
        // This is true only for InvalidSignature or UnknownBadge whose raw text neither starts
        // with "V1." nor passes BadgeCode.LooksLikeCode. For example, a product barcode read by
        // mistake is shown as INVALID instead of as an unknown attendee.
        var notABadge = r.Result is
            ScanResult.InvalidSignature or ScanResult.UnknownBadge
            && _lastPayload is { } raw
            && !(raw.StartsWith("V1.", StringComparison.Ordinal) || Gatekeeper.Domain.Security.BadgeCode.LooksLikeCode(raw));
        // The first matching case wins: not-a-badge, then preview, then an admittable badge
        // refused by staff, then the result code. For example, Ok on an exit gate gives OUT with
        // InfoBrush, which shows the blue stage.
        var (state, title, colour) = notABadge ? ("INVALID", "NOT A GATEKEEPER BADGE", "ErrorBrush")
            : previewOnly ? (direction == ScanDirection.In ? "IN" : "OUT", "CHECK PHOTO AND IDENTITY", "WarningBrush")
            : !r.Admitted && r.Admittable ? ("DENIED", "DENIED BY GATE STAFF", "ErrorBrush")
            : r.Result switch
            {
                ScanResult.Ok when direction == ScanDirection.Out => ("OUT", "EXIT RECORDED · PERSON IS OUTSIDE", "InfoBrush"),
                ScanResult.Ok => ("IN", "ENTRY APPROVED · PERSON IS INSIDE", "SuccessBrush"),
                ScanResult.DuplicateIn => ("DUPLICATE", "ALREADY INSIDE · NO STATE CHANGE", "ErrorBrush"),
                ScanResult.OutWithoutIn => ("DUPLICATE", "ALREADY OUTSIDE · NO STATE CHANGE", "ErrorBrush"),
                _ => (r.Admitted ? "OVERRIDE" : "DENIED", r.Admitted ? $"ADMITTED BY OVERRIDE · {r.Result}" : Describe(r.Result), "ErrorBrush"),
            };
        ResultState.Text = state;
        ResultTitle.Text = title;
        // Appends one explanation at most; denials that were not admitted use Detail, which
        // returns empty text for results it does not name.
        ResultDetail.Text = $"{DateTime.Now:HH:mm:ss} · {(direction == ScanDirection.In ? "ENTRY" : "EXIT")} gate · recorded by {AppState.Api.CurrentUser?.Username}"
            + (notABadge ? " · The scanner read “" + Shorten(_lastPayload) + "”, which is not a badge from this system (it looks like a product or other barcode). Scan the QR code on the attendee's badge."
               : r.Result == ScanResult.DuplicateIn ? " · This attendee was already inside before the scan."
               : r.Result == ScanResult.OutWithoutIn ? " · This attendee was already outside before the scan."
               : r.IsDenied && !r.Admitted ? " · " + Detail(r.Result) : "");
        // Replaces the name set above so that a stray barcode is not shown as an unknown attendee.
        if (notABadge) AttendeeName.Text = "Not a badge";
        var brush = colour switch { "SuccessBrush" => StageGreen, "InfoBrush" => StageBlue, "WarningBrush" => StageAmber, _ => StageRed };
        // Previews pass null and stay on screen; recorded results return to idle after
        // GateScanPresentation.ResultHold.
        ShowStage(brush, previewOnly ? null : GateScanPresentation.ResultHold(r.Result, r.Admitted));
        // Admit and Deny appear together and only on preview cards.
        AdmitButton.Visibility = previewOnly ? Visibility.Visible : Visibility.Collapsed;
        // Override is offered only after a recorded denial for Revoked or Replay. Other
        // denials offer no way to admit.
        OverrideButton.Visibility = !previewOnly && r.IsDenied && !r.Admitted && r.Result is ScanResult.Revoked or ScanResult.Replay ? Visibility.Visible : Visibility.Collapsed;
        DenyButton.Visibility = previewOnly ? Visibility.Visible : Visibility.Collapsed;
        if (!previewOnly)
        {
            // Only recorded results update the last-scan card and play a sound: GoBack for
            // warnings or refusals, Invoke otherwise.
            RememberLastScan(state, AttendeeName.Text, brush);
            ElementSoundPlayer.Play(r.Result.IsWarning() || !r.Admitted ? ElementSoundKind.GoBack : ElementSoundKind.Invoke);
        }
        FocusStage();
    }

    void ShowIdentityPhoto(SyncAttendee? attendee)
    {
        // The photo key is null when the attendee has no photo path. A repeat scan of the same
        // attendee reuses the cached bitmap instead of fetching it again; a photo that did not load
        // is fetched again.
        Guid? photoId = attendee?.PhotoPath is null ? null : attendee.Id;
        // A hit on the cache key reuses the loaded bitmap without a fetch.
        if (_photoAttendeeId == photoId && _photoBitmap is not null)
        {
            Photo.Source = _photoBitmap;
            Photo.Visibility = Visibility.Visible;
            Initials.Visibility = Visibility.Collapsed;
            return;
        }
        // The key is set before the load starts, so the bitmap that arrives is cached under this
        // attendee; initials show until it arrives.
        _photoAttendeeId = photoId;
        _photoBitmap = null;
        Photo.Source = null;
        Photo.Visibility = Visibility.Collapsed;
        Initials.Visibility = Visibility.Visible;
        // Fire-and-forget; the scan card does not wait for the photo.
        if (photoId is { } id) _ = LoadPhotoAsync(id);
    }

    void RememberLastScan(string status, string name, SolidColorBrush colour)
    {
        LastScanStatus.Text = status;
        LastScanStatus.Foreground = colour;
        LastScanName.Text = name;
        LastScanTime.Text = DateTime.Now.ToString("HH:mm:ss");
        LastScanCard.Visibility = Visibility.Visible;
    }

    async Task LoadPhotoAsync(Guid attendeeId)
    {
        try
        {
            var evt = AppState.CurrentEvent;
            if (evt is null) return;
            var bytes = await AppState.Api.GetAttendeePhotoAsync(evt.Id, attendeeId);
            // Drops the photo if none was returned or another attendee's result is now showing.
            // For example, if A is scanned and then B, a late photo for A is discarded.
            if (bytes is null || _last?.Attendee?.Id != attendeeId) return;
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var writer = new Windows.Storage.Streams.DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                // Detached so disposing the writer leaves the stream open for the bitmap.
                writer.DetachStream();
            }
            // Rewinds after writing so that the bitmap decodes from the first byte.
            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            // The cached bitmap lets ShowIdentityPhoto show it again on a repeat scan without
            // fetching it.
            _photoBitmap = bitmap;
            Photo.Source = bitmap;
            Photo.Visibility = Visibility.Visible;
            Initials.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // A missing photo leaves the scan result exactly as recorded.
        }
    }

    // ---------- one-tap admission ----------
    // The gate holds the result on screen when there is anyone to talk to (a badge that is
    // not enough to decide from, or a person needing an override), so the one useful thing the
    // operator can do is act on it. Admit re-checks the scan through the same single code path
    // as a fresh scan, so a new badge scanned meanwhile cannot leak state into it.
    void Admit_Click(object sender, RoutedEventArgs e) => AdmitPending();

    // The result card, not the input box, owns Enter (KeyboardAccelerator on the page).
    // Admitting has to fire while the operator is looking at the result, and an Enter left over
    // from scanning should do nothing now that there is a button for that.
    void Admit_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // True only when the page itself holds focus, which FocusStage sets after each card.
        var stageHasFocus = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) == this;
        // All four conditions go to GateScanKeyboard.ShouldAdmitOnEnter: a payload exists, Admit
        // is visible, Admit is enabled, and the stage has focus.
        if (!GateScanKeyboard.ShouldAdmitOnEnter(
            _lastPayload is not null, AdmitButton.Visibility == Visibility.Visible,
            AdmitButton.IsEnabled, stageHasFocus)) return;
        AdmitPending();
        // Marked handled only when it admits, so an Enter that is not used keeps routing.
        args.Handled = true;
    }

    void AdmitPending()
    {
        // Re-records the previewed payload through Scan, so the confirmation goes through the same
        // recording path as any scan.
        if (_lastPayload is null) return;
        Scan(_lastPayload, admit: true, isOverride: false, note: "Identity confirmed by gate staff");
    }

    /// <summary>
    /// Strings of 40 characters or fewer are unchanged; a 50-character string becomes its first 37
    /// characters plus "…", 38 in all.
    /// </summary>
    static string Shorten(string s) => s.Length <= 40 ? s : s[..37] + "…";

    /// <summary>
    /// Used as the title in Show's fallback case; results not named here are shown as their enum
    /// name in upper case.
    /// </summary>
    static string Describe(ScanResult r) => r switch
    {
        ScanResult.Revoked => "REVOKED BADGE",
        ScanResult.Replay => "BADGE USED ELSEWHERE SECONDS AGO",
        ScanResult.InvalidSignature => "NOT A BADGE WE ISSUED",
        ScanResult.UnknownBadge => "UNKNOWN BADGE",
        ScanResult.WrongEvent => "WRONG EVENT",
        _ => r.ToString().ToUpperInvariant(),
    };

    /// <summary>
    /// Returns empty text for results not named here, so the detail line then ends with " · ".
    /// </summary>
    static string Detail(ScanResult r) => r switch
    {
        ScanResult.Revoked => "This badge was replaced. Ask for the new badge or send to the desk.",
        ScanResult.Replay => "The same badge was scanned on another device within 10 seconds. Possible copy.",
        ScanResult.InvalidSignature => "This code was not issued by this system, or it was misread. Scan again; if it repeats, send the person to the desk.",
        ScanResult.UnknownBadge => "Not in this device's attendee list yet (a very new attendee, or sync is behind). The server checks it when it syncs.",
        _ => "",
    };

    /// <summary>
    /// Admits only when Admit and log is pressed with a non-blank reason; a blank reason records
    /// nothing, and the reason is trimmed before it is logged.
    /// </summary>
    async void Override_Click(object sender, RoutedEventArgs e)
    {
        if (_lastPayload is null) return;
        var reason = new TextBox { PlaceholderText = "Reason for admitting despite the denial (required)" };
        var dialog = new ContentDialog { Title = "Override", Content = reason, PrimaryButtonText = "Admit and log",
            CloseButtonText = "Cancel", XamlRoot = XamlRoot };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(reason.Text))
            Scan(_lastPayload, admit: true, isOverride: true, note: reason.Text.Trim());
    }

    void Deny_Click(object sender, RoutedEventArgs e)
    {
        if (_lastPayload is null) return;
        // Records a refusal; Show then reports DENIED BY GATE STAFF when the result was admittable
        // but not admitted.
        Scan(_lastPayload, admit: false, isOverride: false, note: "Identity not confirmed by gate staff");
    }
}
