/*
 * Records one scan at an event: the optional attendee and badge version, the country, the
 * direction, the result and whether the person was admitted, an override flag and note, the device
 * and server times with a drift in milliseconds, the staff user, and the optional device, gate and
 * raw payload.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Domain.Entities;

public class ScanLog
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public Guid? AttendeeId { get; set; }
    public int? BadgeVersion { get; set; }
    public string? CountryCode { get; set; }
    public ScanDirection Direction { get; set; }
    public ScanResult Result { get; set; }
    public bool Admitted { get; set; }
    public bool IsOverride { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset ScannedAtDevice { get; set; }
    public DateTimeOffset ReceivedAtServer { get; set; }
    public int ClockDriftMs { get; set; }
    public Guid StaffUserId { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? GateId { get; set; }
    public string? RawPayload { get; set; }

    public Attendee? Attendee { get; set; }
}
