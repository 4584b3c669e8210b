/*
 * Stores a hashed code with the device name, mode, event and gate fields that Device also carries,
 * an expiry, and UsedByDeviceId and UsedAt, which are null until they are set.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Domain.Entities;

/// <summary>
/// The code a device is enrolled with.
/// </summary>
public class EnrolmentCode
{
    public Guid Id { get; set; }
    public string CodeHash { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DeviceMode Mode { get; set; }
    public Guid? EventId { get; set; }
    public Guid? GateId { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public Guid? UsedByDeviceId { get; set; }
    public DateTimeOffset? UsedAt { get; set; }
}
