/*
 * Positional records carrying print job, print item and import row data, using enums from the
 * domain entities namespace; being records, they compare by value.
 */
using Gatekeeper.Domain.Entities;

namespace Gatekeeper.Contracts;

public record PrintJobItemDto(
    Guid Id, int Sequence, Guid AttendeeId, string AttendeeName, string CountryCode,
    Guid? BadgeTypeId, string? BadgeTypeName, int BadgeVersion,
    PrintItemStatus Status, string? Error, DateTimeOffset? RenderedAt);

/// <summary>
/// Total, Rendered and Failed are separate integers, so nothing here ties them to the count of
/// Items.
/// </summary>
public record PrintJobDto(
    Guid Id, string Name, PrintReason Reason, PrintJobStatus Status,
    int Total, int Rendered, int Failed, bool PdfReady, string? Error,
    DateTimeOffset CreatedAt, DateTimeOffset? CompletedAt, DateTimeOffset? PrintedAt,
    IReadOnlyList<PrintJobItemDto> Items);

public record ImportRowDto(
    int RowNumber, ImportRowStatus Status, IReadOnlyList<string> Messages,
    IReadOnlyDictionary<string, string> Cells, Guid? AttendeeId);
