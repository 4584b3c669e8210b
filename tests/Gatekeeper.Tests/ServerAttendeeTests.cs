/*
 * Drives the server through GatekeeperApiClient for attendees and everything that depends on them.
 * Each test creates its own event, with a role and a gate, and adds people through ServerFixture,
 * so tests share the running server but no data. Scans reach the server as upload items built by
 * Item, each carrying the device's own admission decision. The server answers each item with its
 * own result, new state and duplicate flag. Sync responses are applied to an OfflineGate to show
 * that reissues, deletions and mode changes reach the gate.
 */
using System.IO.Compression;
using System.Text;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Security;

namespace Gatekeeper.Tests;

/// <summary>
/// xUnit gives every class in the server collection the same ServerFixture instance and runs those
/// classes one after another.
/// </summary>
[Collection("server")]
public class ServerAttendeeTests(ServerFixture server)
{
    /// <summary>
    /// Each call takes a new scan id and, unless one is given, a new device id. Sending the same
    /// item object again is what the server reports as a duplicate.
    /// </summary>
    private static ScanUploadItem Item(string payload, ScanDirection dir, DateTimeOffset at, Guid? gate = null, bool admitted = true,
        bool isOverride = false, Guid? device = null) =>
        new(Guid.NewGuid(), payload, dir, at, 0, device ?? Guid.NewGuid(), gate, admitted, isOverride, null);

    [Fact]
    public async Task Attendees_are_created_filtered_updated_and_deleted()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat", "HR");
        Assert.True(BadgeCode.IsValid(ana.BadgeCode));
        // A new attendee starts at badge version 1, NotPrinted, with a badge code that passes
        // BadgeCode.IsValid.
        Assert.Equal((1, BadgeStatus.NotPrinted, "Delegate"), (ana.BadgeVersion, ana.BadgeStatus, ana.RoleName));

        Assert.Equal(2, (await api.GetAttendeesAsync(s.Event.Id, new())).Total);
        // The country filter ignores case: hr finds the one HR attendee.
        Assert.Equal("Ivo", Assert.Single((await api.GetAttendeesAsync(s.Event.Id, new(Country: "hr"))).Items).FirstName);
        Assert.Equal("Ana", Assert.Single((await api.GetAttendeesAsync(s.Event.Id, new(Search: ana.BadgeCode))).Items).FirstName);
        Assert.Equal("Ana", Assert.Single((await api.GetAttendeesAsync(s.Event.Id, new(Search: "X-Nov"))).Items).FirstName);
        Assert.Equal(2, (await api.GetAttendeesAsync(s.Event.Id, new(RoleId: s.Role.Id, BadgeStatus: BadgeStatus.NotPrinted, State: AttendeeState.None))).Total);
        // With one row per page, page two holds Ana, while Total still counts both matches.
        var page = await api.GetAttendeesAsync(s.Event.Id, new(Page: 2, PageSize: 1));
        Assert.Equal(("Ana", 2), (Assert.Single(page.Items).FirstName, page.Total));

        // A lowercase country code comes back in upper case.
        var updated = await api.UpdateAttendeeAsync(s.Event.Id, ana.Id, new AttendeeRequest("Ana", "Kovač", "at", s.Role.Id));
        Assert.Equal(("Kovač", "AT"), (updated.LastName, updated.CountryCode));
        // The empty first name, unknown country and random role id are all reported together in
        // one error body.
        var invalid = await Assert.ThrowsAsync<GatekeeperApiException>(() => api.CreateAttendeeAsync(s.Event.Id, new AttendeeRequest("", "X", "ZZ", Guid.NewGuid())));
        Assert.Contains("first and last", invalid.Body);
        Assert.Contains("countryCode", invalid.Body);
        Assert.Contains("roleId", invalid.Body);

        await api.DeleteAttendeeAsync(s.Event.Id, ana.Id);
        Assert.Equal(1, (await api.GetAttendeesAsync(s.Event.Id, new())).Total);
        // A deleted attendee drops out of the list, and reading it returns 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<GatekeeperApiException>(() => api.GetAttendeeAsync(s.Event.Id, ana.Id))).StatusCode);
    }

    [Fact]
    public async Task Country_restricted_staff_see_and_add_only_their_countries()
    {
        var admin = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(admin);
        await ServerFixture.PersonAsync(admin, s, "Ana", "Novak");
        await ServerFixture.PersonAsync(admin, s, "Ivo", "Horvat", "HR");
        // Staff limited to HR see only the HR attendee. Adding someone with PersonAsync's default
        // country is refused as outside their countries, while an HR attendee is accepted.
        var (staff, _) = await server.UserAsync(admin, StaffRole.EventManager, countries: ["HR"], events: [s.Event.Id]);
        Assert.Equal("Ivo", Assert.Single((await staff.GetAttendeesAsync(s.Event.Id, new())).Items).FirstName);
        var outside = await Assert.ThrowsAsync<GatekeeperApiException>(() => ServerFixture.PersonAsync(staff, s, "Eva", "Kos"));
        Assert.Contains("outside", outside.Body);
        await ServerFixture.PersonAsync(staff, s, "Eva", "Kos", "HR");
    }

    [Fact]
    public async Task Badge_token_verifies_and_a_reissue_retires_the_old_one_at_the_gate()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        var token = await api.GetBadgeTokenAsync(s.Event.Id, ana.Id);
        Assert.True(BadgeToken.TryParse(token.Payload, out var parsed));
        // The token parses and verifies against the event's published public key.
        Assert.True(BadgeSigner.Verify(parsed!, Convert.FromBase64String(s.Event.QrPublicKeyBase64)));

        // The reissue moves the badge to version 2. A gate synced afterwards rejects both the old
        // signed token and the old printed code as Revoked, and accepts the new payload.
        var fresh = await api.ReissueBadgeAsync(s.Event.Id, ana.Id, new ReissueRequest(ReissueReason.Lost, "lost at lunch"));
        Assert.Equal(2, fresh.BadgeVersion);
        var gate = new OfflineGate(s.Event.Id, Guid.NewGuid());
        gate.ApplySync(await api.SyncAsync(s.Event.Id, null));
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(ScanResult.Revoked, gate.Evaluate(token.Payload, ScanDirection.In, now).Result);
        Assert.Equal(ScanResult.Revoked, gate.Evaluate(ana.BadgeCode!, ScanDirection.In, now).Result);
        Assert.Equal(ScanResult.Ok, gate.Evaluate(fresh.Payload, ScanDirection.In, now).Result);
        // The server gives the old token the same Revoked verdict and does not admit it.
        var upload = await api.UploadScansAsync(s.Event.Id, new([Item(token.Payload, ScanDirection.In, now)]));
        Assert.Equal((ScanResult.Revoked, false), (upload.Results[0].Result, upload.Results[0].Admitted));
    }

    [Fact]
    public async Task Handover_print_and_history_newest_first()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        Assert.Equal(BadgeStatus.Printed, (await api.MarkBadgePrintedAsync(s.Event.Id, ana.Id)).BadgeStatus);
        var handed = await api.HandOverBadgeAsync(s.Event.Id, ana.Id, new HandoverRequest(true, "passport", null));
        Assert.Equal(BadgeStatus.HandedOver, handed.BadgeStatus);
        var token = await api.GetBadgeTokenAsync(s.Event.Id, ana.Id);
        // The scan is stamped one second ahead so it sorts after the handover in the newest-first
        // history.
        await api.UploadScansAsync(s.Event.Id, new([Item(token.Payload, ScanDirection.In, DateTimeOffset.UtcNow.AddSeconds(1), s.Gate.Id)]));

        var history = await api.GetHistoryAsync(s.Event.Id, ana.Id);
        // The scan's detail is the fixture gate's name, and the handover is credited to the
        // signed-in admin.
        Assert.Equal(["Scan", "Handed over", "Printed", "Registered"], history.Select(h => h.Kind));
        Assert.Equal("admin", history[1].By);
        Assert.Equal("North", history[0].Detail);
    }

    [Fact]
    public async Task Photos_round_trip_and_a_zip_is_matched_by_name_or_photo_column()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        // Ivo has a stored PhotoPath but no photo yet, so only the zip import can fill it.
        var ivo = await api.CreateAttendeeAsync(s.Event.Id, new AttendeeRequest("Ivo", "Horvat", "HR", s.Role.Id, PhotoPath: "ivo-42.png"));
        Assert.Null(await api.GetAttendeePhotoAsync(s.Event.Id, ana.Id));
        var withPhoto = await api.UploadPhotoAsync(s.Event.Id, ana.Id, "ana.jpg", new MemoryStream([1, 2, 3]));
        Assert.Equal("ana.jpg", withPhoto.PhotoPath);
        Assert.Equal([1, 2, 3], await api.GetAttendeePhotoAsync(s.Event.Id, ana.Id));

        using var zip = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which is when the zip's
        // directory gets written. Position is then rewound before the upload.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, b) in new[] { ("Novak Ana.jpg", (byte)7), ("ivo-42.png", (byte)8), ("Someone Else.jpg", (byte)9) })
                using (var e = archive.CreateEntry(name).Open()) e.WriteByte(b);
        zip.Position = 0;
        var result = await api.UploadPhotosZipAsync(s.Event.Id, "photos.zip", zip);
        // One entry matches by last name then first name, one matches the stored photo path, and
        // the third is returned as unmatched. Each matched photo is that entry's single byte.
        Assert.Equal(2, result.Matched);
        Assert.Equal(["Someone Else.jpg"], result.Unmatched);
        Assert.Equal([7], await api.GetAttendeePhotoAsync(s.Event.Id, ana.Id));
        Assert.Equal([8], await api.GetAttendeePhotoAsync(s.Event.Id, ivo.Id));
    }

    [Fact]
    public async Task Attendee_export_holds_the_filtered_rows()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat", "HR");
        // The HR filter also applies to the export: the CSV holds a header line and one row.
        var lines = Encoding.UTF8.GetString(await api.ExportAttendeesAsync(s.Event.Id, new(Country: "HR"), "csv")).Trim().Split('\n');
        Assert.StartsWith("first_name,last_name,country_code,role", lines[0]);
        Assert.StartsWith("Ivo,Horvat,HR,Delegate", Assert.Single(lines[1..]));
        var xlsx = await api.ExportAttendeesAsync(s.Event.Id, new(), "xlsx");
        // An xlsx file is a zip package, so its first two bytes are PK.
        Assert.Equal("PK"u8.ToArray(), xlsx[..2]);
    }

    [Fact]
    public async Task Scan_upload_admits_denies_overrides_and_answers_duplicates()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        var ivo = await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat");
        var token = (await api.GetBadgeTokenAsync(s.Event.Id, ana.Id)).Payload;
        var now = DateTimeOffset.UtcNow;
        var device = Guid.NewGuid();
        var first = Item(token, ScanDirection.In, now, s.Gate.Id, device: device);
        // The device refused Ivo. The server still finds his code valid (Ok) but records no
        // admission and leaves his state at None.
        var refused = Item(ivo.BadgeCode!, ScanDirection.In, now, admitted: false);
        var forged = Item(BadgeSigner.Sign(ana.Id, 1, s.Event.Id, BadgeSigner.GenerateKeyPair().PrivateKey).ToString(), ScanDirection.In, now);
        // This is the same token from another device 4 seconds later, flagged as an override. The
        // server labels it Replay but honours the admission and moves the state to Out.
        var replay = Item(token, ScanDirection.Out, now.AddSeconds(4), isOverride: true);
        var results = (await api.UploadScansAsync(s.Event.Id, new([first, refused, forged, replay]))).Results;

        Assert.Equal((ScanResult.Ok, true, AttendeeState.In), (results[0].Result, results[0].Admitted, results[0].NewState));
        Assert.Equal((ScanResult.Ok, false, AttendeeState.None), (results[1].Result, results[1].Admitted, results[1].NewState));
        Assert.Equal((ScanResult.InvalidSignature, false, null), (results[2].Result, results[2].Admitted, results[2].Attendee));
        Assert.Equal((ScanResult.Replay, true, AttendeeState.Out), (results[3].Result, results[3].Admitted, results[3].NewState));

        // Sending the first item again by its id is answered as Duplicate and not stored, so the
        // scan total stays at 4.
        var again = (await api.UploadScansAsync(s.Event.Id, new([first]))).Results[0];
        Assert.True(again.Duplicate);
        Assert.Equal(4, (await api.GetScansAsync(s.Event.Id, null, null, null, null, 1, 50)).Total);
        Assert.Equal(AttendeeState.Out, (await api.GetAttendeeAsync(s.Event.Id, ana.Id)).CurrentState);
    }

    [Fact]
    public async Task Scan_list_filters_by_gate_direction_outcome_and_search_and_counts_by_gate()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var south = await api.CreateGateAsync(s.Event.Id, new GateRequest("South", ""));
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        var ivo = await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat");
        var t = DateTimeOffset.UtcNow;
        // Four scans a minute apart across two gates; only the last one was refused by the device.
        await api.UploadScansAsync(s.Event.Id, new([
            Item(ana.BadgeCode!, ScanDirection.In, t, s.Gate.Id),
            Item(ana.BadgeCode!, ScanDirection.In, t.AddMinutes(1), s.Gate.Id),
            Item(ivo.BadgeCode!, ScanDirection.Out, t.AddMinutes(2), south.Id),
            Item(ivo.BadgeCode!, ScanDirection.In, t.AddMinutes(3), south.Id, admitted: false),
        ]));
        async Task<List<ScanLogDto>> Scans(string? search = null, Guid? gate = null, ScanDirection? dir = null, string? outcome = null) =>
            [.. (await api.GetScansAsync(s.Event.Id, search, gate, dir, outcome, 1, 50)).Items];

        var all = await Scans();
        // The scan list is newest first.
        Assert.Equal([t.AddMinutes(3), t.AddMinutes(2), t.AddMinutes(1), t], all.Select(x => x.ScannedAt));
        Assert.Equal(("Ivo Horvat", "South", "admin"), (all[0].AttendeeName, all[0].GateName, all[0].StaffUsername));
        Assert.Equal(2, (await Scans(gate: south.Id)).Count);
        Assert.Single(await Scans(dir: ScanDirection.Out));
        // The outcome filter splits the four scans: the first Ana scan is Admitted, the refused
        // one is Denied, and the other two are Warning.
        Assert.Equal(t, Assert.Single(await Scans(outcome: "Admitted")).ScannedAt);
        Assert.Equal(2, (await Scans(outcome: "Warning")).Count);
        Assert.Equal(t.AddMinutes(3), Assert.Single(await Scans(outcome: "Denied")).ScannedAt);
        Assert.Equal(2, (await Scans(search: "novak")).Count);
        // Search also accepts the badge code in its spaced display form.
        Assert.Equal(2, (await Scans(search: Fmt(ivo.BadgeCode!))).Count);

        var byGate = await api.GetGateActivityAsync(s.Event.Id);
        var north = byGate.Single(g => g.GateId == s.Gate.Id);
        // The refused In at South counts as Denied, not In. North's last scan is its second one,
        // at t plus one minute.
        Assert.Equal((2, 0, 0, t.AddMinutes(1)), (north.In, north.Out, north.Denied, north.LastScanAt));
        var southRow = byGate.Single(g => g.GateId == south.Id);
        Assert.Equal((0, 1, 1), (southRow.In, southRow.Out, southRow.Denied));
        var csv = Encoding.UTF8.GetString(await api.ExportScansCsvAsync(s.Event.Id)).Trim().Split('\n');
        // The CSV has a header plus one line per scan.
        Assert.Equal(5, csv.Length);
    }

    /// <summary>
    /// This splits the first 15 characters into five groups of three, so 123456789012345 becomes
    /// 123 456 789 012 345. A shorter code throws.
    /// </summary>
    private static string Fmt(string code) => string.Join(' ', Enumerable.Range(0, 5).Select(i => code.Substring(i * 3, 3)));

    [Fact]
    public async Task Attendance_counts_everyone_matching_and_pages_the_roster()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        var ivo = await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat");
        await ServerFixture.PersonAsync(api, s, "Eva", "Kos", "HR");
        var t = DateTimeOffset.UtcNow;
        await api.UploadScansAsync(s.Event.Id, new([Item(ana.BadgeCode!, ScanDirection.In, t), Item(ivo.BadgeCode!, ScanDirection.Out, t)]));
        await api.HandOverBadgeAsync(s.Event.Id, ana.Id, new HandoverRequest(true, null, null));

        // The counts cover all three matching attendees even though the page holds only two rows,
        // and Total stays at 3.
        var att = await api.GetAttendanceAsync(s.Event.Id, new(PageSize: 2));
        Assert.Equal(new AttendanceCounts(3, 1, 1, 1), att.Counts);
        Assert.Equal((2, 3), (att.Rows.Items.Count, att.Rows.Total));
        var row = (await api.GetAttendanceAsync(s.Event.Id, new(Search: "Novak"))).Rows.Items.Single();
        Assert.Equal(ScanDirection.In, row.LastScan.Direction);
        Assert.NotNull(row.HandedOverAt);
        // Only Eva matches, and she has no scan and no handover, so the counts are 1, 0, 0, 1.
        Assert.Equal(new AttendanceCounts(1, 0, 0, 1), (await api.GetAttendanceAsync(s.Event.Id, new(Country: "HR"))).Counts);
    }

    [Fact]
    public async Task Sync_is_full_first_then_incremental_with_deletions()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        var ivo = await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat");
        // A null cursor asks for a full snapshot with the event key and every attendee.
        var full = await api.SyncAsync(s.Event.Id, null);
        Assert.True(full.Full);
        Assert.Equal(s.Event.QrPublicKeyBase64, full.QrPublicKeyBase64);
        Assert.Equal(2, full.Attendees.Count);
        Assert.Equal(ana.BadgeCode, full.Attendees.Single(a => a.Id == ana.Id).BadgeCode);

        // The short delay makes sure the changes below are stamped after the full snapshot's
        // cursor.
        await Task.Delay(5);
        await api.DeleteAttendeeAsync(s.Event.Id, ivo.Id);
        await api.ReissueBadgeAsync(s.Event.Id, ana.Id, new ReissueRequest(ReissueReason.Damaged, null));
        await api.UpdateEventAdmissionAsync(s.Event.Id, new(AdmissionMode.Automatic));
        // Syncing from the cursor returns only the changes: the new admission mode, a deletion
        // marker for Ivo, and Ana's old code in her retired list.
        var delta = await api.SyncAsync(s.Event.Id, full.Cursor, 3, "2.0");
        Assert.False(delta.Full);
        Assert.Equal(AdmissionMode.Automatic, delta.AdmissionMode);
        Assert.True(delta.Attendees.Single(a => a.Id == ivo.Id).Deleted);
        Assert.Equal([ana.BadgeCode], delta.Attendees.Single(a => a.Id == ana.Id).RetiredBadgeCodes);

        var gate = new OfflineGate(s.Event.Id, Guid.NewGuid());
        gate.ApplySync(full);
        // Applying the full snapshot and then the delta leaves only Ana on the gate.
        gate.ApplySync(delta);
        Assert.Equal(1, gate.AttendeeCount);
    }
}
