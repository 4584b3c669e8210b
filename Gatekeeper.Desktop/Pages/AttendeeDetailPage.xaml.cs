/*
 * Shows one attendee of the current event as an edit form and summary card, and runs the badge and
 * photo actions for that attendee. OnNavigatedTo loads the attendee when it gets a Guid, then
 * binds it and loads its history, photo and QR code in turn. Without a Guid it opens an empty
 * create form. The _attendee field is the shared state: each server call that changes the attendee
 * replaces it with the returned copy, and Bind redraws the page from it. RunAsync wraps the
 * handover, re-issue and mark-printed actions so each one ends with the same refresh.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Pickers;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class AttendeeDetailPage : Page
{
    /// <summary>
    /// The attendee as last returned by the server, or null while the page is a new-attendee form.
    /// Save_Click uses it to choose between create and update, and most handlers return early while
    /// it is null.
    /// </summary>
    AttendeeDto? _attendee;
    /// <summary>
    /// PNG bytes of the QR code last drawn by LoadQrAsync, kept so DownloadQr_Click writes exactly
    /// the image on screen; null until a badge token has been fetched.
    /// </summary>
    byte[]? _qrPng;

    public AttendeeDetailPage()
    {
        InitializeComponent();
        Role.ItemsSource = AppState.Roles;
        // With no roles defined the hint opens, pointing the user to SetUpRoles_Click, since
        // Request() cannot send a real role id without one.
        NoRolesHint.IsOpen = AppState.Roles.Count == 0;

        // Staff in this role only view the attendee: editing, the photo
        // and the badge actions stay hidden.
        if (AppState.Api.CurrentUser?.Role == StaffRole.GateStaff)
        {
            EditDetails.Visibility = Visibility.Collapsed;
            PhotoButton.Visibility = Visibility.Collapsed;
            PrintActions.Visibility = Visibility.Collapsed;
            BadgeActions.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The load steps run in order inside one try, so if the fetch, history or photo load throws,
    /// the later steps are skipped and the error shows in Status. LoadQrAsync reports its own
    /// errors.
    /// </summary>
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only a Guid parameter with a selected event opens an existing attendee; any other
        // parameter, including none, gives the create form.
        if (e.Parameter is Guid id && AppState.CurrentEvent is not null)
        {
            try
            {
                _attendee = await AppState.Api.GetAttendeeAsync(AppState.CurrentEvent.Id, id);
                Bind();
                await LoadHistoryAsync();
                await LoadPhotoAsync();
                await LoadQrAsync();
            }
            catch (Exception ex)
            {
                Status.Text = Fmt.Error(ex);
            }
        }
        else
        {
            Title.Text = "New attendee";
            // A new attendee has no badge yet, so the badge buttons start disabled; the initials
            // come from the name boxes, which are usually empty here.
            SetBadgeButtons(false);
            ShowInitials();
        }
    }

    void Bind()
    {
        if (_attendee is null)
        {
            return;
        }
        var a = _attendee;
        // Trim keeps the title tidy when one name part is empty, e.g. "Ana" and "" give "Ana", not
        // "Ana ".
        var fullName = $"{a.FirstName} {a.LastName}".Trim();
        Title.Text = $"Attendees › {fullName}";
        FirstName.Text = a.FirstName;
        LastName.Text = a.LastName;
        Country.Text = a.CountryCode;
        // The role is matched by Id against AppState.Roles; if it is not in that list, nothing is
        // selected and a later save would send Guid.Empty.
        Role.SelectedItem = AppState.Roles.FirstOrDefault(r => r.Id == a.RoleId);
        Organisation.Text = a.Organisation ?? "";
        Email.Text = a.Email ?? "";
        Phone.Text = a.Phone ?? "";

        // Summary card.
        ProfileName.Text = fullName;
        RoleText.Text = a.RoleName.ToUpperInvariant();
        BadgePill.Background = Fmt.PillBg(a.BadgeStatus);
        BadgePillText.Foreground = Fmt.PillFg(a.BadgeStatus);
        BadgePillText.Text = Fmt.Badge(a.BadgeStatus, a.BadgeVersion);
        StatePill.Background = Fmt.PillBg(a.CurrentState);
        StatePillText.Foreground = Fmt.PillFg(a.CurrentState);
        // Any state other than In or Out, including None, shows as NOT ARRIVED.
        StatePillText.Text = a.CurrentState switch
        {
            AttendeeState.In => "INSIDE",
            AttendeeState.Out => "LEFT",
            _ => "NOT ARRIVED",
        };
        CountryText.Text = $"{Fmt.CountryName(a.CountryCode)} ({a.CountryCode})";
        OrgText.Text = string.IsNullOrWhiteSpace(a.Organisation) ? "—" : a.Organisation;
        EmailText.Text = string.IsNullOrWhiteSpace(a.Email) ? "—" : a.Email;
        PhoneText.Text = string.IsNullOrWhiteSpace(a.Phone) ? "—" : a.Phone;
        // The meta line always starts with the registration time; the last-scan and external-id
        // parts are appended only when those values are present.
        MetaText.Text =
            $"Registered {a.CreatedAt.LocalDateTime:d MMM yyyy, HH:mm}" +
            (a.LastScanAt is { } last ? $" · last scan {last.LocalDateTime:d MMM HH:mm}" : "") +
            (string.IsNullOrWhiteSpace(a.ExternalId) ? "" : $" · external id {a.ExternalId}");
        (Pills.Visibility, Facts.Visibility) = (Visibility.Visible, Visibility.Visible);
        // Bind is where the create form turns into an edit form: print, preview, delete and the
        // badge buttons are only switched on once an attendee is loaded.
        PrintBadgeButton.IsEnabled = PreviewButton.IsEnabled = true;
        PrintTarget.Text = $"Prints on: {PrintFlow.Describe()}";
        BadgeInfo.Text = Fmt.Badge(a.BadgeStatus, a.BadgeVersion);
        DeleteButton.Visibility = Visibility.Visible;
        // For In or Out the enum name is shown with the last scan time in the short general
        // format.
        StateInfo.Text = a.CurrentState == AttendeeState.None
            ? "Not arrived"
            : $"{a.CurrentState} · last scan {a.LastScanAt?.LocalDateTime:g}";
        SetBadgeButtons(true);
        // A photo already on screen is kept, so re-binding after a save or badge action does not
        // replace it with initials.
        if (Photo.Visibility != Visibility.Visible)
        {
            ShowInitials();
        }
    }

    // Initials until a photo exists.
    void ShowInitials()
    {
        // Uses the loaded attendee's names, falling back to the form text. Example: " ana " and
        // "ruiz" give "AR". With an empty first name the pair " R" trims to "R", and both empty
        // give "".
        var first = (_attendee?.FirstName ?? FirstName.Text).Trim();
        var last = (_attendee?.LastName ?? LastName.Text).Trim();
        PhotoInitials.Text = $"{(first.Length > 0 ? first[0] : ' ')}{(last.Length > 0 ? last[0] : ' ')}".Trim().ToUpperInvariant();
        PhotoInitials.Visibility = Visibility.Visible;
        Photo.Visibility = Visibility.Collapsed;
        PhotoButton.Content = "Upload photo…";
    }

    async Task LoadPhotoAsync()
    {
        // The photo is only requested when the attendee has a PhotoPath; otherwise, and when the
        // server returns no bytes, initials are shown.
        if (_attendee is null || AppState.CurrentEvent is null || _attendee.PhotoPath is null)
        {
            ShowInitials();
            return;
        }
        var bytes = await AppState.Api.GetAttendeePhotoAsync(AppState.CurrentEvent.Id, _attendee.Id);
        if (bytes is null)
        {
            ShowInitials();
            return;
        }
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Writing leaves the stream positioned at its end, so it is rewound to 0 before the bitmap
        // reads it.
        stream.Seek(0);
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        await bitmap.SetSourceAsync(stream);
        Photo.Source = bitmap;
        Photo.Visibility = Visibility.Visible;
        PhotoInitials.Visibility = Visibility.Collapsed;
        PhotoButton.Content = "Replace photo…";
    }

    async void UploadPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CurrentEvent is null)
        {
            return;
        }
        // The upload call needs the attendee's server Id, so a photo can only be added after the
        // first save.
        if (_attendee is null)
        {
            Status.Text = "Save the attendee first, then add the photo.";
            return;
        }
        var picker = new FileOpenPicker { FileTypeFilter = { ".jpg", ".jpeg", ".png" } };
        // Desktop WinUI pickers must be tied to a window handle before they are shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }
        Status.Text = "";
        Saved.Text = "";
        // The button stays disabled until the finally block, which prevents a second upload while
        // one is in flight.
        PhotoButton.IsEnabled = false;
        try
        {
            await using var stream = await file.OpenStreamForReadAsync();
            // The upload returns the updated attendee, now with a PhotoPath, which lets
            // LoadPhotoAsync fetch and show the new image.
            _attendee = await AppState.Api.UploadPhotoAsync(
                AppState.CurrentEvent.Id, _attendee.Id, file.Name, stream);
            await LoadPhotoAsync();
            Saved.Text = "Photo saved.";
        }
        catch (Exception ex)
        {
            Status.Text = Fmt.Error(ex);
        }
        finally
        {
            PhotoButton.IsEnabled = true;
        }
    }

    /// <summary>Badge actions need a loaded attendee; without one they stay off.</summary>
    void SetBadgeButtons(bool enabled)
    {
        (HandoverButton.IsEnabled, ReissueButton.IsEnabled, PrintedButton.IsEnabled) = (enabled, enabled, enabled);
    }

    async Task LoadHistoryAsync()
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        // The history list is replaced with whatever the server returns for this attendee.
        History.ItemsSource = await AppState.Api.GetHistoryAsync(AppState.CurrentEvent.Id, _attendee.Id);
    }

    /// <summary>
    /// Builds the create/update body from the form. Blank optional fields become null, and the
    /// country is trimmed and upper-cased, so " gb " becomes "GB". No selected role sends
    /// Guid.Empty. ExternalId is copied from the loaded attendee, so an edit keeps it.
    /// </summary>
    AttendeeRequest Request() => new(
        FirstName.Text.Trim(), LastName.Text.Trim(),
        Country.Text.Trim().ToUpperInvariant(),
        ((Role.SelectedItem as RoleDto)?.Id) ?? Guid.Empty,
        string.IsNullOrWhiteSpace(Organisation.Text) ? null : Organisation.Text.Trim(),
        _attendee?.ExternalId,
        string.IsNullOrWhiteSpace(Email.Text) ? null : Email.Text.Trim(),
        string.IsNullOrWhiteSpace(Phone.Text) ? null : Phone.Text.Trim(),
        null);

    async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CurrentEvent is null)
        {
            return;
        }
        Status.Text = "";
        Saved.Text = "";
        SaveButton.IsEnabled = false;
        try
        {
            // isNew is taken before _attendee is reassigned; afterwards it is never null, so the
            // message would always read "Changes saved."
            var isNew = _attendee is null;
            _attendee = isNew
                ? await AppState.Api.CreateAttendeeAsync(AppState.CurrentEvent.Id, Request())
                : await AppState.Api.UpdateAttendeeAsync(AppState.CurrentEvent.Id, _attendee!.Id, Request());
            Bind();
            await LoadHistoryAsync();
            await LoadQrAsync();
            Saved.Text = isNew
                ? "Attendee created. You can now add a photo and print the badge."
                : "Changes saved.";
        }
        catch (Exception ex)
        {
            Status.Text = Fmt.Error(ex);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    async void Printed_Click(object sender, RoutedEventArgs e)
    {
        // RunAsync checks for a loaded attendee and event first, which is what makes the
        // null-forgiving operators inside this lambda hold. The token code is shown before the
        // badge is marked printed.
        await RunAsync(async () =>
        {
            var token = await AppState.Api.GetBadgeTokenAsync(AppState.CurrentEvent!.Id, _attendee!.Id);
            TokenText.Text = Fmt.BadgeCode(token.Payload);
            _attendee = await AppState.Api.MarkBadgePrintedAsync(AppState.CurrentEvent.Id, _attendee.Id);
        });
    }

    async void Handover_Click(object sender, RoutedEventArgs e)
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        // The ID check starts ticked, so the user has to untick it to record a handover without
        // one.
        var idChecked = new CheckBox { Content = "ID document checked", IsChecked = true };
        var note = new TextBox { PlaceholderText = "Note (optional)" };
        var dialog = new ContentDialog
        {
            Title = "Hand over badge",
            PrimaryButtonText = "Record handover",
            CloseButtonText = "Cancel",
            Content = new StackPanel { Spacing = 8, Children = { idChecked, note } },
            XamlRoot = XamlRoot,
        };
        // Cancel, or closing the dialog any other way, records nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // A blank note is sent as null, and the handover is tagged with this device's id.
            _attendee = await AppState.Api.HandOverBadgeAsync(AppState.CurrentEvent!.Id, _attendee!.Id,
                new HandoverRequest(idChecked.IsChecked == true,
                    string.IsNullOrWhiteSpace(note.Text) ? null : note.Text, AppState.DeviceId));
        });
    }

    async void Reissue_Click(object sender, RoutedEventArgs e)
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        // Lists every ReissueReason with the first one preselected, so SelectedItem is set when it
        // is cast after the dialog.
        var reason = new ComboBox
        {
            ItemsSource = Enum.GetValues<ReissueReason>(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var note = new TextBox { PlaceholderText = "Note (optional)" };
        var dialog = new ContentDialog
        {
            Title = "Re-issue badge",
            PrimaryButtonText = "Re-issue (revokes the current badge)",
            CloseButtonText = "Cancel",
            Content = new StackPanel { Spacing = 8, Children = { reason, note } },
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var token = await AppState.Api.ReissueBadgeAsync(AppState.CurrentEvent!.Id, _attendee!.Id,
                new ReissueRequest((ReissueReason)reason.SelectedItem,
                    string.IsNullOrWhiteSpace(note.Text) ? null : note.Text));
            TokenText.Text = Fmt.BadgeCode(token.Payload);
            // Re-issue returns a token rather than the attendee, so the attendee is fetched again
            // to pick up its new badge status and version.
            _attendee = await AppState.Api.GetAttendeeAsync(AppState.CurrentEvent.Id, _attendee!.Id);
        });
    }

    /// <summary>
    /// Shared wrapper for badge actions. It clears Status and runs the action. Only if the action
    /// succeeds does it redraw the page, reload the history and redraw the QR code; any exception
    /// goes to Status.
    /// </summary>
    async Task RunAsync(Func<Task> action)
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        Status.Text = "";
        try
        {
            await action();
            Bind();
            await LoadHistoryAsync();
            await LoadQrAsync();
        }
        catch (Exception ex)
        {
            Status.Text = Fmt.Error(ex);
        }
    }

    /// <summary>Shows the badge QR code.</summary>
    async Task LoadQrAsync()
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        try
        {
            var token = await AppState.Api.GetBadgeTokenAsync(AppState.CurrentEvent.Id, _attendee.Id);
            // The token payload is encoded as a QR code with medium error correction, and
            // GetGraphic(12) draws each module 12 pixels wide.
            var code = new QRCoder.PngByteQRCode(
                new QRCoder.QRCodeGenerator().CreateQrCode(
                    token.Payload, QRCoder.QRCodeGenerator.ECCLevel.M));
            _qrPng = code.GetGraphic(12);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(_qrPng.AsBuffer());
            stream.Seek(0);
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            await bitmap.SetSourceAsync(stream);
            QrImage.Source = bitmap;
            QrImage.Visibility = Visibility.Visible;
            QrPlaceholder.Visibility = Visibility.Collapsed;
            QrDownloadButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Errors here are reported and swallowed, so callers carry on after a failed QR load.
            Status.Text = Fmt.Error(ex);
        }
    }

    async void DownloadQr_Click(object sender, RoutedEventArgs e)
    {
        // Saving needs a rendered QR image and a loaded attendee.
        if (_qrPng is null || _attendee is null)
        {
            return;
        }
        var picker = new FileSavePicker
        {
            SuggestedFileName = $"{_attendee.FirstName} {_attendee.LastName} badge QR v{_attendee.BadgeVersion}",
        };
        picker.FileTypeChoices.Add("PNG image", new List<string> { ".png" });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        StorageFile? file = await picker.PickSaveFileAsync();
        if (file is null)
        {
            return;
        }
        try
        {
            await FileIO.WriteBytesAsync(file, _qrPng);
            Saved.Text = $"QR saved as {file.Name}.";
        }
        catch (Exception ex)
        {
            Status.Text = Fmt.Error(ex);
        }
    }

    async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        // The same trimmed full name is used in the dialog text and as the confirmation target.
        var fullName = $"{_attendee.FirstName} {_attendee.LastName}".Trim();
        // Typed confirmation, so a misclick can't delete an attendee.
        var confirm = new TextBox
        {
            PlaceholderText = fullName,
            Header = $"Type “{fullName}” to confirm",
        };
        // Delete starts disabled and Close is the default button, so pressing Enter cancels unless
        // the name has been typed.
        var dialog = new ContentDialog
        {
            Title = $"Delete {fullName}?",
            PrimaryButtonText = "Delete attendee",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
            Content = new StackPanel
            {
                Spacing = 12,
                Width = 380,
                Children =
                {
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "This removes the attendee from the event and revokes their badge, "
                            + "so it will be refused at the gate. Their scan history stays in the "
                            + "attendance log. This can't be undone from the app.",
                    },
                    confirm,
                },
            },
            XamlRoot = XamlRoot,
        };
        // Delete is enabled only when the typed text matches the full name, ignoring case and
        // surrounding spaces. For example, the name typed in lower case with a trailing space
        // still matches.
        confirm.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled =
            string.Equals(confirm.Text.Trim(), fullName, StringComparison.CurrentCultureIgnoreCase);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        Status.Text = "";
        try
        {
            await AppState.Api.DeleteAttendeeAsync(AppState.CurrentEvent.Id, _attendee.Id);
            // After deletion the page leaves through the same path as the Back button.
            Back_Click(sender, e);
        }
        catch (Exception ex)
        {
            Status.Text = Fmt.Error(ex);
        }
    }

    async void PrintBadge_Click(object sender, RoutedEventArgs e)
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        // A null printer stops here before anything is rendered or changed.
        var printer = await PrintFlow.ResolvePrinterAsync(XamlRoot);
        if (printer is null)
        {
            return;
        }
        Status.Text = "";
        Saved.Text = "Preparing the badge…";
        PrintBadgeButton.IsEnabled = false;
        try
        {
            var pdf = await RenderAsync();
            // RenderAsync returns null only when no attendee or event is loaded; the progress text
            // is then cleared.
            if (pdf is null)
            {
                Saved.Text = "";
                return;
            }
            Saved.Text = $"Sending to {printer}…";
            await PrintFlow.PrintAsync(pdf, printer, $"Badge · {_attendee.FirstName} {_attendee.LastName}");
            // The badge is marked printed only while it is NotPrinted, and only after PrintAsync has
            // returned.
            if (_attendee.BadgeStatus == BadgeStatus.NotPrinted)
            {
                // Mark this badge as printed.
                _attendee = await AppState.Api.MarkBadgePrintedAsync(AppState.CurrentEvent.Id, _attendee.Id);
            }
            // The page is redrawn whether or not the badge was marked printed, so the summary
            // matches the current _attendee.
            Bind();
            await LoadHistoryAsync();
            Saved.Text = $"Badge sent to {printer}.";
        }
        catch (Exception ex)
        {
            Saved.Text = "";
            Status.Text = Fmt.Error(ex);
        }
        finally
        {
            PrintBadgeButton.IsEnabled = true;
            // The target label is refreshed in the finally block, so it shows what
            // PrintFlow.Describe reports after the attempt, even after a failure.
            PrintTarget.Text = $"Prints on: {PrintFlow.Describe()}";
        }
    }

    /// <summary>The attendee's badge PDF, rendered by the server, or null with nothing loaded.</summary>
    async Task<byte[]?> RenderAsync() => _attendee is null || AppState.CurrentEvent is null
        ? null
        : await AppState.Api.RenderBadgeAsync(AppState.CurrentEvent.Id, _attendee.Id);

    async void PreviewBadge_Click(object sender, RoutedEventArgs e)
    {
        if (_attendee is null || AppState.CurrentEvent is null)
        {
            return;
        }
        Status.Text = "";
        PreviewButton.IsEnabled = false;
        try
        {
            var pdf = await RenderAsync();
            if (pdf is null)
            {
                return;
            }
            // The PDF goes to the temp folder under a name built from the attendee's name and
            // badge version, so previewing the same version again overwrites the earlier file.
            var path = Path.Combine(Path.GetTempPath(), $"Badge {_attendee.FirstName} {_attendee.LastName} v{_attendee.BadgeVersion}.pdf");
            await File.WriteAllBytesAsync(path, pdf);
            var file = await StorageFile.GetFileFromPathAsync(path);
            // The file opens in whatever app the system associates with PDF.
            await Windows.System.Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            Status.Text = Fmt.Error(ex);
        }
        finally
        {
            PreviewButton.IsEnabled = true;
        }
    }

    void SetUpRoles_Click(object sender, RoutedEventArgs e)
        => (App.MainWindow as MainWindow)?.ShowShell("events");

    void Back_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the previous page when there is one; otherwise, e.g. when this page was the
        // first in the frame, it opens the attendee list.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
            return;
        }
        Frame.Navigate(typeof(AttendeesPage));
    }
}
