/*
 * The main window hosts a NavigationView sidebar and a content frame, and starts on the sign-in
 * page. ShowShell rebuilds the sidebar for the signed-in user's role and the open event, then
 * shows one page. Staff who can see events get an event dropdown; choosing another event opens it
 * through AppState and calls ShowShell again. The _syncingPicker flag is shared by the refresh,
 * selection and sign-out code, and stops code-made picker changes from counting as a user's
 * choice.
 */
using System.Linq;
using System.Threading.Tasks;
using Gatekeeper.Contracts;
using Gatekeeper.Desktop.Pages;
using Gatekeeper.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gatekeeper.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only while code assigns the picker's items or selection, so
    /// EventPicker_SelectionChanged ignores those changes.
    /// </summary>
    private bool _syncingPicker;

    public MainWindow()
    {
        InitializeComponent();
        ContentFrame.Navigate(typeof(SignInPage));
    }

    public void ShowShell(string? select = null)
    {
        var role = AppState.Api.CurrentUser?.Role;
        var hasEvent = AppState.CurrentEvent is not null;
        var canSeeEvents = role is StaffRole.Admin or StaffRole.EventManager or StaffRole.GateStaff;
        var gateOnly = role == StaffRole.GateStaff;

        Nav.IsPaneVisible = true;

        // Staff who may switch events get a dropdown; everyone else sees the open event's name.
        EventPicker.Visibility = canSeeEvents ? Visibility.Visible : Visibility.Collapsed;
        EventName.Visibility = canSeeEvents ? Visibility.Collapsed : Visibility.Visible;
        EventName.Text = AppState.CurrentEvent?.Name ?? "No event open";
        if (canSeeEvents)
        {
            // Not awaited; RefreshEventsAsync catches its own errors and shows them in EventError.
            _ = RefreshEventsAsync();
        }

        var displayName = AppState.Api.CurrentUser?.DisplayName ?? "";
        UserName.Text = displayName;
        UserRole.Text = role is { } r ? Fmt.RoleName(r) : "";
        // Uses the first character uppercased, or "?" when the name is empty.
        Avatar.Text = displayName.Length > 0 ? displayName.Substring(0, 1).ToUpperInvariant() : "?";

        UsersItem.Visibility = role is StaffRole.Admin or StaffRole.EventManager ? Visibility.Visible : Visibility.Collapsed;
        EventsItem.Visibility = role is StaffRole.Admin or StaffRole.EventManager ? Visibility.Visible : Visibility.Collapsed;

        // The separator divides "Your events" from the open event's sections, so it needs both.
        EventSeparator.Visibility = hasEvent && EventsItem.Visibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Without an open event, only the event list and user management remain reachable.
        var eventSections = Nav.MenuItems.OfType<NavigationViewItem>()
            .Where(i => i != UsersItem && i != EventsItem);
        // Only NavigationViewItems are touched; other menu entries, such as the separator, keep
        // the visibility set above.
        foreach (var item in eventSections)
        {
            // Gate staff see only gate and scan history; every event section is hidden until an
            // event is open.
            item.Visibility = hasEvent && (!gateOnly || item.Tag is "gate" or "history")
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        var visible = Nav.MenuItems.OfType<NavigationViewItem>()
            .Where(i => i.Visibility == Visibility.Visible).ToList();
        // Prefers the requested tag, then attendees, then events, then any visible item. Gate
        // staff with an open event have neither attendees nor events, so they land on gate or
        // history, whichever comes first.
        var target = visible.FirstOrDefault(i => (string?)i.Tag == select)
            ?? visible.FirstOrDefault(i => (string?)i.Tag == "attendees")
            ?? visible.FirstOrDefault(i => (string?)i.Tag == "events")
            ?? visible.FirstOrDefault();

        // Assigning the item that is already selected raises no SelectionChanged, so the frame
        // navigates directly and the page reloads, for example after an event switch.
        if (target is not null && ReferenceEquals(target, Nav.SelectedItem))
        {
            ContentFrame.Navigate(PageFor(target.Tag as string));
        }
        else
        {
            Nav.SelectedItem = target; // triggers SelectionChanged -> navigate
        }

        // Runs after navigation so the new page has no back history from before the rebuild.
        ContentFrame.BackStack.Clear();
    }

    /// <summary>
    /// Null or unknown tags fall through to AttendeesPage.
    /// </summary>
    private static Type PageFor(string? tag) => tag switch
    {
        "users" => typeof(UsersPage),
        "events" => typeof(EventsPage),
        "gate" => typeof(GateScanPage),
        "history" => typeof(ScanHistoryPage),
        "import" => typeof(ImportPage),
        "badges" => typeof(BadgeTypesPage),
        "print" => typeof(PrintPage),
        "log" => typeof(CountryLogPage),
        _ => typeof(AttendeesPage)
    };

    // Hides the navigation sidebar on pages that bring their own navigation (e.g. kiosk setup).
    public void SetSidebarVisible(bool visible) => Nav.IsPaneVisible = visible;

    // ── Event picker ──

    public async Task RefreshEventsAsync()
    {
        try
        {
            var events = await AppState.Api.GetEventsAsync();
            _syncingPicker = true; // assigning ItemsSource/SelectedItem fires SelectionChanged
            EventPicker.ItemsSource = events;
            // Becomes null when the open event is not in the list, or none is open.
            EventPicker.SelectedItem = events.FirstOrDefault(e => e.Id == AppState.CurrentEvent?.Id);
        }
        catch (Exception ex)
        {
            ShowEventError(Fmt.Error(ex));
        }
        finally
        {
            _syncingPicker = false;
        }
    }

    private async void EventPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingPicker) return;
        // Skips a cleared selection and a re-pick of the event that is already open.
        if (EventPicker.SelectedItem is not EventDto picked || picked.Id == AppState.CurrentEvent?.Id) return;

        ShowEventError(null);
        EventPicker.IsEnabled = false;
        try
        {
            // Keeps the current section across the switch; with no open event it starts at
            // attendees.
            var tag = AppState.CurrentEvent is not null
                ? (Nav.SelectedItem as NavigationViewItem)?.Tag as string ?? "attendees"
                : "attendees";
            await AppState.SelectEventAsync(picked);
            // Rebuilds the sidebar for the new event; ShowShell also refreshes this picker.
            ShowShell(tag);
        }
        catch (Exception ex)
        {
            ShowEventError(Fmt.Error(ex));
            // Reloads the list so the selection returns to the event AppState still holds.
            await RefreshEventsAsync(); // snap back to the event that's actually open
        }
        finally
        {
            // Runs even on failure, so the picker is never left disabled.
            EventPicker.IsEnabled = true;
        }
    }

    private void ShowEventError(string? message)
    {
        EventError.Text = message ?? "";
        EventError.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    // ── Navigation ──

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is not NavigationViewItem item) return;
        ContentFrame.Navigate(PageFor(item.Tag as string));
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await AppState.SignOutAsync();
        Nav.IsPaneVisible = false;
        // Clearing ItemsSource can raise SelectionChanged, so the flag wraps it.
        _syncingPicker = true;
        EventPicker.ItemsSource = null;
        _syncingPicker = false;
        ShowEventError(null);
        ContentFrame.Navigate(typeof(SignInPage));
    }
}
