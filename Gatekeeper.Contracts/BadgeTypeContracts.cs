namespace Gatekeeper.Contracts;

/// <summary>
/// Response for a badge type.
/// </summary>
public record BadgeTypeDto(
    Guid Id,
    string Name,
    int DinnoTemplateId,
    IReadOnlyDictionary<string, string> PlaceholderMap,
    Guid? RuleRoleId,
    bool IsDefault,
    int SortOrder,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Create or update a badge type.
/// </summary>
public record BadgeTypeRequest(
    string Name,
    int DinnoTemplateId,
    IReadOnlyDictionary<string, string> PlaceholderMap,
    Guid? RuleRoleId,
    bool IsDefault,
    int SortOrder = 0);

/// <summary>
/// Result of evaluating the role-rule chain for an attendee.
/// </summary>
public record BadgeTypeResolutionDto(
    Guid AttendeeId,
    Guid? BadgeTypeId,
    string? BadgeTypeName);
