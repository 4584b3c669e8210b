using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using static Gatekeeper.Server.Http;

namespace Gatekeeper.Server;

/// <summary>Badge templates and types, badge rendering and print jobs.</summary>
public static class BadgeRoutes
{
    public static void Map(WebApplication app, RouteGroupBuilder ev, Db db)
    {
        app.MapGet("/badge-templates", () => Results.Ok(BadgeDesign.Templates));

        ev.MapGet("/badge-types", (Guid eventId) => Results.Ok(db.BadgeTypes.Where(t => t.EventId == eventId)
            .OrderBy(t => t.SortOrder).ThenBy(t => t.Name).Select(ToDto).ToList()));

        ev.MapPost("/badge-types", (Guid eventId, BadgeTypeRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(EventRoutes.Organisers)) return Forbidden;
            if (Validate(db, eventId, req) is { } invalid) return invalid;
            var now = DateTimeOffset.UtcNow;
            var type = new BadgeType { Id = Guid.NewGuid(), EventId = eventId, CreatedAt = now };
            db.BadgeTypes.Add(type);
            return Results.Ok(ToDto(Apply(db, type, req)));
        });

        ev.MapPut("/badge-types/{id:guid}", (Guid eventId, Guid id, BadgeTypeRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(EventRoutes.Organisers)) return Forbidden;
            if (db.BadgeTypes.FirstOrDefault(t => t.EventId == eventId && t.Id == id) is not { } type) return Results.NotFound();
            if (Validate(db, eventId, req) is { } invalid) return invalid;
            return Results.Ok(ToDto(Apply(db, type, req)));
        });

        ev.MapDelete("/badge-types/{id:guid}", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(EventRoutes.Organisers)) return Forbidden;
            return db.BadgeTypes.RemoveAll(t => t.EventId == eventId && t.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });

        ev.MapPost("/badge-types/{id:guid}/preview", (Guid eventId, Guid id, Guid? attendeeId) =>
        {
            if (db.BadgeTypes.FirstOrDefault(t => t.EventId == eventId && t.Id == id) is not { } type) return Results.NotFound();
            var a = attendeeId is { } aid ? db.Attendee(eventId, aid)
                : db.Attendees.Where(x => x.EventId == eventId && x.DeletedAt is null).MinBy(x => x.CreatedAt);
            if (a is null) return attendeeId is null ? Conflict("Add an attendee to preview a badge") : Results.NotFound();
            return Results.File(BadgeDesign.Pdf([Lines(db, a, type)]), "application/pdf", "preview.pdf");
        });

        ev.MapPost("/attendees/{id:guid}/badge/render", (Guid eventId, Guid id, Guid? badgeTypeId) =>
        {
            if (db.Attendee(eventId, id) is not { } a) return Results.NotFound();
            var type = badgeTypeId is { } tid ? db.BadgeTypes.FirstOrDefault(t => t.EventId == eventId && t.Id == tid) : TypeFor(db, a);
            if (type is null) return Conflict("No badge type applies to this attendee");
            return Results.File(BadgeDesign.Pdf([Lines(db, a, type)]), "application/pdf", "badge.pdf");
        });

        ev.MapGet("/print-jobs", (Guid eventId) => Results.Ok(db.PrintJobs.Where(j => j.EventId == eventId)
            .OrderByDescending(j => j.CreatedAt).Select(j => ToDto(db, j)).ToList()));

        ev.MapGet("/print-jobs/{id:guid}", (Guid eventId, Guid id) =>
            Job(db, eventId, id) is { } job ? Results.Ok(ToDto(db, job)) : Results.NotFound());

        ev.MapPost("/print-jobs", (Guid eventId, CreatePrintJobRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(AttendeeRoutes.Desk)) return Forbidden;
            var attendees = req.AttendeeIds is { Count: > 0 }
                ? req.AttendeeIds.Select(id => db.Attendee(eventId, id)).OfType<Attendee>().ToList()
                : db.Matching(eventId, req.Filter ?? new AttendeeQuery(), s.User).ToList();
            var now = DateTimeOffset.UtcNow;
            var job = new PrintJob
            {
                Id = Guid.NewGuid(), EventId = eventId, Reason = req.Reason, Status = PrintJobStatus.Queued, Total = attendees.Count,
                Name = string.IsNullOrWhiteSpace(req.Name) ? $"Badges {now:yyyy-MM-dd HH:mm}" : req.Name.Trim(),
                RequestedByUserId = s.User.Id, CreatedAt = now,
            };
            job.Items = attendees.Select((a, i) => new PrintJobItem
            {
                Id = Guid.NewGuid(), PrintJobId = job.Id, AttendeeId = a.Id, Attendee = a, BadgeTypeId = TypeFor(db, a)?.Id,
                BadgeVersion = a.BadgeVersion, Sequence = i + 1, Status = PrintItemStatus.Queued,
            }).ToList();
            db.PrintJobs.Add(job);
            Render(db, job);
            return Results.Ok(ToDto(db, job));
        });

        ev.MapGet("/print-jobs/{id:guid}/pdf", (Guid eventId, Guid id) =>
            Job(db, eventId, id) is { } job && db.PrintJobPdfs.TryGetValue(job.Id, out var pdf)
                ? Results.File(pdf, "application/pdf", job.Name + ".pdf") : Results.NotFound());

        ev.MapPost("/print-jobs/{id:guid}/retry", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(AttendeeRoutes.Desk)) return Forbidden;
            if (Job(db, eventId, id) is not { } job) return Results.NotFound();
            foreach (var item in job.Items.Where(i => i.Status == PrintItemStatus.Failed))
            {
                item.Status = PrintItemStatus.Queued;
                item.BadgeTypeId = TypeFor(db, item.Attendee!)?.Id;
            }
            Render(db, job);
            return Results.NoContent();
        });

        ev.MapPost("/print-jobs/{id:guid}/cancel", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(AttendeeRoutes.Desk)) return Forbidden;
            if (Job(db, eventId, id) is not { } job) return Results.NotFound();
            job.Status = PrintJobStatus.Cancelled;
            job.CompletedAt ??= DateTimeOffset.UtcNow;
            db.PrintJobPdfs.Remove(job.Id); // a cancelled job is no longer printable
            return Results.NoContent();
        });

        ev.MapPost("/print-jobs/{id:guid}/printed", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(AttendeeRoutes.Desk)) return Forbidden;
            if (Job(db, eventId, id) is not { } job) return Results.NotFound();
            if (!db.PrintJobPdfs.ContainsKey(job.Id)) return Conflict("The job has no PDF to print yet");
            job.Status = PrintJobStatus.Printed;
            job.PrintedAt = DateTimeOffset.UtcNow;
            // An item rendered before a re-issue printed the old badge, not the attendee's current one.
            foreach (var item in job.Items.Where(i => i.Status == PrintItemStatus.Rendered && i.BadgeVersion == i.Attendee!.BadgeVersion
                && i.Attendee.BadgeStatus == BadgeStatus.NotPrinted))
                AttendeeRoutes.MarkPrinted(db, item.Attendee!, s.User.Id);
            return Results.NoContent();
        });
    }

    /// <summary>The badge type of an attendee: the one whose role rule is the attendee's role, else the default one.</summary>
    private static BadgeType? TypeFor(Db db, Attendee a)
    {
        var types = db.BadgeTypes.Where(t => t.EventId == a.EventId).OrderBy(t => t.SortOrder).ToList();
        return types.FirstOrDefault(t => t.RuleRoleId == a.RoleId) ?? types.FirstOrDefault(t => t.IsDefault);
    }

    /// <summary>Each of the template's placeholders, filled from the attendee through the badge type's mapping.</summary>
    private static List<string> Lines(Db db, Attendee a, BadgeType type)
    {
        var ev = db.Event(a.EventId)!;
        var template = BadgeDesign.Templates.First(t => t.Id == type.DinnoTemplateId);
        string Value(string field) => field switch
        {
            BadgeFields.FullName => a.FullName,
            BadgeFields.FirstName => a.FirstName,
            BadgeFields.LastName => a.LastName,
            BadgeFields.CountryCode => a.CountryCode,
            BadgeFields.CountryName => Countries.NameByCode.GetValueOrDefault(a.CountryCode, a.CountryCode),
            BadgeFields.Role => db.Role(a.EventId, a.RoleId)?.Name ?? "",
            BadgeFields.Organisation => a.Organisation ?? "",
            BadgeFields.ExternalId => a.ExternalId ?? "",
            BadgeFields.BadgeVersion => a.BadgeVersion.ToString(),
            BadgeFields.EventName => ev.Name,
            BadgeFields.QrPayload => AttendeeRoutes.Token(db, a).Payload,
            BadgeFields.Photo => a.PhotoPath ?? "",
            _ => "",
        };
        return [$"{template.Name} · {type.Name}", .. template.Placeholders.Select(p => $"{p}: {Value(BadgeDesign.Field(p, type.PlaceholderMap))}")];
    }

    /// <summary>Renders every queued item; the job is Ready with one merged PDF once any badge rendered.</summary>
    private static void Render(Db db, PrintJob job)
    {
        job.Status = PrintJobStatus.Rendering;
        foreach (var item in job.Items.Where(i => i.Status == PrintItemStatus.Queued))
        {
            var type = db.BadgeTypes.FirstOrDefault(t => t.Id == item.BadgeTypeId);
            item.Status = type is null ? PrintItemStatus.Failed : PrintItemStatus.Rendered;
            item.Error = type is null ? "No badge type applies to this attendee" : null;
            item.RenderedAt = type is null ? null : DateTimeOffset.UtcNow;
        }
        var rendered = job.Items.Where(i => i.Status == PrintItemStatus.Rendered).OrderBy(i => i.Sequence).ToList();
        job.Rendered = rendered.Count;
        job.Failed = job.Items.Count(i => i.Status == PrintItemStatus.Failed);
        job.Error = job.Failed > 0 ? $"{job.Failed} badge(s) could not be rendered" : null;
        if (rendered.Count > 0)
            db.PrintJobPdfs[job.Id] = BadgeDesign.Pdf(rendered.Select(i => (IReadOnlyList<string>)Lines(db, i.Attendee!,
                db.BadgeTypes.First(t => t.Id == i.BadgeTypeId))));
        job.Status = rendered.Count > 0 ? PrintJobStatus.Ready : PrintJobStatus.Failed;
        job.CompletedAt = DateTimeOffset.UtcNow;
    }

    private static IResult? Validate(Db db, Guid eventId, BadgeTypeRequest req)
    {
        var errors = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(req.Name)) errors["name"] = ["required"];
        var template = BadgeDesign.Templates.FirstOrDefault(t => t.Id == req.DinnoTemplateId);
        if (req.DinnoTemplateId == 0) errors["dinnoTemplateId"] = ["required"];
        else if (template is null) errors["dinnoTemplateId"] = ["no such template"];
        if (req.RuleRoleId is not null && db.Role(eventId, req.RuleRoleId) is null) errors["ruleRoleId"] = ["the role no longer exists"];
        foreach (var (placeholder, field) in req.PlaceholderMap ?? new Dictionary<string, string>())
            if (template is not null && (!template.Placeholders.Contains(placeholder) || !BadgeFields.All.Contains(field)))
                errors["placeholderMap." + placeholder] = ["not a placeholder of the template"];
        return errors.Count == 0 ? null : Invalid(errors);
    }

    private static BadgeType Apply(Db db, BadgeType type, BadgeTypeRequest req)
    {
        if (req.IsDefault)
            foreach (var other in db.BadgeTypes.Where(t => t.EventId == type.EventId)) other.IsDefault = false;
        type.Name = req.Name.Trim();
        type.DinnoTemplateId = req.DinnoTemplateId;
        type.PlaceholderMap = new(req.PlaceholderMap ?? new Dictionary<string, string>());
        type.RuleRoleId = req.RuleRoleId;
        type.IsDefault = req.IsDefault;
        type.SortOrder = req.SortOrder;
        type.UpdatedAt = DateTimeOffset.UtcNow;
        return type;
    }

    private static PrintJob? Job(Db db, Guid eventId, Guid id) => db.PrintJobs.FirstOrDefault(j => j.EventId == eventId && j.Id == id);

    private static BadgeTypeDto ToDto(BadgeType t) =>
        new(t.Id, t.Name, t.DinnoTemplateId, t.PlaceholderMap, t.RuleRoleId, t.IsDefault, t.SortOrder, t.UpdatedAt);

    private static PrintJobDto ToDto(Db db, PrintJob j) => new(j.Id, j.Name, j.Reason, j.Status, j.Total, j.Rendered, j.Failed,
        db.PrintJobPdfs.ContainsKey(j.Id), j.Error, j.CreatedAt, j.CompletedAt, j.PrintedAt,
        j.Items.OrderBy(i => i.Sequence).Select(i => new PrintJobItemDto(i.Id, i.Sequence, i.AttendeeId, i.Attendee!.FullName,
            i.Attendee.CountryCode, i.BadgeTypeId, db.BadgeTypes.FirstOrDefault(t => t.Id == i.BadgeTypeId)?.Name, i.BadgeVersion,
            i.Status, i.Error, i.RenderedAt)).ToList());
}
