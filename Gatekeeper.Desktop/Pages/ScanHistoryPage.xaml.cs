/*
 * Shows a paged list of the current event's scans with search, gate, direction and outcome
 * filters, and can export scans to CSV. Every handler ends in LoadAsync, which reads the filter
 * controls and _page, asks the API for one page, and updates the list, counts and paging buttons.
 * A 15-second timer reloads only while page 1 is shown, and only between OnNavigatedTo and
 * OnNavigatedFrom. The _loading flag drops any load requested while another is running rather than
 * queueing it. Changing a filter or searching returns to page 1.
 */
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class ScanHistoryPage : Page
{
    private const int PageSize = 100;
    private int _page = 1;
    /// <summary>
    /// Recomputed on each load from the server total; it bounds the Next button and Next_Click.
    /// </summary>
    private int _pages = 1;
    private bool _loading;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };

    public ScanHistoryPage()
    {
        InitializeComponent();
        // Polling is skipped on later pages so the rows being read don't shift under the user.
        _timer.Tick += async (_, _) => { if (_page == 1) await LoadAsync(); };
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        GateBox.ItemsSource = AppState.Gates;    // re-read in case gates were (re)loaded
        _timer.Start();
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _timer.Stop();                           // don't poll while on another page
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        var ev = AppState.CurrentEvent;
        if (ev == null || _loading) return;
        _loading = true;
        try
        {
            // An empty tag means "any direction" and becomes null; any other tag must match a
            // ScanDirection name or Enum.Parse throws, which the catch reports.
            var dir = (DirectionBox.SelectedItem as ComboBoxItem)?.Tag is string d && d.Length > 0
                ? Enum.Parse<Domain.ScanDirection>(d) : (Domain.ScanDirection?)null;
            var outcome = (OutcomeBox.SelectedItem as ComboBoxItem)?.Tag as string;
            var page = await AppState.Api.GetScansAsync(ev.Id, SearchBox.Text,
                (GateBox.SelectedItem as GateDto)?.Id, dir, outcome, _page, PageSize);

            List.ItemsSource = page.Items;
            // Rounds up so a partial page counts, and a total of 0 still gives one page; e.g. 250
            // scans → ceil(2.5) = 3 pages.
            _pages = Math.Max(1, (int)Math.Ceiling(page.Total / (double)PageSize));
            Total.Text = page.Total == 1 ? "1 scan" : $"{page.Total:N0} scans";
            PageInfo.Text = $"Page {_page} of {_pages}";
            PrevButton.IsEnabled = _page > 1;
            NextButton.IsEnabled = _page < _pages;
            Empty.Visibility = page.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // only a page-1 refresh implies "live"; paging back shows history
            Updated.Text = _page == 1 ? $"Live · updated {DateTime.Now:HH:mm:ss}"
                                      : $"Updated {DateTime.Now:HH:mm:ss}";
            LoadError.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { LoadError.Text = Fmt.Error(ex); LoadError.Visibility = Visibility.Visible; }
        finally { _loading = false; }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the page is still being built, before a load should run.
        if (!IsLoaded) return;
        _page = 1;
        await LoadAsync();
    }

    private async void SearchBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        _page = 1;
        await LoadAsync();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Resetting the boxes raises Filter_Changed for each one; holding _loading true makes
        // those loads return at once, so only the single load below runs.
        _loading = true;
        SearchBox.Text = "";
        OutcomeBox.SelectedIndex = 0;
        DirectionBox.SelectedIndex = 0;
        GateBox.SelectedItem = null;
        _loading = false;
        _page = 1;
        await LoadAsync();
    }

    private async void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 1) { _page--; await LoadAsync(); } }
    private async void Next_Click(object sender, RoutedEventArgs e) { if (_page < _pages) { _page++; await LoadAsync(); } }

    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        // only a recognised attendee opens a profile; an unknown scan has no id
        if (e.ClickedItem is ScanLogDto { AttendeeId: { } id })
            Frame.Navigate(typeof(AttendeeDetailPage), id);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var ev = AppState.CurrentEvent;
        if (ev == null) return;

        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = WindowsFileName.Sanitize($"{ev.Name} scans {DateTime.Now:yyyy-MM-dd}")
        };
        picker.FileTypeChoices.Add("CSV (comma separated)", new List<string> { ".csv" });
        // A desktop WinUI picker has to be tied to a window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker,
            WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));

        var file = await picker.PickSaveFileAsync();
        // Null means the user cancelled the picker.
        if (file == null) return;
        try
        {
            // Only the event id is sent, so the current search and filter choices are not passed
            // to the export.
            var bytes = await AppState.Api.ExportScansCsvAsync(ev.Id);
            await Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
            await Windows.System.Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex) { LoadError.Text = Fmt.Error(ex); LoadError.Visibility = Visibility.Visible; }
    }
}
