/*
 * Holds one history record: its time, kind, summary, By and detail strings.
 */
namespace Gatekeeper.Contracts;

public record HistoryEntryDto(DateTimeOffset At, string Kind, string Summary, string By, string Detail);
