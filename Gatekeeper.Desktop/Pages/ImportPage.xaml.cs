/*
 * Lets the user upload an attendee spreadsheet for the current event, review how the server mapped
 * and validated it, adjust the column mapping, and then commit the import or save an error report.
 * Choose_Click uploads the file and stores the returned batch in _batch. Remap, toggle, commit and
 * error-report handlers all work on that batch and return early until it exists. RefreshAsync
 * re-reads the batch and its rows from the server and updates the counts, the row list and which
 * buttons are enabled. Each handler shows a failure in Status instead of letting it escape the
 * async void event.
 */
using Gatekeeper.Contracts;
using Gatekeeper.Domain.Entities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class ImportPage : Page
{
    /// <summary>
    /// Latest server copy of the import batch. It is null until a file has been uploaded, and each
    /// server call that returns the batch replaces it.
    /// </summary>
    private ImportBatchDto? _batch;

    public ImportPage() { InitializeComponent(); }

    /// <summary>
    /// When there is no back history, this opens AttendeesPage instead. Commit_Click also calls it
    /// after a successful import.
    /// </summary>
    private void Back_Click(object s, RoutedEventArgs e)
    { if (Frame.CanGoBack) Frame.GoBack(); else Frame.Navigate(typeof(AttendeesPage)); }

    private async void Sample_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Bundled xlsx sample (copied to output by the csproj).
            var file = await StorageFile.GetFileFromPathAsync(
                Path.Combine(AppContext.BaseDirectory, "Assets", "attendee-import-sample.xlsx"));
            var picker = new FileSavePicker { SuggestedFileName = "Attendees import sample" };
            picker.FileTypeChoices.Add("Excel workbook", new List<string> { ".xlsx" });
            // A desktop WinUI app must tie a picker to a window handle before showing it, so this
            // runs before PickSaveFileAsync.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var dest = await picker.PickSaveFileAsync();
            // Cancelling the save dialog leaves dest null, so nothing is copied or opened.
            if (dest is not null)
            {
                await file.CopyAndReplaceAsync(dest);
                await Windows.System.Launcher.LaunchFileAsync(dest);
            }
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void Choose_Click(object s, RoutedEventArgs e)
    {
        // With no event selected there is nothing to upload into, so the handler returns before
        // showing a picker.
        if (AppState.CurrentEvent is null) return;
        var picker = new FileOpenPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        picker.FileTypeFilter.Add(".csv"); picker.FileTypeFilter.Add(".xlsx"); picker.FileTypeFilter.Add(".xls");
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        // Clears any message left by an earlier failure before the new upload starts.
        Status.Text = "";
        FileName.Text = file.Name;
        try
        {
            await using var stream = await file.OpenStreamForReadAsync();
            _batch = await AppState.Api.UploadImportAsync(AppState.CurrentEvent.Id, file.Name, stream);

            // Remap_Click casts ItemsSource back to List<ColumnMapping>, so this must stay a List
            // of ColumnMapping.
            Mapping.ItemsSource = _batch.Columns.Select(c => ToMapping(c)).ToList();
            MappingBar.Visibility = Counts.Visibility = Visibility.Visible;

            // The upload returns the batch, but counts, rows and button states are only set inside
            // RefreshAsync.
            await RefreshAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async Task RefreshAsync()
    {
        if (_batch is null || AppState.CurrentEvent is null) return;
        _batch = await AppState.Api.GetImportAsync(AppState.CurrentEvent.Id, _batch.Id);
        RowCount.Text = _batch.RowCount.ToString("N0");
        OkCount.Text = _batch.OkCount.ToString("N0");
        WarnCount.Text = _batch.WarningCount.ToString("N0");
        ErrCount.Text = _batch.ErrorCount.ToString("N0");

        var page = await AppState.Api.GetImportRowsAsync(AppState.CurrentEvent.Id, _batch.Id, null, 1, 1000);
        // The ProblemsOnly filter runs on the client over the returned rows, so each toggle
        // fetches the rows again.
        var rows = ProblemsOnly.IsOn ? page.Items.Where(r => r.Status != ImportRowStatus.Ok) : page.Items;
        Rows.ItemsSource = rows.Select(r => new ImportRowDisplay(r.RowNumber, Fmt.Enum(r.Status), Fmt.Cells(r.Cells), Fmt.Join(r.Messages))).ToList();

        // Commit needs the batch still Validated and at least one OK or warning row; warning rows
        // count as importable, so both appear in the button label.
        CommitButton.IsEnabled = _batch.Status == ImportStatus.Validated && _batch.OkCount + _batch.WarningCount > 0;
        CommitButton.Content = $"Import {_batch.OkCount + _batch.WarningCount} rows";
        // The error report covers both warning and error rows, so either kind enables it.
        ErrorsButton.IsEnabled = _batch.ErrorCount + _batch.WarningCount > 0;
    }

    private async void Remap_Click(object s, RoutedEventArgs e)
    {
        if (_batch is null || AppState.CurrentEvent is null) return;
        try
        {
            // The request maps each logical column (Field) to its header (Column). A blank Field
            // leaves that column unmapped, because its entry is left out of the request. Two
            // columns given the same Field make ToDictionary throw, and the catch shows that in
            // Status.
            var map = ((List<ColumnMapping>)Mapping.ItemsSource!)
                .Where(m => m.Field is string f && f != "")
                .ToDictionary(m => (string)m.Field!, m => m.Column);
            // RemapImportAsync revalidates under the new mapping; RefreshAsync then fetches the
            // new counts and rows.
            _batch = await AppState.Api.RemapImportAsync(AppState.CurrentEvent.Id, _batch.Id, new ImportMappingRequest(map));
            await RefreshAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void ProblemsOnly_Toggled(object s, RoutedEventArgs e)
    {
        if (_batch is null) return;
        try { await RefreshAsync(); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void Commit_Click(object s, RoutedEventArgs e)
    {
        if (_batch is null || AppState.CurrentEvent is null) return;
        try
        {
            // Disabling the button first blocks a second commit while this one is pending. The
            // catch turns it back on, and on success RefreshAsync resets it from the batch status.
            CommitButton.IsEnabled = false;
            // The role count is taken before the commit, so the difference after reloading counts
            // the added roles. For example, 5 before and 7 after reports 2 new roles.
            var rolesBefore = AppState.Roles.Count;
            var r = await AppState.Api.CommitImportAsync(AppState.CurrentEvent.Id, _batch.Id);
            Status.Text = "";
            await RefreshAsync();
            // Import can add roles for brand-new role names; refresh the cached
            // set so the Attendees filter offers them without an app restart.
            AppState.Roles = await AppState.Api.GetRolesAsync(AppState.CurrentEvent.Id);
            var newRoles = AppState.Roles.Count - rolesBefore;
            var message = $"{r.Created} attendee(s) created, {r.Skipped} row(s) skipped.";
            if (newRoles > 0) message += $" {newRoles} new role(s) were added to the event.";
            if (r.Skipped > 0) message += " Use “Save error report…” to see why rows were skipped.";
            // WinUI needs XamlRoot set on a ContentDialog before ShowAsync. The close button reads
            // "View attendees" only when attendees were created.
            var dialog = new ContentDialog { Title = "Import finished", Content = message, CloseButtonText = r.Created > 0 ? "View attendees" : "OK", XamlRoot = XamlRoot };
            await dialog.ShowAsync();
            // Navigation waits for the dialog to close and happens only when at least one attendee
            // was created.
            if (r.Created > 0) Back_Click(s, e);
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); CommitButton.IsEnabled = true; }
    }

    private async void Errors_Click(object s, RoutedEventArgs e)
    {
        if (_batch is null || AppState.CurrentEvent is null) return;
        try
        {
            // The suggestion adds a prefix to the uploaded file's name, so "guests.xlsx" becomes
            // "import-errors-guests.xlsx".
            var picker = new FileSavePicker { SuggestedFileName = "import-errors-" + _batch.FileName };
            picker.FileTypeChoices.Add("CSV", new List<string> { ".csv" });
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var dest = await picker.PickSaveFileAsync();
            // Returning on cancel skips downloading the report.
            if (dest is null) return;
            var bytes = await AppState.Api.GetImportErrorsCsvAsync(AppState.CurrentEvent.Id, _batch.Id);
            await FileIO.WriteBytesAsync(dest, bytes);
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private ColumnMapping ToMapping(string c)
    {
        // Called only after _batch is assigned in Choose_Click. ColumnMap is keyed by logical
        // column, so the field is the key whose header is c; columns with no server mapping show
        // an empty field.
        return new ColumnMapping { Column = c, Field = _batch!.ColumnMap.FirstOrDefault(kv => kv.Value == c).Key ?? "" };
    }
}
