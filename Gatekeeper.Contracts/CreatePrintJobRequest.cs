using Gatekeeper.Domain.Entities;

namespace Gatekeeper.Contracts;

/// <summary>
/// Request to create a badge-print job for specific attendees
/// </summary>
public record CreatePrintJobRequest(
    string Name,
    IReadOnlyList<Guid> AttendeeIds,
    AttendeeQuery Filter,
    PrintReason Reason = PrintReason.Initial);
