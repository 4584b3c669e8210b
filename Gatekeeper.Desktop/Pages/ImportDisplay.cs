namespace Gatekeeper.Desktop.Pages;

/// <summary>
/// Positional record, so two rows holding equal values compare as equal.
/// </summary>
public sealed record ImportRowDisplay(
    int RowNumber, string Status, string Cells, string Messages);

public sealed class ColumnMapping
{
    public string Column { get; init; } = "";
    /// <summary>
    /// Get-only, so callers fill this list in place instead of replacing it.
    /// </summary>
    public List<string> Fields { get; } = new();
    public object? Field { get; set; }
}
