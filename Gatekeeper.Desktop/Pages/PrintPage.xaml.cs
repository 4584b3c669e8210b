/*
 * Lets the operator build a badge print job for the current event from attendee filters, watch it
 * render, then retry, cancel, save or print its PDF. The job on screen is held in _job; each
 * action works on it and calls Show to redraw its title, progress, items and buttons. A two-second
 * timer runs RefreshJobAsync while the job is Queued or Rendering, and once the job settles the
 * timer stops and the job list reloads. Printing goes through PrintFlow and ends with the operator
 * confirming, which marks the job printed on the server.
 */
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class PrintPage : Page
{
    /// <summary>
    /// The job whose details are shown. Creating, selecting or refreshing replaces it with a fresh
    /// server copy.
    /// </summary>
    PrintJobDto? _job;

    // Jobs render in the background; poll while one is in flight, so settled jobs cost nothing.
    readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };

    public PrintPage()
    {
        InitializeComponent();
        // Prepends an "any" entry with Guid.Empty as its id so the role filter can be left open.
        // Create_Click turns that id back into null.
        Role.ItemsSource = new List<RoleDto> { new(Guid.Empty, "any", 0) }.Concat(AppState.Roles).ToList();
        Role.SelectedIndex = 0;
        // Ticks only happen while the timer runs, and the Start and Stop calls across the page tie
        // that to the job's status.
        _poll.Tick += async (_, _) => await RefreshJobAsync();
        Loaded += async (_, _) => await LoadJobsAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Stops polling on leaving the page, so ticks no longer call the API for a page that isn't
        // shown.
        _poll.Stop();
    }

    async Task LoadJobsAsync()
    {
        // With no event chosen, the list keeps whatever it already shows.
        if (AppState.CurrentEvent is null) return;
        try { Jobs.ItemsSource = await AppState.Api.GetPrintJobsAsync(AppState.CurrentEvent.Id); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    async void Create_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CurrentEvent is null) return;
        try
        {
            Status.Text = "";
            Guid? roleId = (Role.SelectedItem as RoleDto)?.Id;
            // A status choice that isn't a string or doesn't parse as a BadgeStatus leaves this
            // null, meaning no status filter.
            BadgeStatus? badgeStatus = (BadgeStatus.SelectedItem as string) is { } s && Enum.TryParse<BadgeStatus>(s, out var parsed) ? parsed : null;
            string? country = string.IsNullOrWhiteSpace(Country.Text) ? null : Country.Text.Trim().ToUpperInvariant();
            // Blank country text, the "any" role and no status all become null. For example,
            // country " de " becomes "DE".
            AttendeeQuery query = new(country, roleId == Guid.Empty ? null : roleId, null, badgeStatus, null, Page: 1, PageSize: 50);
            _job = await AppState.Api.CreatePrintJobAsync(AppState.CurrentEvent.Id, new CreatePrintJobRequest(
                string.IsNullOrWhiteSpace(JobName.Text) ? null : JobName.Text.Trim(), null, query));
            await LoadJobsAsync();
            Show(_job);
            // A new job is taken to be still rendering, so polling starts without checking its
            // status.
            _poll.Start();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    void Jobs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Jobs.SelectedItem is not PrintJobDto job) return;
        _job = job;
        Show(job);
        // Only in-flight jobs are polled. Picking a settled job stops any polling left over from
        // the previous one.
        if (job.Status is PrintJobStatus.Queued or PrintJobStatus.Rendering) _poll.Start();
        else _poll.Stop();
    }

    async Task RefreshJobAsync()
    {
        if (_job is null || AppState.CurrentEvent is null) return;
        try
        {
            _job = await AppState.Api.GetPrintJobAsync(AppState.CurrentEvent.Id, _job.Id);
            Show(_job);
            if (_job.Status is not (PrintJobStatus.Queued or PrintJobStatus.Rendering))
            {
                _poll.Stop();
                // Reloads the list once when the job settles, so its row shows the final status.
                await LoadJobsAsync();
            }
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    void Show(PrintJobDto j)
    {
        JobTitle.Text = $"{j.Name} · {j.Status}";
        // Failed items count as done. With 30 rendered and 5 failed out of 50, progress is 0.7. A
        // total of 0 shows 0 instead of dividing by zero.
        Progress.Value = j.Total == 0 ? 0 : (double)(j.Rendered + j.Failed) / j.Total;
        JobSummary.Text = $"{j.Rendered} of {j.Total} rendered · {j.Failed} failed" + (j.Error is null ? "" : " · " + j.Error);
        Items.ItemsSource = j.Items;
        // Retry needs at least one failed item and a job that is Failed or Ready.
        RetryButton.IsEnabled = j.Failed > 0 && j.Status is PrintJobStatus.Failed or PrintJobStatus.Ready;
        CancelButton.IsEnabled = j.Status is PrintJobStatus.Queued or PrintJobStatus.Rendering or PrintJobStatus.Ready;
        PrintButton.IsEnabled = SaveButton.IsEnabled = j.PdfReady;
    }

    async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_job is null || AppState.CurrentEvent is null) return;
        try
        {
            await AppState.Api.RetryPrintJobAsync(AppState.CurrentEvent.Id, _job.Id);
            // Show isn't called here. The next tick, two seconds later, fetches the retried job
            // and redraws it.
            _poll.Start();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_job is null || AppState.CurrentEvent is null) return;
        try
        {
            await AppState.Api.CancelPrintJobAsync(AppState.CurrentEvent.Id, _job.Id);
            // A single refresh shows the result. If the job is no longer queued or rendering, it
            // also stops polling and reloads the list.
            await RefreshJobAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    // Fetch the PDF once, then write it to a temp file or to the file the user picks.
    // Null when there is no job or the picker was dismissed.
    async Task<Windows.Storage.StorageFile?> SavePdfAsync(bool temp)
    {
        if (_job is null || AppState.CurrentEvent is null) return null;
        byte[] pdf = await AppState.Api.GetPrintJobPdfAsync(AppState.CurrentEvent.Id, _job.Id);
        Windows.Storage.StorageFile? file;
        if (temp)
        {
            string path = Path.Combine(Path.GetTempPath(), $"badges-{_job.Id}.pdf");
            // Creates or empties the file so GetFileFromPathAsync can open it; the PDF bytes are
            // written at the end. The same job id always reuses this path.
            await File.WriteAllBytesAsync(path, []);
            file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        }
        else
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = WindowsFileName.Sanitize("badges-" + _job.Name) };
            picker.FileTypeChoices.Add("PDF", [".pdf"]);
            // The picker must be tied to the main window's handle before it can open in a desktop
            // app.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            file = await picker.PickSaveFileAsync();
            if (file is null) return null;
        }
        await Windows.Storage.FileIO.WriteBytesAsync(file, pdf);
        return file;
    }

    async void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        try { await SavePdfAsync(temp: false); }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_job is null || AppState.CurrentEvent is null) return;
        try
        {
            string? printer = await PrintFlow.ResolvePrinterAsync(XamlRoot);
            if (printer is null) return; // the dialog was dismissed

            Status.Text = "";
            // Disabled while sending so the PDF can't be sent twice. The finally block restores it
            // from PdfReady.
            PrintButton.IsEnabled = false;
            byte[] pdf = await AppState.Api.GetPrintJobPdfAsync(AppState.CurrentEvent.Id, _job.Id);
            await PrintFlow.PrintAsync(pdf, printer, $"Badges · {_job.Name}");

            // The operator confirms the badges came out, which marks them printed.
            var confirm = new ContentDialog
            {
                Title = "Did the badges print?",
                Content = $"The job was sent to {printer}. Confirm when the badges have come out, to mark them as printed.",
                PrimaryButtonText = "Yes, printed",
                CloseButtonText = "Not yet",
                XamlRoot = XamlRoot,
            };
            // Choosing "Not yet" leaves the job unmarked. Printing again repeats the whole flow,
            // including another fetch of the PDF.
            if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            {
                await AppState.Api.MarkPrintJobPrintedAsync(AppState.CurrentEvent.Id, _job.Id);
                await RefreshJobAsync();
            }
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
        finally { if (_job is not null) PrintButton.IsEnabled = _job.PdfReady; }
    }
}
