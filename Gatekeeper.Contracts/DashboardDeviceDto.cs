using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// Per‑device read model for the dashboard: the device plus its sync state
/// (outbox backlog and snapshot time).
/// </summary>
public record DashboardDeviceDto(
    Guid Id,
    string Name,
    DeviceMode Mode,
    DateTimeOffset? LastSeenAt,
    int OutboxDepth,
    DateTimeOffset? SnapshotAt,
    string? AppVersion,
    bool Revoked);
