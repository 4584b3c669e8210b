/*
 * Code-behind for a staff-users page that lists accounts and lets the operator create, edit and
 * reset passwords for them through three content dialogs. LoadAsync fetches events, then each
 * event's printers and gates, then the users, and the fetched events, printers and gates feed the
 * selection lists in the dialogs. Edit and reset share the _target field, which is set when a
 * dialog opens and read when its primary button is pressed. Each primary-button handler validates
 * input synchronously, holds the dialog open with a deferral during the API call, and reloads the
 * page after a success.
 */
using System.Security.Cryptography;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class UsersPage : Page
{
    /// <summary>
    /// Read from the current user when the binding is evaluated; with no signed-in user the result
    /// is Collapsed.
    /// </summary>
    public Visibility AdminRoleVisibility =>
        AppState.Api.CurrentUser?.Role == StaffRole.Admin ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The user chosen by the last Edit or Reset click; both primary-button handlers send their
    /// request for this user's Id.
    /// </summary>
    UserDto? _target;
    List<EventDto> _events = [];
    List<AssignmentChoice> _printers = [];
    List<AssignmentChoice> _gates = [];

    /// <summary>
    /// Label is built in LoadAsync as event name, a middle dot, then the printer or gate name, for
    /// example "Expo · Door A".
    /// </summary>
    public sealed record AssignmentChoice(Guid Id, string Label);

    public UsersPage()
    {
        InitializeComponent();
        // Data is fetched once the page is loaded, and again on Refresh and after each successful
        // dialog.
        Loaded += async (_, _) => await LoadAsync();
        Success.Closed += (_, _) => UpdateMessages();
        // Each of the three error texts starts hidden and is shown or hidden whenever its text
        // changes, so the handlers only need to set or clear the text.
        foreach (var tb in new[] { ErrorText, EditError, ResetError })
        {
            tb.Visibility = Visibility.Collapsed;
            tb.RegisterPropertyChangedCallback(TextBlock.TextProperty, (d, _) =>
                ((TextBlock)d).Visibility = string.IsNullOrEmpty(((TextBlock)d).Text) ? Visibility.Collapsed : Visibility.Visible);
        }
    }

    /// <summary>
    /// Calls are made one after another: one for events, two per event, and one for users, so three
    /// events mean eight calls. If a call throws, the lists built so far are kept, the user list is
    /// left unchanged, and the error is shown.
    /// </summary>
    async Task LoadAsync()
    {
        LoadError.Text = "";
        try
        {
            _events = await AppState.Api.GetEventsAsync();
            // Shared lookup from event Id to name, which the Fmt helpers use when describing a
            // user's events.
            Fmt.EventNames = _events.ToDictionary(e => e.Id, e => e.Name);
            // Printers belong to an event, so collect them from every event.
            _printers = [];
            _gates = [];
            // Printers and gates are collected in event order, so both lists are grouped by event.
            foreach (var ev in _events)
            {
                foreach (var p in await AppState.Api.GetPrintersAsync(ev.Id))
                    _printers.Add(new AssignmentChoice(p.Id, $"{ev.Name} · {p.Name}{(p.IsDefault ? " (default)" : "")}"));
                foreach (var g in await AppState.Api.GetGatesAsync(ev.Id))
                    _gates.Add(new AssignmentChoice(g.Id, $"{ev.Name} · {g.Name}"));
            }
            var users = await AppState.Api.GetUsersAsync();
            List.ItemsSource = users;
            Total.Text = $"{users.Count} total";
        }
        catch (Exception ex)
        {
            LoadError.Text = Fmt.Error(ex);
        }
        UpdateMessages();
    }

    /// <summary>
    /// The Messages area stays visible while either the success bar is open or a load error is
    /// present.
    /// </summary>
    void UpdateMessages()
    {
        LoadError.Visibility = LoadError.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Messages.Visibility = Success.IsOpen || LoadError.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Selection is matched by Id, so the user's saved Ids select the freshly loaded choice
    /// objects. A null selection leaves nothing selected, and the list is hidden when no event has
    /// printers.
    /// </summary>
    void FillPrinters(ListView list, IEnumerable<Guid>? selected)
    {
        list.ItemsSource = _printers;
        list.Visibility = _printers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        list.SelectedItems.Clear();
        foreach (var p in _printers.Where(pr => selected is not null && selected.Contains(pr.Id)))
            list.SelectedItems.Add(p);
    }

    /// <summary>
    /// The Ids of the selected items are returned in selection order, and an empty selection gives
    /// an empty list.
    /// </summary>
    static List<Guid> SelectedChoices(ListView list) =>
        [.. list.SelectedItems.OfType<AssignmentChoice>().Select(choice => choice.Id)];

    void FillGates(ListView list, IEnumerable<Guid>? selected)
    {
        list.ItemsSource = _gates;
        list.SelectedItems.Clear();
        foreach (var g in _gates.Where(gt => selected is not null && selected.Contains(gt.Id)))
            list.SelectedItems.Add(g);
    }

    /// <summary>
    /// The role string comes from the selected item's Tag: EventManager and GateStaff show the
    /// events panel, and only GateStaff shows the printers and gates panels. Any other Tag, or no
    /// selection, hides all three. The null checks cover calls that come before those elements
    /// exist.
    /// </summary>
    void RoleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var role = (((sender as ComboBox)?.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
        var creating = sender == RoleBox; // the two boxes share this handler
        var eventsPanel = creating ? NewEventsPanel : EditEventsPanel;
        var printersPanel = creating ? NewPrintersPanel : EditPrintersPanel;
        if (eventsPanel is not null) eventsPanel.Visibility = role is "EventManager" or "GateStaff" ? Visibility.Visible : Visibility.Collapsed;
        if (printersPanel is not null) printersPanel.Visibility = role == "GateStaff" ? Visibility.Visible : Visibility.Collapsed;
        var gatesPanel = creating ? NewGatesPanel : EditGatesPanel;
        if (gatesPanel is not null) gatesPanel.Visibility = role == "GateStaff" ? Visibility.Visible : Visibility.Collapsed;
        // Only for the create box: choosing GateStaff turns the authenticator switch off, and any
        // other role turns it on.
        if (creating && NewMfa is not null && sender is ComboBox)
            NewMfa.IsOn = role != "GateStaff";
    }

    void FillEvents(ListView list, IEnumerable<Guid>? selected)
    {
        list.ItemsSource = _events;
        list.SelectedItems.Clear();
        foreach (var ev in _events.Where(e => selected is not null && selected.Contains(e.Id)))
            list.SelectedItems.Add(ev);
    }

    static List<Guid> SelectedEvents(ListView list) =>
        [.. list.SelectedItems.OfType<EventDto>().Select(ev => ev.Id)];

    /// <summary>
    /// The create dialog is reset on each open rather than keeping values typed earlier.
    /// </summary>
    async void New_Click(object sender, RoutedEventArgs e)
    {
        NameBox.Text = ""; UsernameBox.Text = ""; PasswordInput.Password = "";
        RoleBox.SelectedIndex = 1; // EventManager
        ErrorText.Text = "";
        // The current event, if one is set, is preselected for the new user.
        FillEvents(NewEventsList, AppState.CurrentEvent is null ? null : [AppState.CurrentEvent.Id]);
        FillPrinters(NewPrintersList, null);
        FillGates(NewGatesList, null);
        // Called directly so the panels match the preset role before the dialog appears.
        RoleBox_SelectionChanged(RoleBox, null);
        NewMfa.IsOn = true;
        await NewUserDialog.ShowAsync();
    }

    void ShowSuccess(string title, string message)
    {
        Success.Title = title;
        Success.Message = message;
        Success.IsOpen = true;
    }

    async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries the row's user; any other Tag does nothing.
        if (((FrameworkElement)sender).Tag is not UserDto user) return;
        _target = user;
        EditUsername.Text = user.Username;
        EditNameBox.Text = user.DisplayName;
        // A role outside the three cases leaves the box empty, and the save handler then asks for
        // a role.
        EditRoleBox.SelectedIndex = user.Role switch
        {
            StaffRole.EventManager => 0,
            StaffRole.GateStaff => 1,
            StaffRole.Admin => 2,
            _ => -1,
        };
        EditActive.IsOn = user.Status == UserStatus.Active;
        EditMfa.IsOn = user.MfaRequired;
        FillEvents(EditEventsList, user.AssignedEventIds);
        FillPrinters(EditPrintersList, user.AssignedPrinterIds);
        FillGates(EditGatesList, user.AssignedGateIds);
        RoleBox_SelectionChanged(EditRoleBox, null);
        EditError.Text = "";
        await EditUserDialog.ShowAsync();
    }

    /// <summary>
    /// Validation runs before the deferral so that setting Cancel keeps the dialog open with the
    /// error showing.
    /// </summary>
    async void EditUserDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (_target is null) return;
        EditError.Text = "";
        if (string.IsNullOrWhiteSpace(EditNameBox.Text))
        {
            EditError.Text = "Enter the full name";
            args.Cancel = true;
            return;
        }
        if (EditRoleBox.SelectedItem is not ComboBoxItem roleItem)
        {
            EditError.Text = "Choose a role";
            args.Cancel = true;
            return;
        }
        var role = Enum.Parse<StaffRole>((string)roleItem.Tag);
        var status = EditActive.IsOn ? UserStatus.Active : UserStatus.Disabled;
        // The deferral keeps the dialog waiting during the awaited update, and Cancel set in the
        // catch block keeps it open to show the error.
        var deferral = args.GetDeferral();
        try
        {
            var updated = await AppState.Api.UpdateUserAsync(_target.Id,
                new UpdateUserRequest(EditNameBox.Text.Trim(), role, status, null,
                    SelectedEvents(EditEventsList), SelectedChoices(EditPrintersList),
                    EditMfa.IsOn, SelectedChoices(EditGatesList)));
            ShowSuccess($"Saved {updated.Username}",
                $"{Fmt.RoleName(updated.Role)} · {(updated.Status == UserStatus.Active ? "active" : "disabled")} · authenticator {(updated.MfaRequired ? "on" : "off")} · {Fmt.UserEvents(updated.Role, updated.AssignedEventIds)}");
            // The list is reloaded so the row shows the saved values.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            EditError.Text = Fmt.Error(ex);
            args.Cancel = true;
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// The reset dialog always opens with an empty password and the authenticator reset unchecked.
    /// </summary>
    async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not UserDto user) return;
        _target = user;
        ResetFor.Text = $"Set a new temporary password for {user.DisplayName} ({user.Username}).";
        ResetPasswordBox.Text = "";
        ResetMfa.IsChecked = false;
        ResetError.Text = "";
        await ResetDialog.ShowAsync();
    }

    /// <summary>
    /// The alphabet omits I, O, l, o, 0 and 1, leaving 56 characters.
    /// </summary>
    void Generate_Click(object sender, RoutedEventArgs e)
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        // Twelve characters, each chosen with a uniform index from 0 to 55 from
        // RandomNumberGenerator.
        ResetPasswordBox.Text = new string([.. Enumerable.Range(0, 12).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)])]);
    }

    /// <summary>
    /// The password rules are checked here before any call is made, for example at least 8
    /// characters, so a 12-character generated password passes.
    /// </summary>
    async void ResetDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (_target is null) return;
        ResetError.Text = "";
        // Only the length is checked here.
        if (ResetPasswordBox.Text.Length < 8)
        {
            ResetError.Text = "Password must be at least 8 characters";
            args.Cancel = true;
            return;
        }
        var deferral = args.GetDeferral();
        try
        {
            var user = await AppState.Api.ResetUserPasswordAsync(_target.Id,
                new ResetPasswordRequest(ResetPasswordBox.Text, ResetMfa.IsChecked == true));
            ShowSuccess($"Password reset for {user.Username}", "Share the new temporary password securely." +
                (ResetMfa.IsChecked == true ? " They will set up their authenticator again at next sign-in." : ""));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ResetError.Text = Fmt.Error(ex);
            args.Cancel = true;
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// The steps follow the edit handler: validate, take a deferral, create the user, then show a
    /// summary and reload.
    /// </summary>
    async void NewUserDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Text = "";
        // The role is read before validation, from the Tag of the selected item in the create box.
        var role = Enum.Parse<StaffRole>((string)((ComboBoxItem)RoleBox.SelectedItem).Tag);
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ErrorText.Text = "Enter the full name";
            args.Cancel = true;
            return;
        }
        if (UsernameBox.Text.Trim().Length < 3)
        {
            ErrorText.Text = "Username must be at least 3 characters";
            args.Cancel = true;
            return;
        }
        if (PasswordInput.Password.Length < 8)
        {
            ErrorText.Text = "Password must be at least 8 characters";
            args.Cancel = true;
            return;
        }
        // Name, username and password checks have passed by this point, and the trimmed username
        // and name are what get sent.
        var deferral = args.GetDeferral();
        try
        {
            var user = await AppState.Api.CreateUserAsync(new CreateUserRequest(
                UsernameBox.Text.Trim(), NameBox.Text.Trim(), PasswordInput.Password, role, null,
                SelectedEvents(NewEventsList), SelectedChoices(NewPrintersList),
                NewMfa.IsOn, SelectedChoices(NewGatesList)));
            ShowSuccess($"Created {user.Username} ({Fmt.RoleName(user.Role)})",
                $"Events: {Fmt.UserEvents(user.Role, user.AssignedEventIds)}. Share the temporary password with them securely.");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorText.Text = Fmt.Error(ex);
            args.Cancel = true;
        }
        finally { deferral.Complete(); }
    }
}
