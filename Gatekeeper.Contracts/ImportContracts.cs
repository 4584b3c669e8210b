/*
 * Data records for a CSV import batch: its columns, logical-to-header column map, row tallies and
 * timestamps, plus a mapping request and a commit result that pairs the batch with created and
 * skipped counts.
 */
using Gatekeeper.Domain.Entities;

namespace Gatekeeper.Contracts;

public record ImportBatchDto(
    Guid Id,
    string FileName,
    ImportStatus Status,
    IReadOnlyList<string> Columns,
    IReadOnlyDictionary<string, string> ColumnMap,
    int RowCount,
    int OkCount,
    int WarningCount,
    int ErrorCount,
    int ImportedCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ImportedAt);

/// <summary>
/// Logical-column → CSV-header mapping.
/// </summary>
public record ImportMappingRequest(IReadOnlyDictionary<string, string> ColumnMap);

public record ImportCommitResponse(ImportBatchDto Batch, int Created, int Skipped);
