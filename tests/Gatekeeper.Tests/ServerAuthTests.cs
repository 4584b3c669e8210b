/*
 * Tests sign-in and administration on the server. server.Client() gives a new client that is not
 * signed in, and server.CreateClient() gives raw HTTP for calls the typed client does not wrap,
 * such as reusing a refresh token. The tests cover password lockout, authenticator setup and
 * codes, device enrolment and device-bound sign-in, and refresh rotation with sign-out. They also
 * check who may manage users, events, roles, gates and printers. StatusOf turns an expected API
 * failure into its status code.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Security;

namespace Gatekeeper.Tests;

[Collection("server")]
public class ServerAuthTests(ServerFixture server)
{
    /// <summary>
    /// The test fails unless the call throws GatekeeperApiException; the helper returns that
    /// exception's HTTP status.
    /// </summary>
    private static async Task<int> StatusOf(Func<Task> call) =>
        (await Assert.ThrowsAsync<GatekeeperApiException>(call)).StatusCode;

    [Fact]
    public async Task Seeded_admin_signs_in_and_reads_itself()
    {
        var api = server.Client();
        var login = await api.LoginAsync("admin", ServerFixture.AdminPassword, null);
        Assert.True(api.IsSignedIn);
        Assert.False(login.MfaSetupRequired);
        Assert.Equal(StaffRole.Admin, api.CurrentUser!.Role);
        var me = await api.GetMeAsync();
        Assert.Equal(("admin", StaffRole.Admin), (me.Username, me.Role));
        // A client that never signed in gets 401.
        Assert.Equal(401, await StatusOf(() => server.Client().GetEventsAsync()));
    }

    [Fact]
    public async Task Wrong_password_and_unknown_user_are_refused()
    {
        // A wrong password and an unknown user both get 401, so the response does not reveal which
        // one failed.
        Assert.Equal(401, await StatusOf(() => server.Client().LoginAsync("admin", "nope-nope", null)));
        Assert.Equal(401, await StatusOf(() => server.Client().LoginAsync("nobody", "whatever1", null)));
    }

    [Fact]
    public async Task Five_failures_lock_the_account()
    {
        var admin = await server.AdminAsync();
        var (_, user) = await server.UserAsync(admin, StaffRole.EventManager);
        // The first four failures return 401 and the fifth returns 423. After that the account
        // refuses even its correct password until an admin resets it.
        for (int i = 0; i < 4; i++)
            Assert.Equal(401, await StatusOf(() => server.Client().LoginAsync(user.Username, "wrong-pass", null)));
        Assert.Equal(423, await StatusOf(() => server.Client().LoginAsync(user.Username, "wrong-pass", null)));
        Assert.Equal(423, await StatusOf(() => server.Client().LoginAsync(user.Username, "password-1", null)));
        await admin.ResetUserPasswordAsync(user.Id, new ResetPasswordRequest("password-2", false));
        await server.Client().LoginAsync(user.Username, "password-2", null);
    }

    [Fact]
    public async Task Authenticator_setup_enable_and_sign_in_with_a_code()
    {
        var admin = await server.AdminAsync();
        var user = await admin.CreateUserAsync(new CreateUserRequest("mfa" + Guid.NewGuid().ToString("N")[..8], "Mia", "password-1",
            StaffRole.EventManager, []));
        // A new EventManager account requires an authenticator by default.
        Assert.True(user.MfaRequired);

        var api = server.Client();
        // Password sign-in succeeds but flags that setup is needed, and other calls return 403
        // until the authenticator is enabled.
        Assert.True((await api.LoginAsync(user.Username, "password-1", null)).MfaSetupRequired);
        Assert.Equal(403, await StatusOf(() => api.GetEventsAsync()));
        var setup = await api.MfaSetupAsync();
        Assert.True(Base32.TryDecode(setup.SecretBase32, out var secret));
        Assert.Contains(setup.SecretBase32, setup.OtpAuthUri);
        // This sends a code that cannot be the current one: 111111 if the current code is 000000,
        // otherwise 000000.
        Assert.Equal(400, await StatusOf(() => api.MfaEnableAsync("000000" == Code(secret) ? "111111" : "000000")));
        Assert.True((await api.MfaEnableAsync(Code(secret))).MfaEnabled);

        // Once the authenticator is enabled, a password alone gets 401 with mfa_required in the
        // body.
        var without = await Assert.ThrowsAsync<GatekeeperApiException>(() => server.Client().LoginAsync(user.Username, "password-1", null));
        Assert.Equal(401, without.StatusCode);
        Assert.Contains("mfa_required", without.Body);
        var signedIn = server.Client();
        Assert.False((await signedIn.LoginAsync(user.Username, "password-1", Code(secret))).MfaSetupRequired);
        // No events are assigned to this user, so the list is empty.
        Assert.Empty(await signedIn.GetEventsAsync());
    }

    /// <summary>
    /// Computes the current TOTP code from the Unix time in seconds.
    /// </summary>
    private static string Code(byte[] secret) => Totp.Code(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    [Fact]
    public async Task Enrolled_device_signs_in_with_its_key_and_not_with_another()
    {
        var admin = server.Client();
        var login = await admin.LoginAsync("admin", ServerFixture.AdminPassword, null);
        var s = await ServerFixture.EventAsync(admin);
        var http = server.CreateClient();
        // The enrolment code is requested over raw HTTP using the admin's bearer token.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        var res = await http.PostAsJsonAsync("/enrolment-codes", new EnrolmentCodeRequest("Desk 1", DeviceMode.Desk, s.Event.Id, null), GatekeeperApiClient.Json);
        var code = (await res.Content.ReadFromJsonAsync<EnrolmentCodeResponse>(GatekeeperApiClient.Json))!;

        var (pub, priv) = DeviceIdentity.Generate();
        var enrolled = await server.Client().EnrolDeviceAsync(code.Code, pub, "1.0");
        Assert.Equal("Desk 1", enrolled.DeviceName);
        // An enrolment code works only once; reusing it returns 400.
        Assert.Equal(400, await StatusOf(() => server.Client().EnrolDeviceAsync(code.Code, pub, "1.0")));

        var (_, desk) = await server.UserAsync(admin, StaffRole.Admin);
        await admin.UpdateUserAsync(desk.Id, new UpdateUserRequest(desk.DisplayName, StaffRole.RegistrationDesk, UserStatus.Active, []));
        // A RegistrationDesk user gets 403 with a password alone, and also with a device id signed
        // by a key other than the enrolled one.
        Assert.Equal(403, await StatusOf(() => server.Client().LoginAsync(desk.Username, "password-1", null)));
        var other = DeviceIdentity.Generate().PrivateKey;
        Assert.Equal(403, await StatusOf(() => server.Client().LoginWithDeviceAsync(desk.Username, "password-1", null, enrolled.DeviceId, other, "1.0")));

        var api = server.Client();
        // The enrolled key signs in. The device then records the app version sent at sign-in, has
        // no gate, and sees only the event named by the enrolment code.
        await api.LoginWithDeviceAsync(desk.Username, "password-1", null, enrolled.DeviceId, priv, "1.1");
        Assert.Equal(enrolled.DeviceId, (await api.GetMeAsync()).DeviceId);
        Assert.Equal(("1.1", (Guid?)null), ((await api.GetMyDeviceAsync()).AppVersion, (await api.GetMyDeviceAsync()).GateId));
        Assert.Equal(s.Event.Id, Assert.Single(await api.GetEventsAsync()).Id);
    }

    [Fact]
    public async Task Refresh_rotates_and_sign_out_revokes()
    {
        var api = await server.AdminAsync();
        var first = api.RefreshToken;
        var refreshed = await api.RefreshAsync();
        // Refresh issues a new refresh token, and the session keeps working.
        Assert.NotEqual(first, refreshed.RefreshToken);
        await api.GetEventsAsync();

        var old = server.Client();
        await old.LoginAsync("admin", ServerFixture.AdminPassword, null);
        var stolen = old.RefreshToken!;
        // After sign-out its refresh token is refused, and so is the first token, already used up
        // by the rotation above.
        await old.SignOutAsync();
        Assert.False(old.IsSignedIn);
        var replay = server.CreateClient();
        var res = await replay.PostAsJsonAsync("/auth/refresh", new RefreshRequest(stolen), GatekeeperApiClient.Json);
        Assert.Equal(401, (int)res.StatusCode);
        var reused = await replay.PostAsJsonAsync("/auth/refresh", new RefreshRequest(first!), GatekeeperApiClient.Json);
        Assert.Equal(401, (int)reused.StatusCode);
    }

    [Fact]
    public async Task Users_are_created_listed_updated_and_reset()
    {
        var admin = await server.AdminAsync();
        var name = "dana" + Guid.NewGuid().ToString("N")[..6];
        // A username and password that are too short are rejected in one message. A repeated
        // username returns 409.
        var bad = await Assert.ThrowsAsync<GatekeeperApiException>(() => admin.CreateUserAsync(new CreateUserRequest("ab", "Dana", "short", StaffRole.GateStaff, [])));
        Assert.Contains("username/password", bad.Body);
        var user = await admin.CreateUserAsync(new CreateUserRequest(name, "Dana", "password-1", StaffRole.GateStaff, ["SI"]));
        Assert.Equal(409, await StatusOf(() => admin.CreateUserAsync(new CreateUserRequest(name, "Dana", "password-1", StaffRole.GateStaff, []))));
        Assert.Contains(await admin.GetUsersAsync(), u => u.Id == user.Id);

        var events = new[] { Guid.NewGuid() };
        var updated = await admin.UpdateUserAsync(user.Id, new UpdateUserRequest("Dana K", StaffRole.GateStaff, UserStatus.Active, ["SI", "HR"], events));
        Assert.Equal(("Dana K", 2, true), (updated.DisplayName, updated.AssignedCountries.Count, updated.MfaRequired));
        // Null countries and missing events keep what was assigned, while MfaRequired false and
        // Disabled take effect. The disabled user then gets 403 at sign-in.
        var kept = await admin.UpdateUserAsync(user.Id, new UpdateUserRequest("Dana K", StaffRole.GateStaff, UserStatus.Disabled, null!, MfaRequired: false));
        Assert.Equal((events[0], 2, false), (Assert.Single(kept.AssignedEventIds!), kept.AssignedCountries.Count, kept.MfaRequired));
        Assert.Equal(403, await StatusOf(() => server.Client().LoginAsync(name, "password-1", null)));

        var (manager, _) = await server.UserAsync(admin, StaffRole.EventManager);
        // A manager can neither create an Admin nor reset the admin's password.
        Assert.Equal(403, await StatusOf(() => manager.CreateUserAsync(new CreateUserRequest(name + "x", "X", "password-1", StaffRole.Admin, []))));
        var adminId = (await admin.GetMeAsync()).Id;
        Assert.Equal(403, await StatusOf(() => manager.ResetUserPasswordAsync(adminId, new ResetPasswordRequest("password-9", false))));
    }

    [Fact]
    public async Task Events_are_created_with_a_key_and_take_an_admission_mode()
    {
        var admin = await server.AdminAsync();
        var (manager, _) = await server.UserAsync(admin, StaffRole.EventManager);
        var s = await ServerFixture.EventAsync(manager);
        // The event key decodes to 32 bytes and admission defaults to ConfirmIdentity. The
        // creating manager sees the event, and another manager gets 403.
        Assert.Equal(32, Convert.FromBase64String(s.Event.QrPublicKeyBase64).Length);
        Assert.Equal(AdmissionMode.ConfirmIdentity, s.Event.AdmissionMode);
        Assert.Equal(s.Event.Id, Assert.Single(await manager.GetEventsAsync()).Id);
        Assert.Contains(await admin.GetEventsAsync(), e => e.Id == s.Event.Id);

        await manager.UpdateEventAdmissionAsync(s.Event.Id, new EventAdmissionRequest(AdmissionMode.Automatic));
        Assert.Equal(AdmissionMode.Automatic, (await admin.GetEventAsync(s.Event.Id)).AdmissionMode);
        var (other, _) = await server.UserAsync(admin, StaffRole.EventManager);
        Assert.Equal(403, await StatusOf(() => other.GetEventAsync(s.Event.Id)));
        // A blank name is rejected, and the body names the event field.
        var invalid = await Assert.ThrowsAsync<GatekeeperApiException>(() => admin.CreateEventAsync(new CreateEventRequest(" ", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)));
        Assert.Contains("\"event\"", invalid.Body);
    }

    [Fact]
    public async Task Roles_gates_and_printers_are_added_renamed_and_deleted()
    {
        var admin = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(admin);
        var id = s.Event.Id;

        // Renaming also sets the sort order. A role used by an attendee cannot be deleted (409),
        // but an unused one can.
        await admin.UpdateRoleAsync(id, s.Role.Id, new NameRequest("Speaker", 2));
        Assert.Equal(("Speaker", 2), (Assert.Single(await admin.GetRolesAsync(id)).Name, (await admin.GetRolesAsync(id))[0].SortOrder));
        await ServerFixture.PersonAsync(admin, s, "Ana", "Novak");
        Assert.Equal(409, await StatusOf(() => admin.DeleteRoleAsync(id, s.Role.Id)));
        var spare = await admin.CreateRoleAsync(id, new NameRequest("Press"));
        await admin.DeleteRoleAsync(id, spare.Id);
        Assert.Single(await admin.GetRolesAsync(id));

        // A new gate defaults to the In direction.
        Assert.Equal(ScanDirection.In, s.Gate.Direction);
        var gate = await admin.UpdateGateAsync(id, s.Gate.Id, new GateRequest("South", "Hall B", ScanDirection.Out));
        Assert.Equal(("South", ScanDirection.Out), (gate.Name, gate.Direction));
        await admin.DeleteGateAsync(id, gate.Id);
        Assert.Empty(await admin.GetGatesAsync(id));

        var printer = await admin.CreatePrinterAsync(id, new PrinterRequest("Desk", "Zebra ZC300", "Lobby", false));
        await admin.UpdatePrinterAsync(id, printer.Id, new PrinterRequest("Desk A", "Zebra ZC300", "Lobby", false));
        Assert.Equal("Desk A", Assert.Single(await admin.GetPrintersAsync(id)).Name);
        await admin.DeletePrinterAsync(id, printer.Id);
        Assert.Empty(await admin.GetPrintersAsync(id));
        // Deleting a printer that is already gone returns 404.
        Assert.Equal(404, await StatusOf(() => admin.DeletePrinterAsync(id, printer.Id)));
    }

    [Fact]
    public async Task My_printer_is_the_assigned_one_else_the_default_else_none()
    {
        var admin = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(admin);
        var id = s.Event.Id;
        // With no printers, GetMyPrinterAsync returns null.
        Assert.Null(await admin.GetMyPrinterAsync(id));
        var first = await admin.CreatePrinterAsync(id, new PrinterRequest("One", "P1", "", true));
        var second = await admin.CreatePrinterAsync(id, new PrinterRequest("Two", "P2", "", true));
        // Creating a second default clears the first printer's default flag. With no assignment,
        // the user gets the default.
        Assert.False((await admin.GetPrintersAsync(id)).Single(p => p.Id == first.Id).IsDefault);
        Assert.Equal(second.Id, (await admin.GetMyPrinterAsync(id))!.Id);
        var (staff, _) = await server.UserAsync(admin, StaffRole.GateStaff, events: [id], printers: [first.Id]);
        // A printer assigned to the user wins over the default.
        Assert.Equal(first.Id, (await staff.GetMyPrinterAsync(id))!.Id);
    }
}
