/*
 * Staff user view: identity, role, assignments, MFA flags and status.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// Unlike the create request, MfaRequired here is non-nullable and defaults to true.
/// </summary>
public record UserDto(
    Guid Id,
    string Username,
    string DisplayName,
    StaffRole Role,
    IReadOnlyList<string> AssignedCountries,
    bool MfaEnabled,
    UserStatus Status,
    IReadOnlyList<Guid>? AssignedEventIds = null,
    IReadOnlyList<Guid>? AssignedPrinterIds = null,
    bool MfaRequired = true,
    IReadOnlyList<Guid>? AssignedGateIds = null);
