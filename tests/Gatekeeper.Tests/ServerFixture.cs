/*
 * Hosts the application in memory and gives the tests signed-in API clients plus helpers that
 * create users, events and attendees. Every client is new, so each sign-in keeps its own session.
 * Random name suffixes stop tests that share the one instance from colliding.
 */
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Gatekeeper.Tests;

/// <summary>The stand-in server hosted in the test, with helpers that sign in and set up an event.</summary>
public sealed class ServerFixture : WebApplicationFactory<Program>
{
    public const string AdminPassword = "admin-password";

    public GatekeeperApiClient Client() => new(CreateClient());

    public async Task<GatekeeperApiClient> AdminAsync()
    {
        var api = Client();
        await api.LoginAsync("admin", AdminPassword, null);
        return api;
    }

    /// <summary>A user of the given role, signed in on a client of their own.</summary>
    public async Task<(GatekeeperApiClient Api, UserDto User)> UserAsync(GatekeeperApiClient admin, StaffRole role,
        IReadOnlyList<string>? countries = null, IReadOnlyList<Guid>? events = null, IReadOnlyList<Guid>? printers = null)
    {
        // Ten hex characters of a new GUID make the user name unique across tests that share the
        // server.
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        // Countries default to an empty list, while events and printers pass through unchanged,
        // null included.
        var user = await admin.CreateUserAsync(new CreateUserRequest(name, "Test " + role, "password-1", role, countries ?? [],
            events, printers, MfaRequired: false));
        var api = Client();
        await api.LoginAsync(name, "password-1", null);
        return (api, user);
    }

    public static async Task<Setup> EventAsync(GatekeeperApiClient api)
    {
        // Each event gets a unique name, runs from now to two days later, and comes with one
        // "Delegate" role and one gate.
        var ev = await api.CreateEventAsync(new CreateEventRequest("Expo " + Guid.NewGuid().ToString("N")[..6],
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(2)));
        var role = await api.CreateRoleAsync(ev.Id, new NameRequest("Delegate"));
        var gate = await api.CreateGateAsync(ev.Id, new GateRequest("North", "Hall A"));
        return new(ev, role, gate);
    }

    public static Task<AttendeeDto> PersonAsync(GatekeeperApiClient api, Setup s, string first, string last, string country = "SI") =>
        api.CreateAttendeeAsync(s.Event.Id, new AttendeeRequest(first, last, country, s.Role.Id, "Org", "X-" + last));

    public sealed record Setup(EventDto Event, RoleDto Role, GateDto Gate);
}

/// <summary>
/// Ties the "server" collection name to the fixture so xUnit creates a single shared instance.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
