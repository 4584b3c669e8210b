using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Gatekeeper.Desktop;

/// <summary>
/// Formatting helpers shared by the pages: enums become readable text
/// (“EXIT / OUT”), timestamps become local times, errors become plain sentences.
/// </summary>
public static class Fmt
{
	/// <summary>The gate direction as shown on the hero badge.</summary>
	public static string GateDirection(ScanDirection direction)
		=> direction == ScanDirection.In ? "ENTRY / IN" : "EXIT / OUT";

	/// <summary>Background colour for the hero gate badge: green = ENTRY/IN, blue = EXIT/OUT.</summary>
	public static Brush GateDirectionBackground(ScanDirection direction)
		=> new SolidColorBrush(direction == ScanDirection.In
			? Color.FromArgb(255, 11, 143, 82)
			: Color.FromArgb(255, 11, 101, 194));

	/// <summary>A timestamp as a short local date and time.</summary>
	public static string Date(DateTimeOffset at) => at.LocalDateTime.ToString("g");

	/// <summary>An enum value as text, or blank for none.</summary>
	public static string Enum(object? value) => value?.ToString() ?? "";

	/// <summary>A badge's state and version: “HANDED OVER · v2”.</summary>
	public static string Badge(BadgeStatus status, int version)
	{
		// States without a case of their own fall back to the enum name in upper case, so a
		// BadgeStatus member added later shows as its name, e.g. “REVOKED”.
		var text = status switch
		{
			BadgeStatus.NotPrinted => "NOT PRINTED",
			BadgeStatus.HandedOver => "HANDED OVER",
			_ => status.ToString().ToUpperInvariant(),
		};
		// The version follows every state, e.g. HandedOver with version 2 gives “HANDED OVER ·
		// v2”.
		return text + $" · v{version}";
	}

	/// <summary>An attendee's last scan as one line, or “never scanned”.</summary>
	public static string LastScan(ScanLogDto? s) => s is null
		? "never scanned"
		: $"{s.ScannedAt.LocalDateTime:HH:mm} · {s.Direction} · {s.GateName ?? "?"} · {s.StaffUsername}{(s.Result == ScanResult.Ok ? "" : " · " + s.Result)}";

	/// <summary>The first five non-blank cells of an import row.</summary>
	public static string Cells(IReadOnlyDictionary<string, string> cells)
		=> string.Join(" · ", cells.Values.Where(v => !string.IsNullOrWhiteSpace(v)).Take(5));

	public static string Join(IReadOnlyList<string> items) => string.Join(" | ", items);

	/// <summary>A print job's progress: “Rendering · 3/10 rendered · 1 failed”.</summary>
	public static string JobLine(PrintJobStatus status, int rendered, int failed, int total)
		=> $"{status} · {rendered}/{total} rendered{(failed > 0 ? $" · {failed} failed" : "")}";

	/// <summary>When a badge template applies: its role and/or whether it is the default.</summary>
	public static string BadgeRule(Guid? roleId, bool isDefault)
	{
		var parts = new List<string>();
		// A role id that is not in AppState.Roles still shows as “role ?”, so the template keeps a
		// visible rule.
		if (roleId is { } id)
			parts.Add("role " + (AppState.Roles.FirstOrDefault(x => x.Id == id)?.Name ?? "?"));
		if (isDefault) parts.Add("default");
		// With neither a role nor the default flag, the template has no rule and the text says so.
		return parts.Count == 0 ? "no rule" : string.Join(" · ", parts);
	}

	public static string BadgeHandover(AttendeeDto a, DateTimeOffset? handedAt)
		=> handedAt.HasValue ? $"v{a.BadgeVersion} handed" : $"v{a.BadgeVersion} {a.BadgeStatus}";

	public static string RoleName(StaffRole role) => role switch
	{
		StaffRole.Admin => "Admin",
		StaffRole.EventManager => "Event manager",
		StaffRole.RegistrationDesk => "Registration desk",
		StaffRole.GateStaff => "Gate scanner",
		_ => role.ToString(),
	};

	/// <summary>A user's two-factor state: “Off”, “Not yet” or “Set up”.</summary>
	public static string Mfa(bool required, bool enabled)
	{
		if (!required) return "Off";
		return enabled ? "Set up" : "Not yet";
	}

	/// <summary>
	/// Returns the separator and value together, so a blank value leaves no dangling “ · ” in the
	/// joined line.
	/// </summary>
	public static string WithDot(string? value) => string.IsNullOrWhiteSpace(value) ? "" : " · " + value;

	public static string KioskTime(ScanLogDto? s) => s?.ScannedAt.LocalDateTime.ToString("HH:mm") ?? "";

	public static string KioskDirection(ScanLogDto? s)
	{
		if (s is null) return "";
		// A denial outranks the direction: a refused exit scan still reads “DENIED”.
		if (!s.Admitted) return "DENIED";
		return s.Direction == ScanDirection.In ? "IN" : "OUT";
	}

	public static Brush KioskDirectionBg(ScanLogDto? s)
		=> new SolidColorBrush(s is null
			? Microsoft.UI.Colors.Transparent
			: !s.Admitted
				? Color.FromArgb(255, 229, 11, 50)
				: s.Direction == ScanDirection.In
					? Color.FromArgb(255, 0, 174, 78)
					: Color.FromArgb(255, 229, 117, 14));

	public static string KioskSince(ScanLogDto? s) => s is null ? "" : $"since {s.ScannedAt.LocalDateTime:HH:mm}";

	/// <summary>Which events a staff user works on, by name.</summary>
	public static string UserEvents(StaffRole role, IReadOnlyList<Guid>? ids) => role switch
	{
		StaffRole.Admin => "All events",
		StaffRole.EventManager or StaffRole.GateStaff => ids is null || ids.Count == 0
			? "No events assigned"
			: string.Join(", ", ids.Select(id => EventNames.TryGetValue(id, out var name) ? name : "(another event)")),
		_ => "Device's event",
	};

	/// <summary>
	/// An unknown code is shown as the code itself rather than blank.
	/// </summary>
	public static string CountryName(string code) => Countries.ByCode(code)?.Name ?? code;

	public static string OptionalCountry(string? code) => string.IsNullOrEmpty(code) ? "" : CountryName(code);

	/// <summary>A badge code printed in five groups of three, or the text as it is when it is no code.</summary>
	public static string BadgeCode(string? code)
	{
		// The text is only split when LooksLikeCode accepts it; anything else is returned
		// unchanged, and null becomes blank.
		if (!Gatekeeper.Domain.Security.BadgeCode.LooksLikeCode(code))
			return code ?? "";
		// Takes the first fifteen characters in groups of three, e.g. “ABCDEFGHIJKLMNO” gives “ABC
		// DEF GHI JKL MNO”; characters past the fifteenth are not shown.
		return string.Join(' ', Enumerable.Range(0, 5).Select(i => code!.Substring(i * 3, 3)));
	}

	/// <summary>Quantities with thousands separators: 1234567 → “1,234,567”.</summary>
	public static string Count(int n) => n.ToString("N0");

	/// <summary>When a gate last scanned, as one readable line.</summary>
	public static string GateLast(DateTimeOffset? at) => at is { } t
		? $"Last scan {t.LocalDateTime:HH:mm}{(t.LocalDateTime.Date == DateTime.Today ? "" : t.LocalDateTime.ToString(" · d MMM"))}"
		: "No scans yet";

	/// <summary>A scan timestamp for the Scans table: “15 Mar 09:42:08”.</summary>
	public static string ScanTime(DateTimeOffset at) => at.LocalDateTime.ToString("dd MMM HH:mm:ss");

	/// <summary>A scan row's subject: the attendee's name, or “Unknown badge” when there is none.</summary>
	public static string ScanAttendee(string? name) => string.IsNullOrWhiteSpace(name) ? "Unknown badge" : name;

	/// <summary>
	/// A scan row's user number: the attendee's external id, else the
	/// attendee id, else “—” for an unknown badge.
	/// </summary>
	public static string ScanUserId(Guid? attendeeId, string? externalId)
		=> string.IsNullOrWhiteSpace(externalId) ? (attendeeId?.ToString() ?? "—") : externalId;

	/// <summary>A scan row's QR: the badge code, printed in groups, or blank for an unknown scan.</summary>
	public static string ScanQr(string? badgeCode)
		=> string.IsNullOrWhiteSpace(badgeCode) ? "" : BadgeCode(badgeCode);

	/// <summary>One gate scan's on-screen sentence. An override adds “· OVERRIDE”.</summary>
	public static string ScanOutcome(ScanResult result, bool admitted, bool isOverride)
	{
		if (admitted)
		{
			// An override is reported before the result is looked at, so every admitted override
			// reads the same.
			if (isOverride) return "ADMITTED · OVERRIDE";
			switch (result)
			{
				case ScanResult.Ok: return "ADMITTED";
				case ScanResult.DuplicateIn: return "DUPLICATE · ALREADY IN";
				case ScanResult.OutWithoutIn: return "DUPLICATE · ALREADY OUT";
			}
		}

		return result switch
		{
			ScanResult.Revoked => "DENIED · OLD BADGE",
			ScanResult.Replay => "DENIED · USED ELSEWHERE",
			ScanResult.InvalidSignature => "DENIED · NOT OUR BADGE",
			ScanResult.UnknownBadge => "DENIED · UNKNOWN BADGE",
			ScanResult.WrongEvent => "DENIED · OTHER EVENT",
			_ => "DENIED BY STAFF",
		};
	}

	private static string ScanTone(ScanResult result, bool admitted, bool isOverride)
	{
		// The strings returned here are keys of ToneOf: “Active” is good, “Warning” pending and
		// “Disabled” bad, so renaming one changes the pill colour.
		if (admitted) return isOverride || result.IsWarning() ? "Warning" : "Active";
		return "Disabled";
	}

	public static Brush ScanPillBg(ScanResult result, bool admitted, bool isOverride)
		=> PillBg(ScanTone(result, admitted, isOverride));

	public static Brush ScanPillFg(ScanResult result, bool admitted, bool isOverride)
		=> PillFg(ScanTone(result, admitted, isOverride));

	private enum Tone { Good, Pending, Bad, Neutral }

	/// <summary>
	/// Matches on ToString, so enum names and display texts share one table. Renaming an enum
	/// member silently moves it to Neutral. “Out” is Pending, so exit states show in the warning
	/// colour.
	/// </summary>
	private static Tone ToneOf(object? value) => (value?.ToString()) switch
	{
		"In" or "Ok" or "Active" or "Handed" or "Set up" or "Printed" or "HandedOver"
			or "Rendered" or "Ready" or "Completed" or "Published" or "Live" => Tone.Good,
		"Queued" or "Pending" or "Warning" or "Not yet" or "NotPrinted"
			or "Draft" or "Rendering" or "Out" => Tone.Pending,
		"Failed" or "Revoked" or "Disabled" or "Error" or "Cancelled" or "Lost" => Tone.Bad,
		_ => Tone.Neutral,
	};

	/// <summary>
	/// The cast throws when the key is not among the application resources, so every brush named
	/// below must be defined there.
	/// </summary>
	private static Brush AppBrush(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

	public static Brush PillBg(object? value) => AppBrush(ToneOf(value) switch
	{
		Tone.Good => "SuccessSoftBrush",
		Tone.Pending => "WarningSoftBrush",
		Tone.Bad => "ErrorSoftBrush",
		_ => "InfoSoftBrush",
	});

	public static Brush PillFg(object? value) => AppBrush(ToneOf(value) switch
	{
		Tone.Good => "SuccessTextBrush",
		Tone.Pending => "WarningTextBrush",
		Tone.Bad => "ErrorBrush",
		_ => "PrimaryBrush",
	});

	/// <summary>
	/// Reuses the Mfa text as the tone key: “Set up” is good, “Not yet” pending, and “Off” falls to
	/// neutral.
	/// </summary>
	public static Brush MfaPillBg(bool required, bool enabled) => PillBg(Mfa(required, enabled));
	public static Brush MfaPillFg(bool required, bool enabled) => PillFg(Mfa(required, enabled));

	public static string Upper(object? value) => value?.ToString()?.ToUpperInvariant() ?? "";

	public static string EventDates(DateTimeOffset startsAt, DateTimeOffset endsAt)
		=> $"{startsAt.LocalDateTime:d MMM yyyy} – {endsAt.LocalDateTime:d MMM yyyy}";

	public static SolidColorBrush Swatch(string? hex)
	{
		// Only “#RRGGBB” is read, e.g. “#0B8F52” gives 11, 143, 82 at full opacity. Other lengths
		// or a missing “#” give transparent; non-hex digits make Convert.ToByte throw
		// FormatException.
		if (hex is { Length: 7 } && hex[0] == '#')
			return new SolidColorBrush(Color.FromArgb(255,
				Convert.ToByte(hex.Substring(1, 2), 16),
				Convert.ToByte(hex.Substring(3, 2), 16),
				Convert.ToByte(hex.Substring(5, 2), 16)));
		return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
	}

	/// <summary>An exception as a sentence the user can act on.</summary>
	public static string Error(Exception ex)
	{
		// Transport and printer failures get fixed wording; InvalidOperationException is the one
		// case whose own message is shown as is.
		if (ex is not GatekeeperApiException api)
		{
			return ex switch
			{
				HttpRequestException => "Can't reach the server. Check the network connection and try again.",
				OperationCanceledException => "The download was interrupted. Check the network connection and try again.",
				InvalidOperationException => ex.Message,
				Win32Exception or InvalidPrinterException => "The printer reported a problem: " + ex.Message + " Check that it is switched on, connected and has cards/labels loaded.",
				_ => "Something went wrong. Please try again.",
			};
		}

		switch (api.StatusCode)
		{
			// Every 5xx status takes this one message before the specific codes are checked.
			case >= 500: return "The server ran into a problem. Please try again; if it keeps happening, contact support.";
			case 401: return "Your session has expired. Sign out and sign in again.";
			case 403: return "You don't have permission to do this.";
			case 404: return "This item no longer exists. It may have been deleted by someone else — refresh the page.";
			case 429: return "Too many attempts. Wait a minute and try again.";
		}

		// Statuses not handled above, 409 among them, fall through to reading the body for a
		// message.
		try
		{
			using var doc = JsonDocument.Parse(api.Body);
			var root = doc.RootElement;
			// A body that is a bare JSON string is shown as that sentence.
			if (root.ValueKind == JsonValueKind.String)
				return Sentence(root.GetString()!);

			// Each field may carry several messages. Distinct drops repeats, since different raw
			// messages can reword to the same sentence.
			if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
				return string.Join(" ", errors.EnumerateObject()
					.SelectMany(p => p.Value.EnumerateArray().Select(v => Friendly(p.Name, v.GetString() ?? "")))
					.Distinct());

			if (root.TryGetProperty("detail", out var detail) && detail.GetString() is { Length: > 0 } text)
				return Sentence(text);
		}
		catch (JsonException)
		{
		}

		// Reached when the body is not JSON or holds none of the known shapes.
		return api.StatusCode == 409
			? "This conflicts with existing data. Refresh and try again."
			: "Please check the form and try again.";
	}

	/// <summary>A server validation message for one field, reworded for the form.</summary>
	private static string Friendly(string field, string message)
	{
		// Field and message are compared in lower case, so the server's casing does not matter.
		// “username/password” is one combined field name.
		var f = field.ToLowerInvariant();
		var m = message.ToLowerInvariant();
		switch (f)
		{
			case "name" when m == "required": return "Enter a name.";
			case "name" when m.Contains("first and last"): return "Enter the first and last name.";
			case "dinnotemplateid":
				return m == "required"
					? "Choose a Dinno Utilities template."
					: "That template no longer exists on Dinno Utilities. Choose another one.";
			case "roleid": return "Choose a role. If the list is empty, add roles for this event on the Events page.";
			case "ruleroleid": return "The chosen role no longer exists. Pick another role.";
			case "countrycode":
				return m.Contains("outside")
					? "You can only add attendees from your assigned countries."
					: "Choose a country.";
			case "username/password": return "The username needs at least 3 characters and the password at least 8.";
			case "newpassword": return "The password needs at least 8 characters.";
			case "displayname": return "Enter the full name.";
			case "event": return "Enter an event name, and make sure the end date is not before the start date.";
		}

		// The prefix test uses the lower-cased name, but the cut uses the original; both prefixes
		// have the same length, so “placeholderMap.FirstName” yields “FirstName”.
		if (f.StartsWith("placeholdermap."))
			return "The field mapped to “" + field.Substring("placeholderMap.".Length) + "” is no longer available. Choose another one.";
		return Sentence(message);
	}

	/// <summary>Trimmed, first letter upper case, ending in a full stop unless it already ends in punctuation.</summary>
	private static string Sentence(string s)
	{
		s = s.Trim();
		if (s.Length == 0) return s;
		// For example, “  must be unique ” becomes “Must be unique.”
		s = char.ToUpperInvariant(s[0]) + s.Substring(1);
		return s.EndsWith('.') || s.EndsWith('!') || s.EndsWith('?') ? s : s + ".";
	}

	/// <summary>Event names by id, for showing which events a user is assigned to.</summary>
	public static IReadOnlyDictionary<Guid, string> EventNames { get; set; } = new Dictionary<Guid, string>();
}
