/*
 * Lists events from the API, shows the selected event's details, and lets the user create events,
 * change an event's admission mode, make an event the open one, and manage its roles, gates and
 * printers. Selection drives the page: LoadAsync fills the list and picks an item,
 * Events_SelectionChanged stores it in _selected and fills the detail panel, and LoadSetupAsync
 * then fetches that event's roles, gates and printers. The edit handlers call the API with
 * _selected's id and reload afterwards, through LoadSetupAsync for setup lists or LoadAsync for
 * event-level changes. Shared AppState data (open event, roles, gates, printer cache) is written
 * only when the edited event is the open one. Failures appear in Status, or in DialogError while
 * the new-event dialog is open.
 */
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class EventsPage : Page
{
    /// <summary>
    /// The event whose details are shown, or null while the empty panel is visible. The edit
    /// handlers that act on an event return early when it is null.
    /// </summary>
    private EventDto? _selected;

    public EventsPage()
    {
        InitializeComponent();
        // Preselects the open event when there is one. With no open event the id passed is null,
        // no Guid matches it, and the page shows the empty panel.
        Loaded += async (_, _) => await LoadAsync(AppState.CurrentEvent?.Id);
    }

    /// <summary>
    /// Replaces the list with a fresh fetch, then selects the event with the given id. Setting
    /// SelectedItem raises SelectionChanged, which fills the details and loads the setup lists.
    /// </summary>
    private async Task LoadAsync(Guid? select)
    {
        Status.Text = "";
        try
        {
            var events = await AppState.Api.GetEventsAsync();
            Events.ItemsSource = events;
            // If the id is no longer in the list, for example after a deletion elsewhere, pick is
            // null and the empty state is shown.
            var pick = events.FirstOrDefault(e => e.Id == select);
            if (pick is not null) Events.SelectedItem = pick;
            else ShowEmpty();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    /// <summary>
    /// Clearing SelectedItem raises SelectionChanged, but that handler ignores a null item, so
    /// _selected and the panels must be reset here directly.
    /// </summary>
    private void ShowEmpty()
    {
        _selected = null;
        Events.SelectedItem = null;
        EmptyPanel.Visibility = Visibility.Visible;
        DetailPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Clears the fields so the dialog never reopens with the previous entries. Validation happens
    /// in NewEventDialog_PrimaryButtonClick.
    /// </summary>
    private async void New_Click(object sender, RoutedEventArgs e)
    {
        EventName.Text = "";
        StartsOn.Date = null;
        EndsOn.Date = null;
        // Index 0 is the ConfirmIdentity item in the dialog markup.
        NewEventAdmissionMode.SelectedIndex = 0;
        DialogError.Text = "";
        await NewEventDialog.ShowAsync();
    }

    private async void Events_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (from ShowEmpty) exits here and leaves the panels as ShowEmpty set
        // them.
        if (Events.SelectedItem is not EventDto ev) return;
        _selected = ev;
        Status.Text = "";
        EmptyPanel.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;

        DetailName.Text = ev.Name;
        // The event's dates and its status are shown on one line, separated by a middle dot.
        DetailDates.Text = $"{Fmt.EventDates(ev.StartsAt, ev.EndsAt)} · {ev.Status}";
        ShowAdmissionMode(ev.AdmissionMode);

        // access check uses the open event; only offer Open for the others
        var isOpen = AppState.CurrentEvent?.Id == ev.Id;
        OpenButton.Visibility = isOpen ? Visibility.Collapsed : Visibility.Visible;
        OpenNote.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;

        // Runs after the panel is filled, so the details appear before the setup lists arrive.
        await LoadSetupAsync();
    }

    // refresh the printers/gates/roles lists for the selected event
    private async Task LoadSetupAsync()
    {
        // Copies the selection into a local so the check after the fetches can tell whether the
        // user switched events while they were in flight.
        if (_selected is not { } ev) return;
        try
        {
            // Fetched for the event selected when the load began; if another event is selected
            // meanwhile, its own load fills the lists and this one stops.
            var roles = await AppState.Api.GetRolesAsync(ev.Id);
            var gates = await AppState.Api.GetGatesAsync(ev.Id);
            var printers = await AppState.Api.GetPrintersAsync(ev.Id);
            if (_selected?.Id != ev.Id) return;
            Roles.ItemsSource = roles;
            Gates.ItemsSource = gates;
            PrinterList.ItemsSource = printers;
            // refresh the open-event cache too, so the shell's printer pill stays current
            if (AppState.CurrentEvent?.Id == ev.Id)
                await AppState.RefreshPrintersAsync();
            if (AppState.CurrentEvent?.Id == ev.Id)
            {
                // The shared roles and gates are replaced only when the event being edited is the
                // open one, so other events never overwrite them.
                AppState.Roles = roles;
                AppState.Gates = gates;
            }
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    /// <summary>
    /// Each validation failure sets args.Cancel, which keeps the dialog open with the message in
    /// DialogError.
    /// </summary>
    private async void NewEventDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        DialogError.Text = "";
        if (string.IsNullOrWhiteSpace(EventName.Text))
        { DialogError.Text = "Enter the event name"; args.Cancel = true; return; }
        if (StartsOn.Date is null || EndsOn.Date is null)
        { DialogError.Text = "Pick the start and end dates"; args.Cancel = true; return; }
        // Only the date parts are compared, so an event that starts and ends on the same day
        // passes.
        if (EndsOn.Date.Value.Date < StartsOn.Date.Value.Date)
        { DialogError.Text = "The end date must be on or after the start date"; args.Cancel = true; return; }

        // The deferral holds the dialog open across the awaits, so the catch block can still
        // cancel the close when creation fails.
        var deferral = args.GetDeferral();
        try
        {
            // The start becomes local midnight of the start date. The end becomes one second
            // before the following midnight, so an end date of day 10 is sent as day 10 at
            // 23:59:59, with the local offset for that date. A Tag of "Automatic" selects
            // Automatic; any other tag, or no selection, selects ConfirmIdentity.
            var created = await AppState.Api.CreateEventAsync(new CreateEventRequest(
                EventName.Text.Trim(),
                new DateTimeOffset(StartsOn.Date.Value.Date, TimeZoneInfo.Local.GetUtcOffset(StartsOn.Date.Value.Date)),
                new DateTimeOffset(EndsOn.Date.Value.Date.AddDays(1).AddSeconds(-1), TimeZoneInfo.Local.GetUtcOffset(EndsOn.Date.Value.Date)),
                (NewEventAdmissionMode.SelectedItem as ComboBoxItem)?.Tag as string == "Automatic"
                    ? AdmissionMode.Automatic : AdmissionMode.ConfirmIdentity));
            // select the new event
            await LoadAsync(created.Id);
            // Also refreshes the main window's own event list, so the shell shows the new event.
            if (App.MainWindow is MainWindow window) await window.RefreshEventsAsync();
        }
        catch (Exception ex)
        {
            // The error is shown inside the dialog, and Cancel keeps it open so the user can
            // correct the input and retry.
            DialogError.Text = Fmt.Error(ex);
            args.Cancel = true;
        }
        finally
        {
            deferral.Complete();
        }
    }

    // ---- Admission mode ----

    // mode pill: info colours for the two-step flow, warning colours for Automatic
    private void ShowAdmissionMode(AdmissionMode mode)
    {
        var automatic = mode == AdmissionMode.Automatic;
        AdmissionModeText.Text = automatic ? "AUTOMATIC · NO IDENTITY CHECK" : "IDENTITY CONFIRMATION";
        AdmissionModeBadge.Background = (Brush)Application.Current.Resources[automatic ? "WarningSoftBrush" : "InfoSoftBrush"];
        AdmissionModeText.Foreground = (Brush)Application.Current.Resources[automatic ? "WarningTextBrush" : "PrimaryBrush"];
    }

    // confirm in a dialog first, then save the new mode
    private async void EditAdmissionMode_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        // Index 0 is ConfirmIdentity and index 1 is Automatic. The save call below maps the index
        // back with the same order, so reordering the items means changing both places.
        var combo = new ComboBox
        {
            Header = "Admission processing", HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "Confirm identity before admission", "Automatic — no identity confirmation" },
            SelectedIndex = _selected.AdmissionMode == AdmissionMode.Automatic ? 1 : 0,
        };
        var dlg = new ContentDialog
        {
            Title = "Admission mode", PrimaryButtonText = "Save", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            Content = new StackPanel { Spacing = 12, Width = 420, Children =
            {
                combo,
                new TextBlock { Text = "Automatic mode admits anyone holding a valid badge immediately. Gate Scanner users can see this setting but cannot change it.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextMutedBrush"] },
            } },
        };
        // Cancelling leaves the event and the page unchanged.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        Status.Text = "";
        try
        {
            var updated = await AppState.Api.UpdateEventAdmissionAsync(_selected.Id,
                new EventAdmissionRequest(combo.SelectedIndex == 1 ? AdmissionMode.Automatic : AdmissionMode.ConfirmIdentity));
            // _selected is replaced before the reload so the handlers act on the updated record.
            _selected = updated;
            ShowAdmissionMode(updated.AdmissionMode);
            // Keeps the open event's cached copy in step, because the access check uses the open
            // event.
            if (AppState.CurrentEvent?.Id == updated.Id) AppState.CurrentEvent = updated;
            // Reselecting by id reruns SelectionChanged, which redraws the details and reloads the
            // setup lists.
            await LoadAsync(updated.Id);   // refresh the list pill
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    /// <summary>
    /// Makes the selected event the open one through AppState, then shows the shell while staying
    /// on this page.
    /// </summary>
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        // The button stays disabled while the selection is awaited, which blocks a second click,
        // and the finally block always re-enables it.
        OpenButton.IsEnabled = false;
        Status.Text = "";
        try
        {
            await AppState.SelectEventAsync(_selected);
            (App.MainWindow as MainWindow)?.ShowShell("events");   // stay on Events
            // The selected event is now the open one, so the Open button is swapped for the note,
            // matching what SelectionChanged shows for it.
            OpenButton.Visibility = Visibility.Collapsed;
            OpenNote.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
        finally { OpenButton.IsEnabled = true; }
    }

    // ---- Setup: roles & gates ----

    private void NewRole_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    { if (e.Key == Windows.System.VirtualKey.Enter) AddRole_Click(sender, e); }

    /// <summary>
    /// Blank or whitespace-only names are ignored without a message. A new role is sent with sort
    /// order 0.
    /// </summary>
    private async void AddRole_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || string.IsNullOrWhiteSpace(NewRole.Text)) return;
        Status.Text = "";
        try
        {
            await AppState.Api.CreateRoleAsync(_selected.Id, new NameRequest(NewRole.Text.Trim(), 0));
            // The box is cleared only after the create succeeds, so a failed name stays for
            // another try.
            NewRole.Text = "";
            await LoadSetupAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    // one-line text prompts (rename); returns the trimmed values, null if cancelled
    private async Task<string[]?> AskAsync(string title, string primary, params (string Label, string Current)[] fields)
    {
        // One TextBox per field, in the given order. The returned array has the same order and
        // length.
        var boxes = fields.Select(f => new TextBox { Header = f.Label, Text = f.Current }).ToList();
        var panel = new StackPanel { Spacing = 12, Width = 340 };
        foreach (var b in boxes) panel.Children.Add(b);
        var dlg = new ContentDialog
        {
            Title = title, PrimaryButtonText = primary, CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot, Content = panel,
        };
        // Values are trimmed, so a field left blank comes back as an empty string rather than
        // null.
        return await dlg.ShowAsync() == ContentDialogResult.Primary ? boxes.Select(b => b.Text.Trim()).ToArray() : null;
    }

    // destructive actions confirm first; Close is the safe default
    private async Task<bool> ConfirmAsync(string title, string message, string primary)
    {
        // Close is the default button, so pressing Enter cancels rather than performing the
        // action.
        var dlg = new ContentDialog
        {
            Title = title, PrimaryButtonText = primary, CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
        };
        return await dlg.ShowAsync() == ContentDialogResult.Primary;
    }

    private async void RenameRole_Click(object sender, RoutedEventArgs e)
    {
        // The list's item buttons carry their RoleDto in Tag. Anything else in Tag is ignored.
        if (_selected is null || (sender as FrameworkElement)?.Tag is not RoleDto role) return;
        var input = await AskAsync("Rename role", "Save", ("Role name", role.Name));
        // Stops on cancel, on an empty name, or when the name is unchanged. The role's existing
        // SortOrder is sent back unchanged.
        if (input is null || input.Length != 1 || input[0].Length == 0 || input[0] == role.Name) return;
        Status.Text = "";
        try
        {
            await AppState.Api.UpdateRoleAsync(_selected.Id, role.Id, new NameRequest(input[0], role.SortOrder));
            await LoadSetupAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void DeleteRole_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || (sender as FrameworkElement)?.Tag is not RoleDto role) return;
        if (!await ConfirmAsync("Delete role?", $"“{role.Name}” will be removed from this event.", "Delete")) return;
        Status.Text = "";
        // The list is reloaded only after a successful delete. On failure the error goes to Status
        // and the list stays as it was.
        try { await AppState.Api.DeleteRoleAsync(_selected.Id, role.Id); await LoadSetupAsync(); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void EditGate_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || (sender as FrameworkElement)?.Tag is not GateDto g) return;
        // A null result means the user cancelled or left the name blank, and nothing is sent.
        var r = await AskGateAsync("Edit gate", g);
        if (r is null) return;
        Status.Text = "";
        try
        {
            await AppState.Api.UpdateGateAsync(_selected.Id, g.Id, r);
            await LoadSetupAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    // name + optional location + direction (ENTRY/IN, EXIT/OUT)
    private async Task<GateRequest?> AskGateAsync(string title, GateDto gate)
    {
        // The fields are prefilled from the gate, so the same dialog serves for editing.
        var name = new TextBox { Header = "Gate name", Text = gate.Name };
        var loc = new TextBox { Header = "Location (optional)", Text = gate.Location ?? "" };
        // Index 0 is In, and any other direction shows as index 1. The result below maps index 1
        // back to Out and everything else to In.
        var dir = new ComboBox
        {
            Header = "Direction", HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "↓  ENTRY / IN", "↑  EXIT / OUT" },
            SelectedIndex = gate.Direction == ScanDirection.In ? 0 : 1,
        };
        var note = new TextBlock
        {
            Text = "Scanner users assigned to this gate inherit this direction and cannot change it.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
        };
        var dlg = new ContentDialog
        {
            Title = title, PrimaryButtonText = "Save", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            Content = new StackPanel { Spacing = 12, Width = 380, Children = { name, loc, dir, note } },
        };
        // A blank name is treated the same as Cancel: null comes back and the caller does nothing.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text)) return null;
        // A blank location is sent as null rather than an empty string.
        return new GateRequest(name.Text.Trim(), string.IsNullOrWhiteSpace(loc.Text) ? null : loc.Text.Trim(),
            dir.SelectedIndex == 1 ? ScanDirection.Out : ScanDirection.In);
    }

    private async void AddGate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a gate name. The location is optional.
        if (_selected is null || string.IsNullOrWhiteSpace(NewGateName.Text)) return;
        Status.Text = "";
        var loc = string.IsNullOrWhiteSpace(NewGateLocation.Text) ? null : NewGateLocation.Text.Trim();
        // Only a ComboBoxItem tagged "Out" gives Out. Any other tag, or no selection, gives In.
        var dir = (NewGateDirection.SelectedItem as ComboBoxItem)?.Tag as string == "Out" ? ScanDirection.Out : ScanDirection.In;
        try
        {
            await AppState.Api.CreateGateAsync(_selected.Id, new GateRequest(NewGateName.Text.Trim(), loc, dir));
            // The inputs are reset only after a successful create.
            NewGateName.Text = "";
            NewGateLocation.Text = "";
            NewGateDirection.SelectedIndex = 0;
            await LoadSetupAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void DeleteGate_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || (sender as FrameworkElement)?.Tag is not GateDto g) return;
        if (!await ConfirmAsync("Delete gate?", $"“{g.Name}” will be removed from this event.", "Delete")) return;
        Status.Text = "";
        try { await AppState.Api.DeleteGateAsync(_selected.Id, g.Id); await LoadSetupAsync(); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    // ---- Printers ----

    // name + Windows printer name (pick an installed one or type one) + location + default
    private async Task<PrinterRequest?> AskPrinterAsync(string title, PrinterDto? current)
    {
        // A null current means the dialog is adding a printer; otherwise every field starts from
        // the printer being edited.
        var name = new TextBox { Header = "Name", PlaceholderText = "e.g. Registration desk 1", Text = current?.Name ?? "" };
        // The Windows printers installed on this computer fill the dropdown. When there are none,
        // the placeholder asks the user to type the name instead.
        var installed = BadgePrinter.InstalledPrinters();
        var windowsPrinter = new ComboBox
        {
            Header = "Windows printer", IsEditable = true, ItemsSource = installed,
            HorizontalAlignment = HorizontalAlignment.Left,
            PlaceholderText = installed.Count == 0 ? "Type the printer name as installed on the desk PC" : "Choose or type a printer name",
        };
        // When editing, the stored Windows name is shown even if it is not installed here. When
        // adding, the first installed printer is preselected.
        if (current is not null) windowsPrinter.Text = current.WindowsPrinterName;
        else if (installed.Count > 0) windowsPrinter.SelectedIndex = 0;
        var loc = new TextBox { Header = "Location (optional)", PlaceholderText = "e.g. Hall A, registration", Text = current?.Location ?? "" };
        // For a new printer, default starts checked only when the selected event has no printers.
        var isDefault = new CheckBox { Content = "Default printer for this event", IsChecked = current?.IsDefault ?? (PrinterList.ItemsSource as List<PrinterDto>)?.Count is null or 0 };
        var note = new TextBlock
        {
            Text = "Install the printer in Windows first (USB or network). The list shows printers installed on this computer.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
        };
        var dlg = new ContentDialog
        {
            Title = title, PrimaryButtonText = "Save", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
            Content = new StackPanel { Spacing = 12, Width = 380, Children = { name, windowsPrinter, loc, isDefault, note } },
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return null;
        // An item picked from the list wins over typed text. If neither is present the name
        // becomes an empty string.
        var windowsPrinterName = ((windowsPrinter.SelectedItem as string) ?? windowsPrinter.Text)?.Trim() ?? "";
        // An unchecked or indeterminate box both count as not default.
        return new PrinterRequest(name.Text.Trim(), windowsPrinterName, loc.Text.Trim(), isDefault.IsChecked == true);
    }

    private async void AddPrinter_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the dialog returns null, so nothing is created.
        if (_selected is null || await AskPrinterAsync("Add printer", null) is not { } r) return;
        Status.Text = "";
        try { await AppState.Api.CreatePrinterAsync(_selected.Id, r); await LoadSetupAsync(); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void EditPrinter_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || (sender as FrameworkElement)?.Tag is not PrinterDto p) return;
        // The dialog opens prefilled with the printer's current values.
        if (await AskPrinterAsync("Edit printer", p) is not { } r) return;
        Status.Text = "";
        try { await AppState.Api.UpdatePrinterAsync(_selected.Id, p.Id, r); await LoadSetupAsync(); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void DeletePrinter_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || (sender as FrameworkElement)?.Tag is not PrinterDto p) return;
        // The message warns that users assigned to this printer will fall back to the event's
        // default printer.
        if (!await ConfirmAsync("Remove printer?", $"“{p.Name}” will be removed from this event. Users assigned to it will print on the event default instead.", "Remove")) return;
        Status.Text = "";
        try { await AppState.Api.DeletePrinterAsync(_selected.Id, p.Id); await LoadSetupAsync(); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void TestPrinter_Click(object sender, RoutedEventArgs e)
    {
        // No selected event is needed, because the test page prints from this computer using the
        // printer's stored Windows name.
        if ((sender as FrameworkElement)?.Tag is not PrinterDto p) return;
        Status.Text = "";
        try
        {
            // An InvalidOperationException from printing shows its own message in Status. Other
            // exceptions go through Fmt.Error.
            await BadgePrinter.PrintTestPageAsync(p.WindowsPrinterName, p.Name + Fmt.WithDot(p.Location));
            await new ContentDialog
            {
                Title = "Test page sent", CloseButtonText = "OK", XamlRoot = XamlRoot,
                Content = $"A test page was sent to {p.WindowsPrinterName}.",
            }.ShowAsync();
        }
        catch (Exception ex) { Status.Text = ex is InvalidOperationException ? ex.Message : Fmt.Error(ex); }
    }
}
