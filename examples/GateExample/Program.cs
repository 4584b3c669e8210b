// Example: a gate that works offline. Signs in to the server named by GATEKEEPER_API, sets up an
// event with two attendees, syncs an offline gate with an encrypted cache, scans one badge token
// and one typed badge code offline, then uploads the scans and prints the server's verdicts.
using System.Security.Cryptography;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;

var address = Environment.GetEnvironmentVariable("GATEKEEPER_API");
// A missing or blank address ends the run with exit code 1 before any request is sent; only the
// full path reaches the final return of 0.
if (string.IsNullOrWhiteSpace(address))
{
    Console.Error.WriteLine("Set GATEKEEPER_API to the server's address, for example http://127.0.0.1:5080");
    return 1;
}

var api = new GatekeeperApiClient(new Uri(address));
// The user name and password come from GATEKEEPER_USER and GATEKEEPER_PASSWORD, and fall back to
// the built-in defaults shown when either is unset.
await api.LoginAsync(Environment.GetEnvironmentVariable("GATEKEEPER_USER") ?? "admin",
    Environment.GetEnvironmentVariable("GATEKEEPER_PASSWORD") ?? "admin-password", null);
Console.WriteLine($"Signed in as {api.CurrentUser!.Username} ({api.CurrentUser.Role})");

var ev = await api.CreateEventAsync(new CreateEventRequest("Example expo", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)));
var role = await api.CreateRoleAsync(ev.Id, new NameRequest("Delegate"));
var gate = await api.CreateGateAsync(ev.Id, new GateRequest("Main entrance", "Hall A", ScanDirection.In));
var ana = await api.CreateAttendeeAsync(ev.Id, new AttendeeRequest("Ana", "Novak", "SI", role.Id, "Example Ltd"));
var ivo = await api.CreateAttendeeAsync(ev.Id, new AttendeeRequest("Ivo", "Horvat", "HR", role.Id));
// Ana is scanned by her signed token payload and Ivo by his typed badge code, so the loop below
// tries both kinds of payload.
var token = await api.GetBadgeTokenAsync(ev.Id, ana.Id);
Console.WriteLine($"Event {ev.Name}: {ana.FirstName} {ana.LastName} has badge v{token.BadgeVersion}, {ivo.FirstName} {ivo.LastName} has code {ivo.BadgeCode}");

// A fresh GUID in the file name keeps each run's cache apart from every other run's.
var cache = Path.Combine(Path.GetTempPath(), $"gatekeeper-example-{Guid.NewGuid():N}.db");
try
{
    // The key is 32 random bytes in hex, made new each run, so the cache cannot be opened again
    // after this run.
    using var store = new OfflineStore(cache, new StaticCacheKeyProvider(Convert.ToHexString(RandomNumberGenerator.GetBytes(32))));
    var offline = new OfflineGate(ev.Id, Guid.NewGuid(), store);
    // The sync request passes the gate's current cursor, and its response fills the cache.
    offline.ApplySync(await api.SyncAsync(ev.Id, offline.Cursor));
    Console.WriteLine($"Synced {offline.AttendeeCount} attendees into the encrypted cache");

    foreach (var payload in new[] { token.Payload, ivo.BadgeCode! })
    {
        var scan = offline.Scan(payload, gate.Direction, gate.Id, DateTimeOffset.UtcNow, admit: true);
        Console.WriteLine($"Offline: {scan.Attendee?.FirstName} {scan.Attendee?.LastName} -> {scan.Result}, admitted {scan.Admitted}");
    }

    var outbox = offline.TakeOutbox();
    var response = await api.UploadScansAsync(ev.Id, new ScanUploadRequest(outbox));
    // Acknowledge runs only after the upload returns, so a failed upload throws before the outbox
    // is cleared.
    offline.Acknowledge(outbox);
    foreach (var result in response.Results)
        Console.WriteLine($"Server: {result.Attendee?.FirstName} {result.Attendee?.LastName} -> {result.Result}, admitted {result.Admitted}, now {result.NewState}");
}
finally
{
    // The store declared with using var is disposed at the end of the try block, before this
    // delete runs, and the delete runs even when a step throws.
    File.Delete(cache);
}
await api.SignOutAsync();
return 0;
