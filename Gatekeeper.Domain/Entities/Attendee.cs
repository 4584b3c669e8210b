/*
 * Holds one attendee of an event with name, organisation, country, role link, contact details,
 * badge code, version and status, current state, last scan time, import batch and audit
 * timestamps. Nullable fields such as DeletedAt stay null until set.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Domain.Entities;

public class Attendee
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public string? ExternalId { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? Organisation { get; set; }
    public string CountryCode { get; set; } = "";
    public Guid RoleId { get; set; }
    public string? PhotoPath { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? BadgeCode { get; set; }
    /// <summary>
    /// A new instance starts at badge version 1, not 0.
    /// </summary>
    public int BadgeVersion { get; set; } = 1;
    public BadgeStatus BadgeStatus { get; set; }
    public AttendeeState CurrentState { get; set; }
    public DateTimeOffset? LastScanAt { get; set; }
    public Guid? ImportBatchId { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    public Role? Role { get; set; }
    /// <summary>
    /// Joins the two names with a space and trims the result. For example, "Ana" and "" give "Ana",
    /// and two empty names give "".
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
}
