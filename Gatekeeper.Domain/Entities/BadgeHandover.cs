/*
 * Records one badge handover to an attendee: the badge version, the reason, whether ID was
 * checked, an optional note, the handing user and an optional device.
 */
namespace Gatekeeper.Domain.Entities;

public class BadgeHandover
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public Guid AttendeeId { get; set; }
    public int BadgeVersion { get; set; }
    public HandoverReason Reason { get; set; }
    public bool IdChecked { get; set; }
    public string? Note { get; set; }
    public Guid HandedByUserId { get; set; }
    public Guid? DeviceId { get; set; }
    public DateTimeOffset HandedAt { get; set; }
}
