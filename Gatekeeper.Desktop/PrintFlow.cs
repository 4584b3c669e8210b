using System;
using System.Linq;
using System.Threading.Tasks;
using Gatekeeper.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gatekeeper.Desktop;

/// <summary>
/// Finds the Windows printer a badge goes to. Resolution order is the printer
/// assigned to this user, then the Windows printer selected earlier this
/// session; if neither is installed on this machine it falls back to a picker
/// over the event's printers installed here and any other installed printers.
/// </summary>
public static class PrintFlow
{
    private sealed record Choice(string Label, string WindowsName)
    { public override string ToString() => Label; }

    public static async Task<string?> ResolvePrinterAsync(XamlRoot xamlRoot)
    {
        var mine = AppState.MyPrinter;
        if (mine is not null && BadgePrinter.IsInstalled(mine.WindowsPrinterName))
            return mine.WindowsPrinterName;

        // otherwise the printer chosen earlier this session, if still installed here
        var session = AppState.SessionPrinterName;
        // A session name is rechecked each time because the printer may have been removed since it
        // was picked; a stale name falls through to the picker instead of failing the print.
        if (session is not null && BadgePrinter.IsInstalled(session))
            return session;

        var installed = BadgePrinter.InstalledPrinters();
        // Event printers come first and keep their event label; installed printers the event
        // doesn't list follow, matched case-insensitively so none appears twice.
        var choices = AppState.Printers
            .Where(p => installed.Contains(p.WindowsPrinterName, StringComparer.OrdinalIgnoreCase))
            .Select(p => new Choice(p.Name + " · " + p.WindowsPrinterName
                                    + (p.IsDefault ? " (event default)" : ""), p.WindowsPrinterName))
            .Concat(installed
                .Where(n => !AppState.Printers.Any(p => p.WindowsPrinterName.Equals(n, StringComparison.OrdinalIgnoreCase)))
                .Select(n => new Choice("Windows printer: " + n, n)))
            .ToList();
        // Empty only when Windows reports no installed printers at all, since every installed name
        // lands in one of the two lists.
        if (choices.Count == 0)
        {
            var none = new ContentDialog
            {
                Title = "No printer found",
                Content = "No printers are installed on this computer. Connect the badge printer and install " +
                          "it in Windows (Settings → Printers & scanners), then try again.",
                CloseButtonText = "OK",
                XamlRoot = xamlRoot,
            };
            await none.ShowAsync();
            return null;
        }

        // A non-null mine here means the assigned printer exists but isn't installed on this
        // machine.
        string note = mine is not null
            ? $"Your printer “{mine.Name}” ({mine.WindowsPrinterName}) isn't installed on this computer. " +
              $"Choose another one for this session."
            : "No printer is assigned to you or set as the event default yet. " +
              "Choose one for this session (an event manager can set it up on the Events page).";
        var picker = new ComboBox { ItemsSource = choices, SelectedIndex = 0,
                                    HorizontalAlignment = HorizontalAlignment.Stretch, Header = "Printer" };
        var dlg = new ContentDialog
        {
            Title = "Choose a printer",
            Content = new StackPanel { Spacing = 12, Width = 400,
                Children = { new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap }, picker } },
            PrimaryButtonText = "Print",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        // Cancel, closing the dialog, or no selection all return null and leave the session
        // printer unchanged.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary
            || picker.SelectedItem is not Choice chosen)
            return null;
        // Later badges in this session skip the dialog while this printer stays installed.
        AppState.SessionPrinterName = chosen.WindowsName;   // and for the next badge
        return chosen.WindowsName;
    }

    /// <summary>Name of the printer a badge would go to right now, for the UI.</summary>
    public static string Describe()
    {
        // Reports the assigned printer even when it isn't installed, so the text can differ from
        // what ResolvePrinterAsync returns.
        var mine = AppState.MyPrinter;
        if (mine is not null) return mine.Name + " (" + mine.WindowsPrinterName + ")";
        return AppState.SessionPrinterName ?? "no printer set";
    }

    public static async Task PrintAsync(byte[] pdf, string printerName, string jobName)
    {
        await BadgePrinter.PrintPdfAsync(pdf, printerName, jobName, null);
    }
}
