using System.IO.Compression;
using System.Text;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Gatekeeper.Domain.Scanning;
using Gatekeeper.Domain.Security;
using MiniExcelLibs;
using static Gatekeeper.Server.Http;

namespace Gatekeeper.Server;

/// <summary>Attendees, their badges and photos, scans, attendance and the devices' sync.</summary>
public static class AttendeeRoutes
{
    public static readonly StaffRole[] Desk = [StaffRole.Admin, StaffRole.EventManager, StaffRole.RegistrationDesk];

    public static void Map(RouteGroupBuilder ev, Db db)
    {
        ev.MapGet("/attendees", (Guid eventId, HttpContext ctx) =>
        {
            var q = Query(ctx.Request);
            var all = db.Matching(eventId, q, ctx.Caller().User).ToList();
            return Results.Ok(Page(all.Select(db.ToDto), q.Page, q.PageSize));
        });

        ev.MapGet("/attendees/export.{format}", (Guid eventId, string format, HttpContext ctx) =>
        {
            var rows = db.Matching(eventId, Query(ctx.Request), ctx.Caller().User).Select(a => new Dictionary<string, object?>
            {
                [BadgeFields.FirstName] = a.FirstName, [BadgeFields.LastName] = a.LastName, [BadgeFields.CountryCode] = a.CountryCode,
                [BadgeFields.Role] = db.Role(eventId, a.RoleId)?.Name, [BadgeFields.Organisation] = a.Organisation,
                ["email"] = a.Email, ["phone"] = a.Phone, [BadgeFields.ExternalId] = a.ExternalId, ["badge_code"] = a.BadgeCode,
                [BadgeFields.BadgeVersion] = a.BadgeVersion, ["badge_status"] = a.BadgeStatus.ToString(), ["state"] = a.CurrentState.ToString(),
            }).ToList();
            if (format == "xlsx")
            {
                using var ms = new MemoryStream();
                ms.SaveAs(rows, excelType: ExcelType.XLSX);
                return Results.File(ms.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "attendees.xlsx");
            }
            if (format != "csv") return Results.NotFound();
            var csv = new StringBuilder();
            if (rows.Count > 0) csv.AppendLine(CsvLine(rows[0].Keys));
            foreach (var row in rows) csv.AppendLine(CsvLine(row.Values));
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "attendees.csv");
        });

        ev.MapGet("/attendees/{id:guid}", (Guid eventId, Guid id) =>
            db.Attendee(eventId, id) is { } a ? Results.Ok(db.ToDto(a)) : Results.NotFound());

        ev.MapPost("/attendees", (Guid eventId, AttendeeRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(Desk)) return Forbidden;
            if (Validate(db, eventId, req, s.User) is { } invalid) return invalid;
            return Results.Ok(db.ToDto(Create(db, eventId, req, s.User.Id, null)));
        });

        ev.MapPut("/attendees/{id:guid}", (Guid eventId, Guid id, AttendeeRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(Desk)) return Forbidden;
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            if (Validate(db, eventId, req, s.User) is { } invalid) return invalid;
            Fill(a, req);
            a.UpdatedAt = DateTimeOffset.UtcNow;
            return Results.Ok(db.ToDto(a));
        });

        ev.MapDelete("/attendees/{id:guid}", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Desk)) return Forbidden;
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            a.DeletedAt = a.UpdatedAt = DateTimeOffset.UtcNow;
            a.BadgeStatus = BadgeStatus.Revoked;
            return Results.NoContent();
        });

        ev.MapGet("/attendees/{id:guid}/badge-token", (Guid eventId, Guid id) =>
            db.Attendee(eventId, id) is { } a ? Results.Ok(Token(db, a)) : Results.NotFound());

        ev.MapPost("/attendees/{id:guid}/badge/printed", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(Desk)) return Forbidden;
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            MarkPrinted(db, a, s.User.Id);
            return Results.Ok(db.ToDto(a));
        });

        ev.MapPost("/attendees/{id:guid}/badge/reissue", (Guid eventId, Guid id, ReissueRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(Desk)) return Forbidden;
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            var now = DateTimeOffset.UtcNow;
            db.Reissues.Add(new BadgeReissue
            {
                Id = Guid.NewGuid(), EventId = eventId, AttendeeId = a.Id, OldBadgeVersion = a.BadgeVersion,
                NewBadgeVersion = a.BadgeVersion + 1, Reason = req.Reason, Note = req.Note, ByUserId = s.User.Id, At = now,
            });
            a.BadgeVersion++;
            NewCode(db, a, now);
            a.BadgeStatus = BadgeStatus.NotPrinted;
            a.UpdatedAt = now;
            return Results.Ok(Token(db, a));
        });

        ev.MapPost("/attendees/{id:guid}/badge/handover", (Guid eventId, Guid id, HandoverRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(Desk)) return Forbidden;
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            var now = DateTimeOffset.UtcNow;
            db.Handovers.Add(new BadgeHandover
            {
                Id = Guid.NewGuid(), EventId = eventId, AttendeeId = a.Id, BadgeVersion = a.BadgeVersion,
                Reason = a.BadgeVersion > 1 ? HandoverReason.Reissue : HandoverReason.Initial, IdChecked = req.IdChecked,
                Note = req.Note, HandedByUserId = s.User.Id, DeviceId = req.DeviceId ?? s.DeviceId, HandedAt = now,
            });
            a.BadgeStatus = BadgeStatus.HandedOver;
            a.UpdatedAt = now;
            return Results.Ok(db.ToDto(a));
        });

        ev.MapGet("/attendees/{id:guid}/history", (Guid eventId, Guid id) =>
        {
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            string By(Guid userId) => db.User(userId)?.Username ?? "";
            var rows = new List<HistoryEntryDto> { new(a.CreatedAt, "Registered", a.FullName, By(a.CreatedByUserId), a.ImportBatchId is null ? "" : "imported") };
            rows.AddRange(db.Prints.Where(p => p.AttendeeId == id).Select(p => new HistoryEntryDto(p.At, "Printed", $"Badge v{p.BadgeVersion} printed", By(p.UserId), "")));
            rows.AddRange(db.Reissues.Where(r => r.AttendeeId == id).Select(r => new HistoryEntryDto(r.At, "Reissued",
                $"Badge v{r.OldBadgeVersion} → v{r.NewBadgeVersion} · {r.Reason}", By(r.ByUserId), r.Note ?? "")));
            rows.AddRange(db.Handovers.Where(h => h.AttendeeId == id).Select(h => new HistoryEntryDto(h.HandedAt, "Handed over",
                $"Badge v{h.BadgeVersion} handed over{(h.IdChecked ? " · ID checked" : "")}", By(h.HandedByUserId), h.Note ?? "")));
            rows.AddRange(db.Scans.Where(x => x.AttendeeId == id).Select(x => new HistoryEntryDto(x.ScannedAtDevice, "Scan",
                $"{x.Direction} · {x.Result}{(x.Admitted ? " · admitted" : " · denied")}{(x.IsOverride ? " · override" : "")}",
                By(x.StaffUserId), db.Gates.FirstOrDefault(g => g.Id == x.GateId)?.Name ?? "")));
            return Results.Ok(rows.OrderByDescending(r => r.At).ToList());
        });

        ev.MapPost("/attendees/{id:guid}/photo", async (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Desk)) return Forbidden;
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            var file = (await ctx.Request.ReadFormAsync()).Files["file"];
            if (file is null || file.Length == 0) return Invalid("file", "required");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            db.Photos[a.Id] = (ms.ToArray(), file.ContentType);
            a.PhotoPath = Path.GetFileName(file.FileName);
            a.UpdatedAt = DateTimeOffset.UtcNow;
            return Results.Ok(db.ToDto(a));
        });

        ev.MapGet("/attendees/{id:guid}/photo", (Guid eventId, Guid id) =>
            db.Attendee(eventId, id) is { } a && db.Photos.TryGetValue(a.Id, out var photo)
                ? Results.File(photo.Bytes, photo.ContentType) : Results.NotFound());

        ev.MapPost("/photos.zip", async (Guid eventId, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Desk)) return Forbidden;
            var file = (await ctx.Request.ReadFormAsync()).Files["file"];
            if (file is null) return Invalid("file", "required");
            using var zip = new ZipArchive(file.OpenReadStream(), ZipArchiveMode.Read);
            int matched = 0;
            var unmatched = new List<string>();
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                var stem = Path.GetFileNameWithoutExtension(entry.Name);
                var a = db.Attendees.FirstOrDefault(x => x.EventId == eventId && x.DeletedAt is null
                    && (string.Equals(x.PhotoPath, entry.Name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals($"{x.LastName} {x.FirstName}", stem, StringComparison.OrdinalIgnoreCase)));
                if (a is null) { unmatched.Add(entry.FullName); continue; }
                using var ms = new MemoryStream();
                using (var s = entry.Open()) await s.CopyToAsync(ms);
                db.Photos[a.Id] = (ms.ToArray(), entry.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
                a.PhotoPath = entry.Name;
                a.UpdatedAt = DateTimeOffset.UtcNow;
                matched++;
            }
            return Results.Ok(new Gatekeeper.Client.PhotoZipResult(matched, unmatched));
        });

        ev.MapPost("/scans", (Guid eventId, ScanUploadRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            var results = req.Scans.Select(item => db.UploadedScans.TryGetValue(item.Id, out var done)
                ? done with { Duplicate = true }
                : db.UploadedScans[item.Id] = Record(db, db.Event(eventId)!, item, s)).ToList();
            if (s.DeviceId is { } d && db.Devices.FirstOrDefault(x => x.Id == d) is { } device) device.LastSeenAt = DateTimeOffset.UtcNow;
            return Results.Ok(new ScanUploadResponse(results));
        });

        ev.MapGet("/scans", (Guid eventId, HttpContext ctx) =>
        {
            var r = ctx.Request.Query;
            int.TryParse(r["page"], out var page);
            int.TryParse(r["pageSize"], out var pageSize);
            var search = r["search"].ToString().Trim();
            Guid? gateId = Guid.TryParse(r["gateId"], out var g) ? g : null;
            ScanDirection? direction = Enum.TryParse<ScanDirection>(r["direction"], out var dir) ? dir : null;
            var outcome = r["outcome"].ToString();
            var rows = db.Scans.Where(x => x.EventId == eventId
                    && (gateId is null || x.GateId == gateId) && (direction is null || x.Direction == direction)
                    && outcome switch
                    {
                        "Admitted" => x.Admitted && !x.Result.IsWarning(),
                        "Denied" => !x.Admitted,
                        "Warning" => x.Admitted && x.Result.IsWarning(),
                        _ => true,
                    })
                .OrderByDescending(x => x.ScannedAtDevice).Select(db.ToDto)
                .Where(x => search.Length == 0 || x.BadgeCode == search.Replace(" ", "")
                    || new[] { x.AttendeeName, x.AttendeeExternalId }.Any(v => v?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
                .ToList();
            return Results.Ok(Page(rows, page, pageSize));
        });

        ev.MapGet("/scans/by-gate", (Guid eventId) => Results.Ok(db.Scans.Where(x => x.EventId == eventId)
            .GroupBy(x => x.GateId)
            .Select(grp => new GateActivityDto(grp.Key, db.Gates.FirstOrDefault(g => g.Id == grp.Key)?.Name ?? "No gate",
                grp.Count(x => x.Admitted && x.Direction == ScanDirection.In), grp.Count(x => x.Admitted && x.Direction == ScanDirection.Out),
                grp.Count(x => !x.Admitted), grp.Max(x => x.ScannedAtDevice)))
            .Concat(db.Gates.Where(g => g.EventId == eventId && !db.Scans.Any(x => x.GateId == g.Id))
                .Select(g => new GateActivityDto(g.Id, g.Name, 0, 0, 0, null)))
            .OrderBy(x => x.GateName).ToList()));

        ev.MapGet("/scans/export.csv", (Guid eventId) =>
        {
            var csv = new StringBuilder(CsvLine(["scanned_at", "direction", "result", "admitted", "override", "attendee", "country_code",
                "badge_version", "staff", "device", "gate", "note"]) + "\n");
            foreach (var x in db.Scans.Where(x => x.EventId == eventId).OrderBy(x => x.ScannedAtDevice).Select(db.ToDto))
                csv.AppendLine(CsvLine([x.ScannedAt.ToString("O"), x.Direction, x.Result, x.Admitted, x.IsOverride, x.AttendeeName,
                    x.CountryCode, x.BadgeVersion, x.StaffUsername, x.DeviceName, x.GateName, x.Note]));
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "scans.csv");
        });

        ev.MapGet("/attendance", (Guid eventId, HttpContext ctx) =>
        {
            var q = Query(ctx.Request);
            var all = db.Matching(eventId, q, ctx.Caller().User).ToList();
            var counts = new AttendanceCounts(all.Count, all.Count(a => a.CurrentState == AttendeeState.In),
                all.Count(a => a.CurrentState == AttendeeState.Out), all.Count(a => a.CurrentState == AttendeeState.None));
            var rows = all.Select(a => new AttendanceRowDto(db.ToDto(a),
                db.Scans.Where(x => x.AttendeeId == a.Id).MaxBy(x => x.ScannedAtDevice) is { } last ? db.ToDto(last) : null!,
                db.Handovers.Where(h => h.AttendeeId == a.Id).Max(h => (DateTimeOffset?)h.HandedAt)));
            return Results.Ok(new AttendanceResponse(counts, Page(rows, q.Page, q.PageSize)));
        });

        ev.MapGet("/sync", (Guid eventId, HttpContext ctx) =>
        {
            var r = ctx.Request.Query;
            var now = DateTimeOffset.UtcNow;
            var e = db.Event(eventId)!;
            DateTimeOffset? since = DateTimeOffset.TryParse(r["since"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : null;
            var changed = db.Attendees.Where(a => a.EventId == eventId
                && (since is null ? a.DeletedAt is null : a.UpdatedAt >= since));
            if (ctx.Caller().DeviceId is { } d && db.Devices.FirstOrDefault(x => x.Id == d) is { } device)
            {
                if (int.TryParse(r["outboxDepth"], out var depth)) device.OutboxDepth = depth;
                device.AppVersion = r["appVersion"].FirstOrDefault() ?? device.AppVersion;
                device.SnapshotAt = device.LastSeenAt = now;
            }
            return Results.Ok(new SyncResponse(eventId, Convert.ToBase64String(e.QrPublicKey), now, now,
                changed.Select(a => new SyncAttendee(a.Id, a.FirstName, a.LastName, a.Organisation ?? "", a.CountryCode,
                    db.Role(eventId, a.RoleId)?.Name ?? "", a.PhotoPath, a.BadgeVersion, a.BadgeStatus, a.CurrentState, a.LastScanAt,
                    a.DeletedAt is not null, a.UpdatedAt, a.BadgeCode, db.RetiredCodes(a))).ToList(),
                since is null, e.AdmissionMode));
        });
    }

    public static AttendeeQuery Query(HttpRequest request)
    {
        string? Q(string k) => request.Query[k].FirstOrDefault() is { Length: > 0 } v ? v : null;
        return new(Q("country"), Guid.TryParse(Q("roleId"), out var role) ? role : null,
            Enum.TryParse<AttendeeState>(Q("state"), out var state) ? state : null,
            Enum.TryParse<BadgeStatus>(Q("badgeStatus"), out var badge) ? badge : null, Q("search"),
            int.TryParse(Q("page"), out var page) ? page : 1, int.TryParse(Q("pageSize"), out var size) ? size : 50);
    }

    public static PagedResult<T> Page<T>(IEnumerable<T> all, int page, int pageSize)
    {
        var list = all.ToList();
        page = Math.Max(1, page);
        pageSize = pageSize < 1 ? 50 : pageSize;
        return new(list.Skip((page - 1) * pageSize).Take(pageSize).ToList(), page, pageSize, list.Count);
    }

    private static IResult? Validate(Db db, Guid eventId, AttendeeRequest req, StaffUser caller)
    {
        var errors = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(req.FirstName) || string.IsNullOrWhiteSpace(req.LastName)) errors["name"] = ["first and last name required"];
        var country = Countries.Code(req.CountryCode);
        if (country is null) errors["countryCode"] = ["required"];
        else if (!caller.SeesAllCountries && !caller.AssignedCountries.Contains(country, StringComparer.OrdinalIgnoreCase))
            errors["countryCode"] = ["outside your assigned countries"];
        if (db.Role(eventId, req.RoleId) is null) errors["roleId"] = ["unknown role"];
        return errors.Count == 0 ? null : Invalid(errors);
    }

    /// <summary>A new attendee with a fresh badge code at badge version 1.</summary>
    public static Attendee Create(Db db, Guid eventId, AttendeeRequest req, Guid userId, Guid? importBatchId)
    {
        var now = DateTimeOffset.UtcNow;
        var a = new Attendee
        {
            Id = Guid.NewGuid(), EventId = eventId, BadgeVersion = 1, BadgeStatus = BadgeStatus.NotPrinted,
            CreatedByUserId = userId, CreatedAt = now, UpdatedAt = now, ImportBatchId = importBatchId,
        };
        Fill(a, req);
        NewCode(db, a, now);
        db.Attendees.Add(a);
        return a;
    }

    private static void Fill(Attendee a, AttendeeRequest req)
    {
        a.FirstName = req.FirstName.Trim();
        a.LastName = req.LastName.Trim();
        a.CountryCode = Countries.Code(req.CountryCode)!;
        a.RoleId = req.RoleId;
        a.Organisation = req.Organisation;
        a.ExternalId = req.ExternalId;
        a.Email = req.Email;
        a.Phone = req.Phone;
        a.PhotoPath = req.PhotoPath ?? a.PhotoPath;
    }

    private static void NewCode(Db db, Attendee a, DateTimeOffset now)
    {
        a.BadgeCode = BadgeCode.New();
        db.Codes.Add(new BadgeCodeRecord { EventId = a.EventId, Code = a.BadgeCode, AttendeeId = a.Id, BadgeVersion = a.BadgeVersion, IssuedAt = now });
    }

    public static void MarkPrinted(Db db, Attendee a, Guid userId)
    {
        a.BadgeStatus = BadgeStatus.Printed;
        a.UpdatedAt = DateTimeOffset.UtcNow;
        db.Prints.Add(new(a.Id, a.UpdatedAt, userId, a.BadgeVersion));
    }

    public static BadgeTokenDto Token(Db db, Attendee a) => new(a.Id, a.BadgeVersion,
        BadgeSigner.Sign(a.Id, a.BadgeVersion, a.EventId, db.Event(a.EventId)!.QrPrivateKeyProtected).ToString());

    /// <summary>Re-evaluates one uploaded scan on the server's state, decides admission as the gate does, and logs it.</summary>
    private static ScanResultDto Record(Db db, Event e, ScanUploadItem item, Session s)
    {
        Attendee? a = null;
        ScanEvaluation eval;
        var context = (Attendee? x) =>
        {
            var last = x is null ? null : db.Scans.Where(l => l.AttendeeId == x.Id && l.Admitted).MaxBy(l => l.ScannedAtDevice);
            return new ScanContext(x, x?.CurrentState ?? AttendeeState.None, x?.LastScanAt, last?.DeviceId,
                last is not null && last.DeviceId != item.DeviceId ? last.ScannedAtDevice : null);
        };
        if (BadgeCode.LooksLikeCode(item.Payload))
        {
            // A typed badge code is looked up among current and retired codes; a retired one carries its old version.
            var record = BadgeCode.IsValid(item.Payload) ? db.Codes.FirstOrDefault(c => c.EventId == e.Id && c.Code == item.Payload) : null;
            a = record is null ? null : db.Attendees.FirstOrDefault(x => x.Id == record.AttendeeId);
            eval = !BadgeCode.IsValid(item.Payload) ? new(ScanResult.InvalidSignature, AttendeeState.None, false)
                : a is null ? new(ScanResult.UnknownBadge, AttendeeState.None, false)
                : ScanEvaluator.Evaluate(new BadgeToken(a.Id, record!.BadgeVersion, e.Id, []), item.Direction, item.ScannedAt, context(a));
        }
        else
        {
            if (BadgeToken.TryParse(item.Payload, out var token) && token!.EventId == e.Id)
                a = db.Attendees.FirstOrDefault(x => x.Id == token.AttendeeId && x.EventId == e.Id);
            eval = ScanEvaluator.Evaluate(item.Payload, e.Id, e.QrPublicKey, item.Direction, item.ScannedAt, context(a));
            if (eval.Result is ScanResult.WrongEvent or ScanResult.InvalidSignature) a = null;
        }

        // A denial counts as admitted only for an admitted override; otherwise the device's word stands.
        var admitted = eval.IsDenied ? item.IsOverride && item.Admitted : item.Admitted;
        if (a is not null && admitted)
        {
            a.CurrentState = eval.IsDenied ? item.Direction == ScanDirection.In ? AttendeeState.In : AttendeeState.Out : eval.NewState;
            a.LastScanAt = item.ScannedAt;
            a.UpdatedAt = DateTimeOffset.UtcNow;
        }
        var now = DateTimeOffset.UtcNow;
        db.Scans.Add(new ScanLog
        {
            Id = item.Id, EventId = e.Id, AttendeeId = a?.Id, BadgeVersion = a?.BadgeVersion, CountryCode = a?.CountryCode,
            Direction = item.Direction, Result = eval.Result, Admitted = admitted, IsOverride = item.IsOverride, Note = item.Note,
            ScannedAtDevice = item.ScannedAt, ReceivedAtServer = now, ClockDriftMs = (int)(now - item.ScannedAt).TotalMilliseconds,
            StaffUserId = s.User.Id, DeviceId = item.DeviceId ?? s.DeviceId, GateId = item.GateId, RawPayload = item.Payload,
        });
        return new ScanResultDto(item.Id, eval.Result, admitted, a?.CurrentState ?? AttendeeState.None, a is null ? null : db.ToDto(a),
            $"{eval.Result}{(admitted ? " · admitted" : " · not admitted")}");
    }
}
