using System.Text;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using MiniExcelLibs;
using static Gatekeeper.Server.Http;

namespace Gatekeeper.Server;

/// <summary>One uploaded attendee file: its header row, its rows, and how each row validated.</summary>
public sealed class ImportBatch
{
    public Guid Id { get; init; }
    public Guid EventId { get; init; }
    public string FileName { get; init; } = "";
    public ImportStatus Status { get; set; }
    public List<string> Columns { get; init; } = [];
    /// <summary>Logical column → header.</summary>
    public Dictionary<string, string> ColumnMap { get; set; } = [];
    public List<Dictionary<string, string>> Rows { get; init; } = [];
    public List<(ImportRowStatus Status, List<string> Messages)> Checks { get; set; } = [];
    public Dictionary<int, Guid> Created { get; } = [];
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ImportedAt { get; set; }
}

/// <summary>Attendee imports from CSV or XLSX: upload, validation, remapping, commit and the error report.</summary>
public static class ImportRoutes
{
    /// <summary>Logical columns, named as BadgeFields names them where it has them, and the headers each is guessed from.</summary>
    private static readonly Dictionary<string, string[]> Logical = new()
    {
        [BadgeFields.FirstName] = ["firstname", "first", "givenname", "forename"],
        [BadgeFields.LastName] = ["lastname", "last", "surname", "familyname"],
        [BadgeFields.CountryCode] = ["countrycode", "country"],
        [BadgeFields.Role] = ["role"],
        [BadgeFields.Organisation] = ["organisation", "organization", "company"],
        ["email"] = ["email", "emailaddress"],
        ["phone"] = ["phone", "telephone", "mobile"],
        [BadgeFields.ExternalId] = ["externalid", "id"],
        [BadgeFields.Photo] = ["photo", "photofile", "image", "avatar"],
    };

    public static void Map(RouteGroupBuilder ev, Db db)
    {
        ev.MapPost("/imports", async (Guid eventId, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(EventRoutes.Organisers)) return Forbidden;
            var file = (await ctx.Request.ReadFormAsync()).Files["file"];
            if (file is null || file.Length == 0) return Invalid("file", "required");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;
            var table = file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? ReadXlsx(ms) : ReadCsv(ms);
            if (table.Count == 0) return Invalid("file", "the file has no header row");
            var columns = table[0];
            var batch = new ImportBatch
            {
                Id = Guid.NewGuid(), EventId = eventId, FileName = file.FileName, Status = ImportStatus.Validated, Columns = columns,
                Rows = table.Skip(1).Where(r => r.Any(c => c.Length > 0))
                    .Select(r => columns.Select((c, i) => (c, v: i < r.Count ? r[i] : "")).ToDictionary(x => x.c, x => x.v)).ToList(),
                ColumnMap = Logical.Select(kv => (kv.Key, Header: columns.FirstOrDefault(c => kv.Value.Contains(Normal(c)))))
                    .Where(x => x.Header is not null).ToDictionary(x => x.Key, x => x.Header!),
                CreatedAt = DateTimeOffset.UtcNow,
            };
            Validate(db, batch);
            db.Imports.Add(batch);
            return Results.Ok(ToDto(batch));
        });

        ev.MapGet("/imports/{id:guid}", (Guid eventId, Guid id) =>
            Batch(db, eventId, id) is { } batch ? Results.Ok(ToDto(batch)) : Results.NotFound());

        ev.MapGet("/imports/{id:guid}/rows", (Guid eventId, Guid id, int? page, int? pageSize, ImportRowStatus? status) =>
        {
            if (Batch(db, eventId, id) is not { } batch) return Results.NotFound();
            var rows = batch.Rows.Select((cells, i) => new ImportRowDto(i + 2, batch.Checks[i].Status, batch.Checks[i].Messages, cells,
                batch.Created.TryGetValue(i, out var aid) ? aid : null)).Where(r => status is null || r.Status == status);
            return Results.Ok(AttendeeRoutes.Page(rows, page ?? 1, pageSize ?? 200));
        });

        ev.MapPut("/imports/{id:guid}/mapping", (Guid eventId, Guid id, ImportMappingRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(EventRoutes.Organisers)) return Forbidden;
            if (Batch(db, eventId, id) is not { } batch) return Results.NotFound();
            if (batch.Status != ImportStatus.Validated) return Conflict("This import was already committed");
            var unknown = req.ColumnMap.Where(kv => !Logical.ContainsKey(kv.Key) || !batch.Columns.Contains(kv.Value)).ToList();
            if (unknown.Count > 0) return Invalid(unknown.ToDictionary(kv => kv.Key, kv => new[] { $"no column '{kv.Value}' for '{kv.Key}'" }));
            batch.ColumnMap = new(req.ColumnMap);
            Validate(db, batch);
            return Results.Ok(ToDto(batch));
        });

        ev.MapPost("/imports/{id:guid}/commit", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(EventRoutes.Organisers)) return Forbidden;
            if (Batch(db, eventId, id) is not { } batch) return Results.NotFound();
            if (batch.Status != ImportStatus.Validated) return Conflict("This import was already committed");
            Validate(db, batch);
            int skipped = 0;
            for (int i = 0; i < batch.Rows.Count; i++)
            {
                if (batch.Checks[i].Status == ImportRowStatus.Error) { skipped++; continue; }
                string Cell(string logical) => Get(batch, i, logical);
                var roleName = Cell(BadgeFields.Role);
                var role = db.Roles.FirstOrDefault(r => r.EventId == eventId && r.Name.Equals(roleName, StringComparison.OrdinalIgnoreCase));
                if (role is null)
                {
                    role = new Role { Id = Guid.NewGuid(), EventId = eventId, Name = roleName, SortOrder = db.Roles.Count(r => r.EventId == eventId) };
                    db.Roles.Add(role);
                }
                var a = AttendeeRoutes.Create(db, eventId, new AttendeeRequest(Cell(BadgeFields.FirstName), Cell(BadgeFields.LastName),
                    Cell(BadgeFields.CountryCode), role.Id, Blank(Cell(BadgeFields.Organisation)), Blank(Cell(BadgeFields.ExternalId)),
                    Blank(Cell("email")), Blank(Cell("phone")), Blank(Cell(BadgeFields.Photo))), s.User.Id, batch.Id);
                batch.Created[i] = a.Id;
            }
            batch.Status = ImportStatus.Imported;
            batch.ImportedAt = DateTimeOffset.UtcNow;
            return Results.Ok(new ImportCommitResponse(ToDto(batch), batch.Created.Count, skipped));
        });

        ev.MapGet("/imports/{id:guid}/errors.csv", (Guid eventId, Guid id) =>
        {
            if (Batch(db, eventId, id) is not { } batch) return Results.NotFound();
            var csv = new StringBuilder(CsvLine(["row", "status", "messages", .. batch.Columns]) + "\n");
            for (int i = 0; i < batch.Rows.Count; i++)
                if (batch.Checks[i].Status != ImportRowStatus.Ok)
                    csv.AppendLine(CsvLine([i + 2, batch.Checks[i].Status, string.Join("; ", batch.Checks[i].Messages), .. batch.Rows[i].Values]));
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "import-errors.csv");
        });
    }

    /// <summary>Ok, Warning (a role that will be added) or Error (a missing name, role or country) for each row.</summary>
    private static void Validate(Db db, ImportBatch batch)
    {
        batch.Checks = batch.Rows.Select((_, i) =>
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            if (Get(batch, i, BadgeFields.FirstName).Length == 0 || Get(batch, i, BadgeFields.LastName).Length == 0)
                errors.Add("First and last name are required");
            var country = Get(batch, i, BadgeFields.CountryCode);
            if (country.Length == 0) errors.Add("Country is required");
            else if (Countries.Code(country) is null) errors.Add($"Unknown country '{country}'");
            var role = Get(batch, i, BadgeFields.Role);
            if (role.Length == 0) errors.Add("Role is required");
            else if (!db.Roles.Any(r => r.EventId == batch.EventId && r.Name.Equals(role, StringComparison.OrdinalIgnoreCase)))
                warnings.Add($"Role '{role}' does not exist yet and will be added");
            return errors.Count > 0 ? (ImportRowStatus.Error, errors)
                : warnings.Count > 0 ? (ImportRowStatus.Warning, warnings) : (ImportRowStatus.Ok, new List<string>());
        }).ToList();
    }

    private static string Get(ImportBatch batch, int row, string logical) =>
        batch.ColumnMap.TryGetValue(logical, out var header) && batch.Rows[row].TryGetValue(header, out var v) ? v.Trim() : "";

    private static string? Blank(string value) => value.Length == 0 ? null : value;

    private static string Normal(string header) => new(header.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static ImportBatch? Batch(Db db, Guid eventId, Guid id) => db.Imports.FirstOrDefault(b => b.EventId == eventId && b.Id == id);

    private static ImportBatchDto ToDto(ImportBatch b) => new(b.Id, b.FileName, b.Status, b.Columns, b.ColumnMap, b.Rows.Count,
        b.Checks.Count(c => c.Status == ImportRowStatus.Ok), b.Checks.Count(c => c.Status == ImportRowStatus.Warning),
        b.Checks.Count(c => c.Status == ImportRowStatus.Error), b.Created.Count, b.CreatedAt, b.ImportedAt);

    private static List<List<string>> ReadXlsx(Stream stream) =>
        stream.Query(useHeaderRow: false, excelType: ExcelType.XLSX).Cast<IDictionary<string, object?>>()
            .Select(r => r.Values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "").ToList()).ToList();

    /// <summary>Comma- or semicolon-separated text with quoted fields, as spreadsheet programs save it.</summary>
    private static List<List<string>> ReadCsv(Stream stream)
    {
        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        var firstLine = text.Split('\n')[0];
        var separator = firstLine.Count(c => c == ';') > firstLine.Count(c => c == ',') ? ';' : ',';
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { row.Add(cell.ToString().Trim()); cell.Clear(); }
            else if (c == '\n')
            {
                row.Add(cell.ToString().Trim());
                cell.Clear();
                rows.Add(row);
                row = [];
            }
            else if (c != '\r') cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString().Trim()); rows.Add(row); }
        return rows;
    }
}
