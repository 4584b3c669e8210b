/*
 * Describes a badge layout for an event: a numeric template id, a field-name mapping, an optional
 * role id, a default flag and a sort position for ordering.
 */
namespace Gatekeeper.Domain.Entities;

public class BadgeType
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public string Name { get; set; } = "";
    public int DinnoTemplateId { get; set; }

    /// <summary>attendee field -> DiVe field name</summary>
    public Dictionary<string, string> PlaceholderMap { get; set; } = new();

    public Guid? RuleRoleId { get; set; }
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
