using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;

namespace Gatekeeper.Server;

/// <summary>A signed-in session: the bearer token, its user and, for a device sign-in, the device.</summary>
public sealed class Session
{
    public string Token { get; init; } = "";
    public StaffUser User { get; init; } = null!;
    public Guid? DeviceId { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public bool MfaSetupOnly { get; set; }
    public bool Is(params StaffRole[] roles) => roles.Contains(User.Role);
}

/// <summary>A print of an attendee's badge, for the attendee's history.</summary>
public sealed record PrintRecord(Guid AttendeeId, DateTimeOffset At, Guid UserId, int BadgeVersion);

/// <summary>The whole in-memory state of the stand-in.</summary>
public sealed class Db
{
    public readonly List<StaffUser> Users = [];
    public readonly Dictionary<string, Session> Sessions = [];
    public readonly List<RefreshToken> RefreshTokens = [];
    public readonly List<Device> Devices = [];
    public readonly List<EnrolmentCode> EnrolmentCodes = [];
    public readonly List<DeviceChallenge> Challenges = [];
    public readonly List<Event> Events = [];
    public readonly List<Role> Roles = [];
    public readonly List<Gate> Gates = [];
    public readonly List<Printer> Printers = [];
    public readonly List<Attendee> Attendees = [];
    public readonly List<BadgeCodeRecord> Codes = [];
    public readonly List<BadgeReissue> Reissues = [];
    public readonly List<BadgeHandover> Handovers = [];
    public readonly List<PrintRecord> Prints = [];
    public readonly List<ScanLog> Scans = [];
    public readonly Dictionary<Guid, ScanResultDto> UploadedScans = [];
    public readonly Dictionary<Guid, (byte[] Bytes, string ContentType)> Photos = [];
    public readonly List<BadgeType> BadgeTypes = [];
    public readonly List<PrintJob> PrintJobs = [];
    public readonly Dictionary<Guid, byte[]> PrintJobPdfs = [];
    public readonly List<ImportBatch> Imports = [];

    public Session? SessionFor(string authorization) =>
        authorization.StartsWith("Bearer ") && Sessions.TryGetValue(authorization[7..], out var s) && s.ExpiresAt > DateTimeOffset.UtcNow
            ? s : null;

    public Event? Event(Guid id) => Events.FirstOrDefault(e => e.Id == id);
    public Role? Role(Guid eventId, Guid? id) => Roles.FirstOrDefault(r => r.EventId == eventId && r.Id == id);
    public Attendee? Attendee(Guid eventId, Guid id) => Attendees.FirstOrDefault(a => a.EventId == eventId && a.Id == id && a.DeletedAt is null);
    public StaffUser? User(Guid id) => Users.FirstOrDefault(u => u.Id == id);

    /// <summary>Admin sees every event; event managers and gate staff their assigned ones; a desk its device's event.</summary>
    public bool CanSee(Session s, Guid eventId) => s.User.Role switch
    {
        StaffRole.Admin => true,
        StaffRole.EventManager or StaffRole.GateStaff => s.User.AssignedEventIds.Contains(eventId),
        _ => s.DeviceId is { } d && Devices.Any(x => x.Id == d && x.EventId == eventId),
    };

    /// <summary>The attendees of an event that match a query and the caller's countries, deleted ones left out.</summary>
    public IEnumerable<Attendee> Matching(Guid eventId, AttendeeQuery q, StaffUser caller)
    {
        var search = q.Search?.Trim();
        var digits = search?.Replace(" ", "");
        return Attendees.Where(a => a.EventId == eventId && a.DeletedAt is null
                && (caller.SeesAllCountries || caller.AssignedCountries.Contains(a.CountryCode, StringComparer.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(q.Country) || a.CountryCode.Equals(q.Country, StringComparison.OrdinalIgnoreCase))
                && (q.RoleId is null || a.RoleId == q.RoleId)
                && (q.State is null || a.CurrentState == q.State)
                && (q.BadgeStatus is null || a.BadgeStatus == q.BadgeStatus)
                && (string.IsNullOrEmpty(search)
                    || new[] { a.FirstName, a.LastName, a.FullName, $"{a.LastName} {a.FirstName}", a.Organisation, a.ExternalId }
                        .Any(v => v?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
                    || a.BadgeCode == digits))
            .OrderBy(a => a.LastName).ThenBy(a => a.FirstName);
    }

    /// <summary>Codes of earlier badge versions, retired by reissues.</summary>
    public List<string> RetiredCodes(Attendee a) =>
        Codes.Where(c => c.AttendeeId == a.Id && c.Code != a.BadgeCode).Select(c => c.Code).ToList();

    public AttendeeDto ToDto(Attendee a) => new(a.Id, a.EventId, a.ExternalId ?? "", a.FirstName, a.LastName, a.Organisation,
        a.CountryCode, a.RoleId, Role(a.EventId, a.RoleId)?.Name ?? "", a.PhotoPath, a.Email, a.Phone, a.BadgeVersion,
        a.BadgeStatus, a.CurrentState, a.LastScanAt, a.CreatedAt, a.UpdatedAt, a.BadgeCode);

    public static UserDto ToDto(StaffUser u) => new(u.Id, u.Username, u.DisplayName, u.Role, u.AssignedCountries, u.MfaEnabled,
        u.Status, u.AssignedEventIds, u.AssignedPrinterIds, u.MfaRequired, u.AssignedGateIds);

    public static EventDto ToDto(Event e) => new(e.Id, e.Name, e.StartsAt, e.EndsAt, e.Status,
        Convert.ToBase64String(e.QrPublicKey), e.AdmissionMode);

    public ScanLogDto ToDto(ScanLog s)
    {
        var a = Attendees.FirstOrDefault(x => x.Id == s.AttendeeId);
        return new(s.Id, s.ScannedAtDevice, s.Direction, s.Result, s.Admitted, s.IsOverride, s.AttendeeId, a?.FullName,
            s.CountryCode, s.BadgeVersion, s.StaffUserId, User(s.StaffUserId)?.Username ?? "",
            s.DeviceId, Devices.FirstOrDefault(d => d.Id == s.DeviceId)?.Name,
            s.GateId, Gates.FirstOrDefault(g => g.Id == s.GateId)?.Name, s.Note, a?.ExternalId, a?.BadgeCode);
    }
}

public static class Passwords
{
    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Derive(password, salt));
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split(':');
        return parts.Length == 2 && CryptographicOperations.FixedTimeEquals(
            Derive(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Tokens and codes are stored only as this hash.</summary>
    public static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>Results in the shapes the desktop reads.</summary>
public static class Http
{
    public static IResult Invalid(string field, string message) => Invalid(new() { [field] = [message] });
    public static IResult Invalid(Dictionary<string, string[]> errors) => Results.Json(new { errors }, statusCode: 400);
    public static IResult Conflict(string detail) => Results.Json(new { detail }, statusCode: 409);
    public static IResult Status(int code) => Results.StatusCode(code);
    public static readonly IResult Forbidden = Results.StatusCode(403);
    public static Session Caller(this HttpContext ctx) => (Session)ctx.Items[nameof(Session)]!;

    /// <summary>One CSV line, quoting fields that need it.</summary>
    public static string CsvLine(IEnumerable<object?> values) => string.Join(',', values.Select(v =>
    {
        var s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        return s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }));
}

/// <summary>ISO 3166 countries from the framework's region data, as the desktop's picker builds them.</summary>
public static class Countries
{
    public static readonly Dictionary<string, string> NameByCode = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
        .Select(c => { try { return new RegionInfo(c.Name); } catch (ArgumentException) { return null; } })
        .Where(r => r is not null && r.TwoLetterISORegionName.Length == 2 && r.TwoLetterISORegionName.All(char.IsLetter))
        .GroupBy(r => r!.TwoLetterISORegionName.ToUpperInvariant())
        .ToDictionary(g => g.Key, g => g.First()!.EnglishName, StringComparer.OrdinalIgnoreCase);

    /// <summary>The two-letter code for a code or an English name, or null when it is no country.</summary>
    public static string? Code(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (NameByCode.ContainsKey(text)) return text.ToUpperInvariant();
        return NameByCode.FirstOrDefault(kv => kv.Value.Equals(text, StringComparison.OrdinalIgnoreCase)).Key;
    }
}
