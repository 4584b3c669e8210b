using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// AdmissionMode defaults to ConfirmIdentity, so callers that omit it get ConfirmIdentity; it sits
/// last because an optional positional parameter must follow the required ones.
/// </summary>
public record EventDto(
    Guid Id,
    string Name,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    EventStatus Status,
    string QrPublicKeyBase64,
    AdmissionMode AdmissionMode = AdmissionMode.ConfirmIdentity);

/// <summary>
/// No check here that EndsAt is after StartsAt; the record accepts any pair.
/// </summary>
public record CreateEventRequest(
    string Name,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    AdmissionMode AdmissionMode = AdmissionMode.ConfirmIdentity);

public record EventAdmissionRequest(AdmissionMode AdmissionMode);
