/*
 * Holds the canonical badge field keys, gathers them in one array, and maps other spellings onto
 * them through a case-insensitive lookup, so several aliases can resolve to one key.
 */
namespace Gatekeeper.Domain;

public static class BadgeFields
{
    /// <summary>
    /// Empty is declared with the keys but is not one of the entries in All.
    /// </summary>
    public const string FullName = "full_name", FirstName = "first_name", LastName = "last_name",
        CountryCode = "country_code", CountryName = "country_name", Role = "role",
        Organisation = "organisation", ExternalId = "external_id", BadgeVersion = "badge_version",
        EventName = "event_name", QrPayload = "qr_payload", Photo = "photo", Empty = "";

    /// <summary>
    /// These are the twelve field keys, and every target in Aliases is one of them.
    /// </summary>
    public static readonly string[] All =
        [FullName, FirstName, LastName, CountryCode, CountryName, Role, Organisation,
         ExternalId, BadgeVersion, EventName, QrPayload, Photo];

    /// <summary>The Responses-style spelling, accepted and normalised away.</summary>
    public static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ticket_number"] = QrPayload, ["qr_code"] = QrPayload, ["qr"] = QrPayload,
        ["name"] = FullName, ["country"] = CountryName, ["company"] = Organisation,
        ["organization"] = Organisation, ["version"] = BadgeVersion, ["event"] = EventName,
        ["image"] = Photo, ["avatar"] = Photo,
    };
}
