/*
 * Names a role within one event with a sort position.
 */
namespace Gatekeeper.Domain.Entities;

public class Role
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}
