using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Gatekeeper.Domain.Security;
using static Gatekeeper.Server.Http;

namespace Gatekeeper.Server;

/// <summary>Events and their roles, gates and printers.</summary>
public static class EventRoutes
{
    public static readonly StaffRole[] Organisers = [StaffRole.Admin, StaffRole.EventManager];

    /// <summary>Maps the event routes and returns the group that every route under /events/{eventId} shares.</summary>
    public static RouteGroupBuilder Map(WebApplication app, Db db)
    {
        app.MapGet("/events", (HttpContext ctx) =>
        {
            var s = ctx.Caller();
            return Results.Ok(db.Events.Where(e => db.CanSee(s, e.Id)).OrderBy(e => e.StartsAt).Select(Db.ToDto).ToList());
        });

        app.MapPost("/events", (CreateEventRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(Organisers)) return Forbidden;
            if (string.IsNullOrWhiteSpace(req.Name) || req.EndsAt < req.StartsAt) return Invalid("event", "name required, end not before start");
            var (publicKey, privateKey) = BadgeSigner.GenerateKeyPair();
            var ev = new Event
            {
                Id = Guid.NewGuid(), Name = req.Name.Trim(), StartsAt = req.StartsAt, EndsAt = req.EndsAt, Status = EventStatus.Active,
                QrPublicKey = publicKey, QrPrivateKeyProtected = privateKey, AdmissionMode = req.AdmissionMode, CreatedAt = DateTimeOffset.UtcNow,
            };
            db.Events.Add(ev);
            // An event manager works through assignments, so the event they create is theirs.
            if (s.User.Role.UsesAssignedEvents()) s.User.AssignedEventIds.Add(ev.Id);
            return Results.Ok(Db.ToDto(ev));
        });

        var ev = app.MapGroup("/events/{eventId:guid}").AddEndpointFilter(async (ctx, next) =>
        {
            var eventId = Guid.Parse((string)ctx.HttpContext.GetRouteValue("eventId")!);
            if (db.Event(eventId) is null) return Results.NotFound();
            return db.CanSee(ctx.HttpContext.Caller(), eventId) ? await next(ctx) : Forbidden;
        });

        ev.MapGet("", (Guid eventId) => Results.Ok(Db.ToDto(db.Event(eventId)!)));

        ev.MapPut("/admission", (Guid eventId, EventAdmissionRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            var e = db.Event(eventId)!;
            e.AdmissionMode = req.AdmissionMode;
            return Results.Ok(Db.ToDto(e));
        });

        ev.MapGet("/roles", (Guid eventId) => Results.Ok(db.Roles.Where(r => r.EventId == eventId)
            .OrderBy(r => r.SortOrder).ThenBy(r => r.Name).Select(ToDto).ToList()));
        ev.MapPost("/roles", (Guid eventId, NameRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            if (string.IsNullOrWhiteSpace(req.Name)) return Invalid("name", "required");
            var role = new Role { Id = Guid.NewGuid(), EventId = eventId, Name = req.Name.Trim(), SortOrder = req.SortOrder };
            db.Roles.Add(role);
            return Results.Ok(ToDto(role));
        });
        ev.MapPut("/roles/{id:guid}", (Guid eventId, Guid id, NameRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            if (db.Role(eventId, id) is not { } role) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(req.Name)) return Invalid("name", "required");
            role.Name = req.Name.Trim();
            role.SortOrder = req.SortOrder;
            return Results.Ok(ToDto(role));
        });
        ev.MapDelete("/roles/{id:guid}", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            if (db.Role(eventId, id) is not { } role) return Results.NotFound();
            if (db.Attendees.Any(a => a.RoleId == id && a.DeletedAt is null)) return Conflict("Attendees still have this role");
            db.Roles.Remove(role);
            return Results.NoContent();
        });

        ev.MapGet("/gates", (Guid eventId) => Results.Ok(db.Gates.Where(g => g.EventId == eventId).OrderBy(g => g.Name).Select(ToDto).ToList()));
        ev.MapPost("/gates", (Guid eventId, GateRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            if (string.IsNullOrWhiteSpace(req.Name)) return Invalid("name", "required");
            var gate = new Gate { Id = Guid.NewGuid(), EventId = eventId, Name = req.Name.Trim(), Location = req.Location, Direction = req.Direction ?? ScanDirection.In };
            db.Gates.Add(gate);
            return Results.Ok(ToDto(gate));
        });
        ev.MapPut("/gates/{id:guid}", (Guid eventId, Guid id, GateRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            if (db.Gates.FirstOrDefault(g => g.EventId == eventId && g.Id == id) is not { } gate) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(req.Name)) return Invalid("name", "required");
            gate.Name = req.Name.Trim();
            gate.Location = req.Location;
            gate.Direction = req.Direction ?? gate.Direction;
            return Results.Ok(ToDto(gate));
        });
        ev.MapDelete("/gates/{id:guid}", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            return db.Gates.RemoveAll(g => g.EventId == eventId && g.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });

        ev.MapGet("/printers", (Guid eventId) => Results.Ok(db.Printers.Where(p => p.EventId == eventId).OrderBy(p => p.Name).Select(ToDto).ToList()));
        ev.MapGet("/printers/mine", (Guid eventId, HttpContext ctx) =>
        {
            var mine = ctx.Caller().User.AssignedPrinterIds;
            var printers = db.Printers.Where(p => p.EventId == eventId).ToList();
            var printer = printers.FirstOrDefault(p => mine.Contains(p.Id)) ?? printers.FirstOrDefault(p => p.IsDefault);
            return printer is null ? Results.NoContent() : Results.Ok(ToDto(printer));
        });
        ev.MapPost("/printers", (Guid eventId, PrinterRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            if (string.IsNullOrWhiteSpace(req.Name)) return Invalid("name", "required");
            var printer = new Printer { Id = Guid.NewGuid(), EventId = eventId, CreatedAt = DateTimeOffset.UtcNow };
            db.Printers.Add(printer);
            return Results.Ok(ToDto(Apply(db, printer, req)));
        });
        ev.MapPut("/printers/{id:guid}", (Guid eventId, Guid id, PrinterRequest req, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            if (db.Printers.FirstOrDefault(p => p.EventId == eventId && p.Id == id) is not { } printer) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(req.Name)) return Invalid("name", "required");
            return Results.Ok(ToDto(Apply(db, printer, req)));
        });
        ev.MapDelete("/printers/{id:guid}", (Guid eventId, Guid id, HttpContext ctx) =>
        {
            if (!ctx.Caller().Is(Organisers)) return Forbidden;
            return db.Printers.RemoveAll(p => p.EventId == eventId && p.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });
        return ev;
    }

    /// <summary>One default printer per event: setting a new default clears the old one.</summary>
    private static Printer Apply(Db db, Printer printer, PrinterRequest req)
    {
        if (req.IsDefault)
            foreach (var other in db.Printers.Where(p => p.EventId == printer.EventId)) other.IsDefault = false;
        printer.Name = req.Name.Trim();
        printer.WindowsPrinterName = req.WindowsPrinterName;
        printer.Location = req.Location;
        printer.IsDefault = req.IsDefault;
        return printer;
    }

    private static RoleDto ToDto(Role r) => new(r.Id, r.Name, r.SortOrder);
    private static GateDto ToDto(Gate g) => new(g.Id, g.Name, g.Location ?? "", g.Direction);
    private static PrinterDto ToDto(Printer p) => new(p.Id, p.EventId, p.Name, p.WindowsPrinterName, p.Location ?? "", p.IsDefault);
}
