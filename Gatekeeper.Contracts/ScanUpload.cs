/*
 * Defines batch scan upload shapes: a request wraps a list of scan items, and a response wraps a
 * list of results that each carry an Id.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

public record ScanUploadItem(
    Guid Id,
    string Payload,
    ScanDirection Direction,
    DateTimeOffset ScannedAt,
    int ClockDriftMs,
    Guid? DeviceId,
    Guid? GateId,
    bool Admitted,
    bool IsOverride,
    string? Note);

public record ScanUploadRequest(IReadOnlyList<ScanUploadItem> Scans);

/// <summary>
/// Duplicate defaults to false, so code that builds a result may leave it out.
/// </summary>
public record ScanResultDto(
    Guid Id,
    ScanResult Result,
    bool Admitted,
    AttendeeState NewState,
    AttendeeDto? Attendee,
    string Message,
    bool Duplicate = false);

public record ScanUploadResponse(IReadOnlyList<ScanResultDto> Results);
