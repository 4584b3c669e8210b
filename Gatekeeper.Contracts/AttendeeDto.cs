/*
 * Carries one attendee's identity, role, contact, badge and scan state as an immutable record
 * compared by value.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// BadgeCode comes last with a null default, so callers may leave it out.
/// </summary>
public record AttendeeDto(
    Guid Id,
    Guid EventId,
    string ExternalId,
    string FirstName,
    string LastName,
    string? Organisation,
    string? CountryCode,
    Guid RoleId,
    string RoleName,
    string? PhotoPath,
    string? Email,
    string? Phone,
    int BadgeVersion,
    BadgeStatus BadgeStatus,
    AttendeeState CurrentState,
    DateTimeOffset? LastScanAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? BadgeCode = null);
