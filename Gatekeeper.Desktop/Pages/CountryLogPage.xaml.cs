/*
 * Shows attendance for one country and role by fetching up to 500 attendee rows plus gate
 * activity, then deriving the counters, an arrived ratio, an inside list and a recent-scan feed
 * from them. The constructor wires two timers, one reloading data every 10 seconds and one
 * updating the clock each second; both start on Loaded and stop on Unloaded. Every load goes
 * through one method guarded by a busy flag, so timer ticks, the Apply button and filter changes
 * cannot overlap. Full-screen state lives in one flag that the button, Escape and unload all
 * change through a single method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Gatekeeper.Desktop.Pages;

/// <summary>"Where is everyone" for one country, held up for busy-room announcements: an Arrived
/// progress bar, the inside/out/not-arrived counters, who is inside, the latest scans and the
/// per-gate totals, refreshed every 10 s, plus a full-screen mode that borrows the room's TV.</summary>
public sealed partial class CountryLogPage : Page
{
    /// <summary>
    /// Set while a load is in flight; a tick or click arriving then is dropped rather than queued.
    /// </summary>
    private bool _loading;
    private bool _fullScreen;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public CountryLogPage()
    {
        InitializeComponent();
        // "All roles" first: roleId omitted = whole country.
        Role.ItemsSource = new List<RoleDto> { new(Guid.Empty, "All roles", 0) }.Concat(AppState.Roles).ToList();

        // A user assigned to exactly one country is pinned to it.
        UserDto? user = AppState.Api.CurrentUser;
        if (user?.AssignedCountries is { Count: 1 })
        {
            Country.Text = user.AssignedCountries[0];
            Country.IsEnabled = false;
        }
        EventTitle.Text = AppState.CurrentEvent?.Name ?? "";

        _refresh.Tick += async (_, _) => await LoadAsync();
        _clock.Tick += (_, _) => Clock.Text = DateTime.Now.ToString("HH:mm");
        Loaded += async (_, _) =>
        {
            Clock.Text = DateTime.Now.ToString("HH:mm");
            _clock.Start();
            _refresh.Start();
            await LoadAsync();
        };
        // Stop both timers and leave full screen when the page goes away.
        Unloaded += (_, _) => { _refresh.Stop(); _clock.Stop(); SetFullScreen(false); };
    }

    private async Task LoadAsync()
    {
        // With no event selected this returns quietly, and the next tick tries again.
        if (AppState.CurrentEvent is null || _loading) return;
        _loading = true;
        try
        {
            // A blank box means all countries; otherwise the text is trimmed and upper-cased, so "
            // fr " becomes "FR".
            string? country = string.IsNullOrWhiteSpace(Country.Text) ? null : Country.Text.Trim().ToUpperInvariant();
            // The "All roles" entry carries Guid.Empty and maps to no role filter.
            Guid? roleId = Role.SelectedItem is RoleDto { Id: var id } && id != Guid.Empty ? id : null;
            // The lists below are built only from these first 500 rows, whereas the counters are
            // read from data.Counts.
            AttendanceResponse data = await AppState.Api.GetAttendanceAsync(AppState.CurrentEvent.Id,
                new AttendeeQuery(country, roleId, null, null, null, 1, 500));

            Scope.Text = "ATTENDANCE · " + (country is null ? "ALL COUNTRIES" : Fmt.CountryName(country).ToUpperInvariant())
                + (Role.SelectedItem is RoleDto r && r.Id != Guid.Empty ? " · " + r.Name.ToUpperInvariant() : "");

            InsideCount.Text = data.Counts.Inside.ToString("N0");
            OutCount.Text = data.Counts.Out.ToString("N0");
            NotArrivedCount.Text = data.Counts.NotArrived.ToString("N0");
            TotalCount.Text = data.Counts.Matching.ToString("N0");

            // With 120 matching and 30 not arrived, this gives 90 arrived and a bar value of 0.75;
            // zero matching sets the bar to 0 rather than dividing by zero.
            int arrived = data.Counts.Matching - data.Counts.NotArrived;
            ArrivedBar.Value = data.Counts.Matching == 0 ? 0 : (double)arrived / data.Counts.Matching;
            ArrivedText.Text = data.Counts.Matching == 0
                ? "No attendees match this view yet"
                : $"{arrived:N0} of {data.Counts.Matching:N0} arrived ({ArrivedBar.Value:P0})";

            // Newest scan first; rows without a scan sort last.
            InsideList.ItemsSource = data.Rows.Items
                .Where(x => x.Attendee.CurrentState == AttendeeState.In)
                .OrderByDescending(x => x.LastScan?.ScannedAt)
                .ToList();
            // The 20 most recent scans among the returned rows.
            ActivityList.ItemsSource = data.Rows.Items
                .Where(x => x.LastScan is not null)
                .OrderByDescending(x => x.LastScan!.ScannedAt)
                .Take(20)
                .ToList();
            GateStrip.ItemsSource = await AppState.Api.GetGateActivityAsync(AppState.CurrentEvent.Id);

            Updated.Text = $"Updated {DateTime.Now:HH:mm:ss} · refreshes every 10 s";
            Status.Text = "";
        }
        catch (Exception ex)
        {
            // On failure the previous figures stay on screen and only the error text changes.
            Status.Text = Fmt.Error(ex);
        }
        finally
        {
            // Cleared in finally so that a failed load does not block every later refresh.
            _loading = false;
        }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    /// <summary>
    /// The IsLoaded check ignores selection changes raised before the page has loaded.
    /// </summary>
    private async void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) await LoadAsync(); }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => SetFullScreen(!_fullScreen);

    private void Escape_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Escape is marked handled only when it leaves full screen; otherwise it passes on.
        if (_fullScreen) { SetFullScreen(false); args.Handled = true; }
    }

    private void SetFullScreen(bool on)
    {
        // This does nothing when the state already matches, so the unload call leaves a windowed
        // page alone; it also skips when the main window is not a MainWindow.
        if (_fullScreen == on || App.MainWindow is not MainWindow window) return;
        _fullScreen = on;
        window.AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
        // The sidebar is hidden for as long as full screen lasts.
        window.SetSidebarVisible(!on);
        FullScreenButton.Content = on ? "Exit full screen (Esc)" : "⛶  Full screen";
    }
}
