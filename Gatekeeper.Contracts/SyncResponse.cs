using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// The sync payload sent to a verification device: the event, the QR public key, the server time echoed as
/// <see cref="Cursor"/>, the attendee records, and <see cref="Full"/> marking a whole-dataset response.
/// </summary>
public record SyncResponse(
    Guid EventId,
    string QrPublicKeyBase64,
    DateTimeOffset ServerTime,
    DateTimeOffset Cursor,
    IReadOnlyList<SyncAttendee> Attendees,
    bool Full,

    /// <summary>
    /// The event's admission mode.
    /// </summary>
    AdmissionMode AdmissionMode = default);
