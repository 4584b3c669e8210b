/*
 * Records one badge reissue for an attendee as a step from OldBadgeVersion to NewBadgeVersion,
 * with the reason, note, acting user and time.
 */
namespace Gatekeeper.Domain.Entities;

public class BadgeReissue
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public Guid AttendeeId { get; set; }
    public int OldBadgeVersion { get; set; }
    public int NewBadgeVersion { get; set; }
    public ReissueReason Reason { get; set; }
    public string? Note { get; set; }
    public Guid ByUserId { get; set; }
    public DateTimeOffset At { get; set; }
}
