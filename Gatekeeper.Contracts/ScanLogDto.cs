using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// One row of the scan log. Carries resolved attendee + staff names so the
/// activity feed renders without extra lookups, and <c>BadgeCode</c>
/// so staff can correlate with the badge reports. <c>IsOverride</c> marks staff
/// overrides; a scan that matched no attendee has a null <c>AttendeeId</c>.
/// </summary>
public record ScanLogDto(
    Guid Id,
    DateTimeOffset ScannedAt,
    ScanDirection Direction,
    ScanResult Result,
    bool Admitted,
    bool IsOverride,
    Guid? AttendeeId,
    string? AttendeeName,
    string? CountryCode,
    int? BadgeVersion,
    Guid StaffUserId,
    string StaffUsername,
    Guid? DeviceId,
    string? DeviceName,
    Guid? GateId,
    string? GateName,
    string? Note,
    string? AttendeeExternalId = null,
    string? BadgeCode = null);
