namespace Gatekeeper.Contracts;

/// <summary>
/// The metadata the frontend needs to present a badge template choice: its id, name, description and the
/// placeholders it uses.
/// </summary>
public record BadgeTemplateDto(
    int Id,
    string Name,
    string Description,
    IReadOnlyList<string> Placeholders);
