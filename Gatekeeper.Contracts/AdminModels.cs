/*
 * Immutable positional records that carry admin data for user edits, gate activity counts, printer
 * setup and password resets.
 */
namespace Gatekeeper.Contracts;

/// <summary>
/// AssignedEventIds, AssignedPrinterIds, MfaRequired and AssignedGateIds default to null, so
/// callers may omit them; the first four fields must always be given.
/// </summary>
public record UpdateUserRequest(
    string DisplayName,
    Domain.StaffRole Role,
    Domain.UserStatus Status,
    IReadOnlyList<string> AssignedCountries,
    IReadOnlyList<Guid>? AssignedEventIds = null,
    IReadOnlyList<Guid>? AssignedPrinterIds = null,
    bool? MfaRequired = null,
    IReadOnlyList<Guid>? AssignedGateIds = null);

public record GateActivityDto(Guid? GateId, string GateName, int In, int Out, int Denied, DateTimeOffset? LastScanAt);

public record PrinterDto(Guid Id, Guid EventId, string Name, string WindowsPrinterName, string Location, bool IsDefault);
public record PrinterRequest(string Name, string WindowsPrinterName, string Location, bool IsDefault);
public record ResetPasswordRequest(string NewPassword, bool ResetAuthenticator);
