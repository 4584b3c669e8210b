using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// Organiser side of pairing.
/// </summary>
public record EnrolmentCodeRequest(
    string DeviceName,
    DeviceMode Mode,
    Guid? EventId,
    Guid? GateId);

/// <summary>
/// Code stays usable only until ExpiresAt, so clients should show that time.
/// </summary>
public record EnrolmentCodeResponse(
    string Code,
    DateTimeOffset ExpiresAt,
    string DeviceName);

/// <summary>
/// Scanner side of pairing.
/// </summary>
public record EnrolRequest(
    string Code,
    string PublicKeyBase64,
    string AppVersion);
