namespace Gatekeeper.Desktop;

using System.Collections.Generic;
using System.Linq;

    public sealed class PlaceholderMapping
    {
        public const string NotUsed = "— not used —";
        public string Placeholder { get; init; } = "";
        public object? Source { get; set; }
        public List<string> Sources { get; } = [NotUsed, .. Gatekeeper.Domain.BadgeFields.All];

        /// <summary>Resolve a placeholder to a badge field.</summary>
        public static string AutoSource(string placeholder, System.Collections.Generic.IReadOnlyDictionary<string, string> explicitMap)
        {
            // An explicit mapping wins only if it names a known badge field; a stale mapping falls
            // through to the name match instead of being returned.
            if (explicitMap.TryGetValue(placeholder, out string mapped) && Gatekeeper.Domain.BadgeFields.All.Contains(mapped))
                return mapped;
            // Name match ignores case but returns the field's own spelling, so "badgeid" yields
            // the field as listed in All.
            string exact = Gatekeeper.Domain.BadgeFields.All.FirstOrDefault(f => f.Equals(placeholder, System.StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            if (Gatekeeper.Domain.BadgeFields.Aliases.TryGetValue(placeholder, out string aliased) && Gatekeeper.Domain.BadgeFields.All.Contains(aliased))
                return aliased;
            // Returned when all three lookups miss.
            return NotUsed;
        }
    }
