/*
 * Holds one enrolled device: name, mode, optional event and gate, a public key or secret hash,
 * outbox depth and snapshot time, enrolment details, last-seen time, a revoked flag and app
 * version.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Domain.Entities;

public class Device
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public Guid? EventId { get; set; }
    public DeviceMode Mode { get; set; }
    public Guid? GateId { get; set; }
    public byte[]? PublicKey { get; set; }
    public string? SecretHash { get; set; }
    public int OutboxDepth { get; set; }
    public DateTimeOffset? SnapshotAt { get; set; }
    public Guid EnrolledByUserId { get; set; }
    public DateTimeOffset EnrolledAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public bool Revoked { get; set; }
    public string? AppVersion { get; set; }
}
