/*
 * Describes a device, the fields needed to create one, and a create result pairing the new device
 * with its secret.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

public record DeviceDto(
    Guid Id,
    string Name,
    DeviceMode Mode,
    Guid? GateId,
    DateTimeOffset? LastSeenAt,
    bool Revoked,
    string? AppVersion);

public record CreateDeviceRequest(
    string Name,
    DeviceMode Mode,
    Guid? GateId);

public record CreateDeviceResponse(
    DeviceDto Device,
    string DeviceSecret);
