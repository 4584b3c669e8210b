/*
 * Role records; NameRequest's SortOrder defaults to zero when callers omit it.
 */
namespace Gatekeeper.Contracts;

public record RoleDto(Guid Id, string Name, int SortOrder);
public record NameRequest(string Name, int SortOrder = 0);
