/*
 * Pairs a template placeholder with a badge field, offering a choice list headed by a not-used
 * entry and picking a default by explicit mapping, then case-insensitive field name, then alias.
 */
using System.Collections.Generic;
using System.Linq;
using Gatekeeper.Domain;

namespace Gatekeeper.Desktop;

public sealed class PlaceholderMapping
{
    public const string NotUsed = "— not used —";
    public string Placeholder { get; init; } = "";
    public object? Source { get; set; }
    public List<string> Sources { get; } = [NotUsed, .. BadgeFields.All];

    /// <summary>Resolve a placeholder to a badge field.</summary>
    public static string AutoSource(string placeholder, IReadOnlyDictionary<string, string> explicitMap)
    {
        // An explicit entry wins only when it names a known field; otherwise lookup falls through.
        if (explicitMap.TryGetValue(placeholder, out string mapped) && BadgeFields.All.Contains(mapped))
            return mapped;
        string exact = BadgeFields.All.FirstOrDefault(f => f.Equals(placeholder, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        if (BadgeFields.Aliases.TryGetValue(placeholder, out string aliased) && BadgeFields.All.Contains(aliased))
            return aliased;
        // Placeholders matching nothing default to the not-used choice.
        return NotUsed;
    }
}
