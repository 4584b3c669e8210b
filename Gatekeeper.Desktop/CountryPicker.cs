using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gatekeeper.Desktop;

// An editable country box: type a code ("AR"), a name ("Argentina") or part of
// one ("arg") and it suggests as you go.
// The picked country's code is exposed through Text.
public sealed class CountryPicker : UserControl
{
    private readonly AutoSuggestBox _box = new() { HorizontalAlignment = HorizontalAlignment.Stretch, TextMemberPath = nameof(Country.Display), MaxSuggestionListHeight = 320 };
    private string _code = "";

    public CountryPicker()
    {
        Content = _box;

        _box.TextChanged += (_, args) =>
        {
            // Programmatic text changes (the Text setter, a chosen suggestion) are ignored, so
            // only typing refreshes the list or clears the code.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            // Clearing the box drops the held code; a partial entry keeps the previous code until
            // Commit resolves it.
            if (_box.Text.Length == 0) _code = "";
            _box.ItemsSource = Countries.Search(_box.Text).Take(15).ToList();
        };
        // An empty box shows the full list on focus so a country can be picked without typing.
        _box.GotFocus += (_, _) => { if (_box.Text.Length == 0) _box.ItemsSource = Countries.All; };
        _box.SuggestionChosen += (_, args) => { if (args.SelectedItem is Country c) _code = c.Code; };
        _box.QuerySubmitted += (_, args) => Commit(args.ChosenSuggestion as Country);
        _box.LostFocus += (_, _) => Commit(null);
    }

    public object? Header { get => _box.Header; set => _box.Header = value; }

    public string? PlaceholderText { get => _box.PlaceholderText; set => _box.PlaceholderText = value; }

    // The country code ("AR"); empty while none is chosen.
    public string Text
    {
        get => _code;
        set
        {
            var country = Countries.ByCode(value);
            // An unknown code is still held, trimmed and upper-cased, and shown as typed.
            _code = country?.Code ?? (value ?? "").Trim().ToUpperInvariant();
            _box.Text = country?.Display ?? _code;
        }
    }

    private void Commit(Country? chosen)
    {
        if (_box.Text.Trim().Length == 0 && chosen is null)
        {
            _code = "";
            return;
        }
        // Exact match first, then the first search hit; with neither, the previous code stays and
        // the box is reset to it.
        var match = chosen ?? Countries.Match(_box.Text) ?? Countries.Search(_box.Text).FirstOrDefault();
        if (match is not null) _code = match.Code;
        Text = _code; // show the held code's display text
    }
}
