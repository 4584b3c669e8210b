namespace Gatekeeper.Contracts;

/// <summary>
/// Attendance counts for the dashboard header.
/// </summary>
public record AttendanceCounts(int Matching, int Inside, int Out, int NotArrived);

/// <summary>
/// One row of the live roster: the attendee, their most recent scan, and when
/// their badge was handed over, if it was.
/// </summary>
public record AttendanceRowDto(AttendeeDto Attendee, ScanLogDto LastScan, DateTimeOffset? HandedOverAt);

/// <summary>
/// Pairs the header counts with one page of roster rows; the counts are a separate field and are
/// not derived from the rows in this page.
/// </summary>
public record AttendanceResponse(AttendanceCounts Counts, PagedResult<AttendanceRowDto> Rows);
