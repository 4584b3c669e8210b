namespace Gatekeeper.Domain.Entities;

/// <summary>
/// Every code a badge has ever had is recorded here.
/// </summary>
public class BadgeCodeRecord
{
    public Guid EventId { get; set; }
    public string Code { get; set; } = "";
    public Guid AttendeeId { get; set; }
    /// <summary>
    /// Each issued code is stored with the badge version it belonged to, so older codes can still
    /// be looked up.
    /// </summary>
    public int BadgeVersion { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
}
