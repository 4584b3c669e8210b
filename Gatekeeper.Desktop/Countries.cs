using System.Globalization;
using System.Linq;

namespace Gatekeeper.Desktop;

/// <summary>An ISO 3166 country: its two-letter code and English name.</summary>
public sealed record Country(string Code, string Name)
{
	public string Display => Name + " (" + Code + ")";

	public override string ToString() => Display;
}

/// <summary>
/// The full ISO 3166 country list, built from the framework's region data, for the
/// searchable country picker. Cached: .NET enumerates every culture with region info.
/// </summary>
public static class Countries
{
	/// <summary>
	/// Built once, on first use of the class. Every lookup below scans this list.
	/// </summary>
	public static readonly IReadOnlyList<Country> All = BuildAll();

	private static List<Country> BuildAll()
	{
		// One country per ISO code; cultures that share a region all carry the same English name.
		return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
			.Select(c => { try { return new RegionInfo(c.Name); } catch (ArgumentException) { return null; } })
			.Where(r => r is not null && r.TwoLetterISORegionName.Length == 2 && r.TwoLetterISORegionName.All(char.IsLetter))
			.GroupBy(r => r!.TwoLetterISORegionName.ToUpperInvariant())
			.Select(g => new Country(g.Key, g.First()!.EnglishName))
			.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToList();
	}

	/// <summary>The country with this code (case-insensitive), or null when there is none or it is blank.</summary>
	public static Country? ByCode(string? code)
	{
		// Null, empty and whitespace all give null without scanning.
		if (string.IsNullOrWhiteSpace(code)) return null;
		// Surrounding spaces are ignored, so “ de ” finds the same country as “DE”.
		return All.FirstOrDefault(c => c.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The country that <paramref name="text"/> refers to, matched exactly on code, name or
	/// display text, or null. Picking from the suggestion list always yields an exact match.
	/// </summary>
	public static Country? Match(string text)
	{
		// A null text throws here; callers pass the box's text, which may be empty but not null.
		var t = text.Trim();
		// Accepts the code, the name or “Name (CODE)”, the form that ToString puts in the
		// suggestion list.
		return All.FirstOrDefault(c =>
			c.Code.Equals(t, StringComparison.OrdinalIgnoreCase) ||
			c.Name.Equals(t, StringComparison.CurrentCultureIgnoreCase) ||
			c.Display.Equals(t, StringComparison.CurrentCultureIgnoreCase));
	}

	/// <summary>Countries matching <paramref name="text"/>: the code exactly, then names starting with it, then names containing it (case-insensitive); each group sorted by name.</summary>
	public static IEnumerable<Country> Search(string text)
	{
		var t = text.Trim();
		// An empty query returns the whole list in name order.
		if (t.Length == 0) return All;

		// int.MaxValue marks a non-match and is filtered out next. For “ch”, an exact code match
		// comes first, then names starting with “Ch”, then names containing “ch”.
		return All.Select(c => (Country: c, Rank:
				c.Code.Equals(t, StringComparison.OrdinalIgnoreCase) ? 0 :
				c.Name.StartsWith(t, StringComparison.CurrentCultureIgnoreCase) ? 1 :
				c.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase) ? 2 :
				int.MaxValue))
			.Where(x => x.Rank != int.MaxValue)
			.OrderBy(x => x.Rank)
			.ThenBy(x => x.Country.Name, StringComparer.CurrentCultureIgnoreCase)
			.Select(x => x.Country);
	}
}
