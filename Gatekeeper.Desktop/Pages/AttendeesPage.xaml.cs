/*
 * Shows the current event's attendees one page at a time, filtered by country, role, state and
 * search text. It also exports the matching attendees, saves a sample import workbook, uploads a
 * zip of photos, and opens the detail and import pages. Loading and export both build their
 * filters from the controls through Query, so an export follows the filters shown on screen.
 * Filter actions reset _page to 1 before loading, while Prev and Next stay within _pages, which
 * each successful load recomputes. API errors are shown in Status instead of being thrown.
 */
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage.Pickers;
using Windows.System;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class AttendeesPage : Page
{
    /// <summary>
    /// Sent with every query and also used to work out _pages.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// One-based page number.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Never below 1, and only a successful load changes it, so it keeps the last value after a
    /// failed load.
    /// </summary>
    private int _pages = 1;

    public AttendeesPage()
    {
        InitializeComponent();
        Role.ItemsSource = AppState.Roles;

        // Default to the user's assigned country and lock it if there is only one.
        var user = AppState.Api.CurrentUser;
        // Only a signed-in user with exactly one assigned country gets a prefilled, locked field;
        // with none or several countries the field stays empty and editable.
        if (user?.AssignedCountries is { Count: 1 })
        {
            Country.Text = user.AssignedCountries[0];
            Country.IsEnabled = false;
        }
        // The first fetch waits until the page is loaded, not construction.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Blank filters become null; a country of " de " is sent as "DE". The state is used only when
    /// the selected string parses as an AttendeeState name. BadgeStatus is never set from this
    /// page.
    /// </summary>
    private AttendeeQuery Query() => new(
        Country: string.IsNullOrWhiteSpace(Country.Text) ? null : Country.Text.Trim().ToUpperInvariant(),
        RoleId: (Role.SelectedItem as RoleDto)?.Id,
        State: State.SelectedItem is string s && Enum.TryParse<AttendeeState>(s, out var st) ? st : null,
        BadgeStatus: null,
        Search: string.IsNullOrWhiteSpace(Search.Text) ? null : Search.Text.Trim(),
        Page: _page, PageSize: PageSize);

    private async Task LoadAsync()
    {
        // With no current event the list keeps whatever it already shows.
        if (AppState.CurrentEvent is null) return;
        Status.Text = "";
        try
        {
            var result = await AppState.Api.GetAttendeesAsync(AppState.CurrentEvent.Id, Query());
            List.ItemsSource = result.Items;
            Total.Text = $"{result.Total:N0}";
            // For a total of 123 on page 3 with 50 per page, start is 101 and end is min(150, 123)
            // = 123, giving "101–123 of 123"; an empty result shows "0–0 of 0".
            var start = result.Total == 0 ? 0 : (result.Page - 1) * result.PageSize + 1;
            var end = Math.Min(result.Page * result.PageSize, result.Total);
            PageInfo.Text = $"{start}–{end} of {result.Total:N0}";
            // Ceiling of 123 / 50 gives 3 pages; a total of zero still gives 1 page.
            _pages = Math.Max(1, (int)Math.Ceiling(result.Total / (double)PageSize));
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) { _page = 1; await LoadAsync(); }
    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // A locked country is kept, because the user cannot pick another one.
        if (Country.IsEnabled) Country.Text = "";
        Role.SelectedItem = null;
        State.SelectedItem = null;
        Search.Text = "";
        _page = 1; await LoadAsync();
    }
    private async void Search_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter) { _page = 1; await LoadAsync(); }
    }
    private async void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 1) { _page--; await LoadAsync(); } }
    private async void Next_Click(object sender, RoutedEventArgs e) { if (_page < _pages) { _page++; await LoadAsync(); } }

    /// <summary>
    /// A null parameter opens the detail page for a new attendee, while list clicks pass an
    /// existing Id.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(AttendeeDetailPage), null);
    private void Import_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(ImportPage));

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CurrentEvent is null) return;
        // The export format comes from the Tag of the clicked element. Any value other than "xlsx"
        // offers a .csv file type but is still passed to the API as it stands.
        var format = (sender as FrameworkElement)?.Tag as string;
        if (format is null) return;

        var picker = new FileSavePicker
        {
            SuggestedFileName = WindowsFileName.Sanitize($"{AppState.CurrentEvent.Name} attendees {DateTime.Now:yyyy-MM-dd}")
        };
        if (format == "xlsx") picker.FileTypeChoices.Add("Excel workbook", [".xlsx"]);
        else picker.FileTypeChoices.Add("CSV (comma separated)", [".csv"]);
        // In a desktop app the picker has to be tied to the main window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));

        var file = await picker.PickSaveFileAsync();
        // Cancelling the picker leaves Status and Notice as they were.
        if (file is null) return;

        Status.Text = "";
        Notice.IsOpen = false;
        try
        {
            var bytes = await AppState.Api.ExportAttendeesAsync(AppState.CurrentEvent.Id, Query(), format);
            await Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
            ShowNotice(InfoBarSeverity.Success, "Export ready",
                $"Saved {file.Name} with the attendees matching the current filters.");
            await Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private void ShowNotice(InfoBarSeverity severity, string title, string message)
    {
        Notice.Severity = severity;
        Notice.Title = title;
        Notice.Message = message;
        Notice.IsOpen = true;
    }

    private async void Sample_Click(object sender, RoutedEventArgs e)
    {
        Status.Text = "";
        try
        {
            // The sample is read from Assets beside the app binaries; if it cannot be read, the
            // error ends up in Status.
            var src = await Windows.Storage.StorageFile.GetFileFromPathAsync(
                Path.Combine(AppContext.BaseDirectory, "Assets", "attendee-import-sample.xlsx"));

            var picker = new FileSavePicker { SuggestedFileName = "Attendees import sample" };
            picker.FileTypeChoices.Add("Excel workbook", [".xlsx"]);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var file = await picker.PickSaveFileAsync();
            if (file is null) return;

            // Overwrites the chosen file if it already exists.
            await src.CopyAndReplaceAsync(file);
            await Launcher.LaunchFileAsync(file);
            ShowNotice(InfoBarSeverity.Success, "Sample saved",
                "Fill in the Attendees sheet (one person per row), then choose Bulk upload → Import attendees from Excel.");
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void UploadPhotos_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CurrentEvent is null) return;
        var picker = new FileOpenPicker { FileTypeFilter = { ".zip" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        Status.Text = ""; Notice.IsOpen = false;
        try
        {
            await using var stream = await file.OpenStreamForReadAsync();
            var result = await AppState.Api.UploadPhotosZipAsync(AppState.CurrentEvent.Id, file.Name, stream);
            // Lists no more than 8 unmatched names, and adds an ellipsis if there are more; with
            // 10 unmatched, eight names are followed by "…".
            var unmatched = result.Unmatched.Count == 0 ? ""
                : $" Not matched ({result.Unmatched.Count}): {string.Join(", ", result.Unmatched.Take(8))}" +
                  (result.Unmatched.Count > 8 ? "…" : "") + ". Name files \"Lastname Firstname.jpg\" or as in the Photo file column.";
            // Trim removes the leading space of the unmatched text; when every photo matched, the
            // message is empty.
            ShowNotice(result.Unmatched.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                $"{result.Matched} photo(s) added", unmatched.Trim());
            // Reloads the same page so the newly added photos can show.
            await LoadAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    /// <summary>
    /// An item that is not an AttendeeDto passes a null id, which matches the New navigation.
    /// </summary>
    private void List_ItemClick(object sender, ItemClickEventArgs e)
        => Frame.Navigate(typeof(AttendeeDetailPage), (e.ClickedItem as AttendeeDto)?.Id);

    private void List_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // A double-tap opens the selected item and does nothing when nothing is selected.
        if (List.SelectedItem is AttendeeDto a)
            Frame.Navigate(typeof(AttendeeDetailPage), a.Id);
    }
}
