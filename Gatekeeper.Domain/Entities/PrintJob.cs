/*
 * Models a print job for an event and its items. The job holds Total, Rendered and Failed counts,
 * an optional merged PDF path and error, and created, completed and printed times. Each
 * PrintJobItem holds one attendee's badge version, optional badge type, sequence position, its own
 * status, PDF path and error.
 */
namespace Gatekeeper.Domain.Entities;

public class PrintJob
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public string Name { get; set; } = "";
    public PrintReason Reason { get; set; }
    public PrintJobStatus Status { get; set; }
    /// <summary>
    /// Total, Rendered and Failed are plain settable counts. Nothing in this class keeps them in
    /// step with Items.
    /// </summary>
    public int Total { get; set; }
    public int Rendered { get; set; }
    public int Failed { get; set; }
    public string? MergedPdfPath { get; set; }
    public string? Error { get; set; }
    public Guid RequestedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? PrintedAt { get; set; }

    public List<PrintJobItem> Items { get; set; } = [];
}

public enum PrintJobStatus { Queued, Rendering, Ready, Printed, Failed, Cancelled }
public enum PrintReason { Initial, Reprint, Reissue }

public class PrintJobItem
{
    public Guid Id { get; set; }
    public Guid PrintJobId { get; set; }
    public Guid AttendeeId { get; set; }
    public Guid? BadgeTypeId { get; set; }
    public int BadgeVersion { get; set; }
    public int Sequence { get; set; }
    public PrintItemStatus Status { get; set; }
    public string? PdfPath { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset? RenderedAt { get; set; }

    public Attendee? Attendee { get; set; }
}

public enum PrintItemStatus { Queued, Rendering, Rendered, Failed, Skipped }
