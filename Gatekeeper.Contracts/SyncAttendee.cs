using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// One attendee over the sync wire. Email, access code and notes are not on this record.
/// Soft deletion is signalled with Deleted=true rather than by leaving the attendee out.
/// </summary>
public record SyncAttendee(
    Guid Id,
    string FirstName,
    string LastName,
    string Organisation,
    string CountryCode,
    string RoleName,
    string? PhotoPath,
    int BadgeVersion,
    BadgeStatus BadgeStatus,
    AttendeeState CurrentState,
    DateTimeOffset? LastScanAt,
    bool Deleted,
    DateTimeOffset UpdatedAt,

    /// <summary>
    /// The attendee's current badge code, or null when there is none.
    /// </summary>
    string? BadgeCode = null,

    /// <summary>
    /// Badge codes retired from earlier badge versions, or null when none are sent.
    /// </summary>
    IReadOnlyList<string>? RetiredBadgeCodes = null);
