/*
 * Input for creating a staff user: credentials, display name, role and assignments.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// Optional lists and MfaRequired default to null when omitted.
/// </summary>
public record CreateUserRequest(
    string Username,
    string DisplayName,
    string Password,
    StaffRole Role,
    IReadOnlyList<string> AssignedCountries,
    IReadOnlyList<Guid>? AssignedEventIds = null,
    IReadOnlyList<Guid>? AssignedPrinterIds = null,
    bool? MfaRequired = null,
    IReadOnlyList<Guid>? AssignedGateIds = null);
