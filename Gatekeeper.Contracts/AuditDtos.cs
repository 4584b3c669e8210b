namespace Gatekeeper.Contracts;

/// <summary>
/// One row of the audit log, with optional before/after payloads and its hash.
/// </summary>
public record AuditEntryDto(
    long Id,
    DateTimeOffset At,
    string? Actor,
    string Action,
    string? EntityType,
    string? EntityId,
    string? Before,
    string? After,
    Guid? DeviceId,
    string? Ip,
    string? Hash);

/// <summary>Result of an audit‑log hash‑chain integrity check.</summary>
public record AuditVerifyResponse(
    bool Valid,
    long Checked,
    long? FirstBrokenId,
    string? Message);
