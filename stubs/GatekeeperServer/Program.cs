// Stand-in for the Gatekeeper HTTP API, which is not part of this project. A small ASP.NET Core
// minimal API that keeps all state in memory, answers the routes GatekeeperApiClient calls (plus
// the organiser side of device pairing) and does their work with the project's own Contracts
// records and Domain rules. It seeds one Admin account from the "Seed" settings.
using Gatekeeper.Client;
using Gatekeeper.Domain;
using Gatekeeper.Server;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    foreach (var converter in GatekeeperApiClient.Json.Converters) o.SerializerOptions.Converters.Add(converter);
});
var db = new Db();
var seed = builder.Configuration.GetSection("Seed");
db.Users.Add(new()
{
    Id = Guid.NewGuid(),
    Username = seed["Username"] ?? "admin",
    DisplayName = seed["DisplayName"] ?? "Administrator",
    PasswordHash = Passwords.Hash(seed["Password"] ?? throw new InvalidOperationException("Seed:Password is not set")),
    Role = StaffRole.Admin,
    MfaRequired = false,
    CreatedAt = DateTimeOffset.UtcNow,
});

var app = builder.Build();
var oneAtATime = new SemaphoreSlim(1);
app.Use(async (ctx, next) =>
{
    // One request at a time: the in-memory state needs no further locking.
    await oneAtATime.WaitAsync();
    try
    {
        var path = ctx.Request.Path.Value ?? "";
        var session = db.SessionFor(ctx.Request.Headers.Authorization.ToString());
        if (session is not null) ctx.Items[nameof(Session)] = session;
        var open = path is "/auth/login" or "/auth/refresh" or "/auth/logout" or "/devices/enrol"
            || (path.StartsWith("/devices/") && path.EndsWith("/challenge"));
        if (!open && session is null) { ctx.Response.StatusCode = 401; return; }
        // A session that still has to set up its authenticator reaches only the two MFA routes.
        if (!open && session!.MfaSetupOnly && path is not ("/auth/mfa/setup" or "/auth/mfa/enable")) { ctx.Response.StatusCode = 403; return; }
        await next();
    }
    finally { oneAtATime.Release(); }
});

AuthRoutes.Map(app, db);
var events = EventRoutes.Map(app, db);
AttendeeRoutes.Map(events, db);
BadgeRoutes.Map(app, events, db);
ImportRoutes.Map(events, db);

app.Run();

public partial class Program;
