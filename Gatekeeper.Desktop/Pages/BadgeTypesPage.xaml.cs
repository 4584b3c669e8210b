/*
 * Edits the badge types of the current event: the page loads templates and types from the API,
 * fills the form when a type is picked, and sends create, update, delete or preview calls. The
 * selected type is held in _current, which decides whether Save creates or updates and whose
 * placeholder map seeds the placeholder list. Picking a type or a template rebuilds that list, and
 * Request reads the form back into a request body. Each API call shows its failure in Status
 * instead of throwing.
 */
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class BadgeTypesPage : Page
{
    /// <summary>
    /// Null while a new, unsaved type is being edited; Delete and Preview do nothing without it.
    /// </summary>
    private BadgeTypeDto? _current;
    private List<BadgeTemplateDto> _templates = new();

    public BadgeTypesPage()
    {
        InitializeComponent();
        // Guid.Empty stands for no role rule, so a leading "Any role" entry with that id can be
        // shown and selected like any role.
        RuleRole.ItemsSource = new[] { new RoleDto(Guid.Empty, "Any role", 0) }.Concat(AppState.Roles).ToList();
        RuleRole.SelectedIndex = 0;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (AppState.CurrentEvent is null) return;
        try
        {
            // Templates load before types so that selecting a type can find its template in
            // _templates.
            _templates = await AppState.Api.GetBadgeTemplatesAsync();
            BadgeTemplate.ItemsSource = _templates;
            Types.ItemsSource = await AppState.Api.GetBadgeTypesAsync(AppState.CurrentEvent.Id);
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private void Types_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _current = Types.SelectedItem as BadgeTypeDto;
        if (_current is null) return;
        BadgeTypeName.Text = _current.Name;
        BadgeTemplate.SelectedItem = _templates.FirstOrDefault(t => t.Id == _current.DinnoTemplateId);
        // A type with no role rule has a null RuleRoleId, which is turned into Guid.Empty so the
        // "Any role" entry is selected.
        RuleRole.SelectedItem = RuleRole.ItemsSource is List<RoleDto> roles
            ? roles.FirstOrDefault(r => r.Id == (_current.RuleRoleId ?? Guid.Empty)) : null;
        IsDefault.IsChecked = _current.IsDefault;
        BuildPlaceholders();
    }

    private void Template_SelectionChanged(object sender, SelectionChangedEventArgs e) => BuildPlaceholders();

    /// <summary>Every placeholder the chosen template needs, with its resolved source.</summary>
    private void BuildPlaceholders()
    {
        var template = BadgeTemplate.SelectedItem as BadgeTemplateDto;
        var map = _current?.PlaceholderMap ?? new Dictionary<string, string>();
        // qr_code and ticket_number are filtered out, so they get no row and Request never maps
        // them.
        Placeholders.ItemsSource = (template?.Placeholders ?? Array.Empty<string>())
            .Where(p => p is not ("qr_code" or "ticket_number"))
            .Select(p => new PlaceholderMapping { Placeholder = p, Source = PlaceholderMapping.AutoSource(p, map) })
            .ToList();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        _current = null;
        Types.SelectedItem = null;
        BadgeTypeName.Text = "";
        BadgeTemplate.SelectedItem = null;
        RuleRole.SelectedIndex = 0;
        IsDefault.IsChecked = false;
        Placeholders.ItemsSource = null;
    }

    private BadgeTypeRequest Request()
    {
        // Only rows whose Source is one of BadgeFields.All are sent; rows with no source or an
        // unknown one are dropped.
        var map = (Placeholders.ItemsSource as IEnumerable<PlaceholderMapping> ?? [])
            .Where(m => m.Source is string s && BadgeFields.All.Contains(s))
            .ToDictionary(m => m.Placeholder, m => (string)m.Source!);
        var roleId = (RuleRole.SelectedItem as RoleDto)?.Id;
        // No template selected is sent as id 0, and the "Any role" entry is sent as a null role.
        return new BadgeTypeRequest(
            BadgeTypeName.Text.Trim(),
            (BadgeTemplate.SelectedItem as BadgeTemplateDto)?.Id ?? 0,
            map,
            roleId == Guid.Empty ? null : roleId,
            IsDefault.IsChecked ?? false,
            0);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CurrentEvent is null) return;
        Status.Text = "";
        try
        {
            // _current becomes the type the API returns, so a newly created type is updated, not
            // created again, on the next Save.
            _current = _current is null
                ? await AppState.Api.CreateBadgeTypeAsync(AppState.CurrentEvent.Id, Request())
                : await AppState.Api.UpdateBadgeTypeAsync(AppState.CurrentEvent.Id, _current.Id, Request());
            // Reloading replaces the list items, so the saved type is reselected by id; that
            // raises Types_SelectionChanged, which refills the form from it.
            await LoadAsync();
            Types.SelectedItem = Types.ItemsSource is List<BadgeTypeDto> all
                ? all.FirstOrDefault(t => t.Id == _current.Id) : null;
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null || AppState.CurrentEvent is null) return;
        var confirm = new ContentDialog
        {
            Title = "Delete badge type?",
            Content = _current.Name,
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            await AppState.Api.DeleteBadgeTypeAsync(AppState.CurrentEvent.Id, _current.Id);
            // Resetting the form also clears _current, so the deleted type can no longer be saved
            // or previewed.
            New_Click(sender, e);
            await LoadAsync();
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }

    /// <summary>Renders a sample PDF of the badge type, saves it where the user chooses and opens it.</summary>
    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null || AppState.CurrentEvent is null) { Status.Text = "Save the badge type first"; return; }
        try
        {
            var pdf = await AppState.Api.PreviewBadgeTypeAsync(AppState.CurrentEvent.Id, _current.Id);
            var picker = new FileSavePicker { SuggestedFileName = WindowsFileName.Sanitize("preview-" + _current.Name) };
            picker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });
            // A FileSavePicker in a desktop WinUI app must be tied to its owner window handle
            // before it can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            // If the user cancels the picker, the rendered PDF is discarded without any message.
            if (await picker.PickSaveFileAsync() is not { } file) return;
            await FileIO.WriteBytesAsync(file, pdf);
            await Windows.System.Launcher.LaunchFileAsync(file);    // open it in the PDF viewer
        }
        catch (Exception ex) { Status.Text = Fmt.Error(ex); }
    }
}
