/*
 * Tests the offline side of gate scanning without a server. GateFixture builds a signed event
 * snapshot of two attendees and keeps the key pair behind it. Each test loads that snapshot into
 * an OfflineGate with ApplySync, then calls Evaluate to preview a scan or Scan to record one.
 * Stores puts an encrypted cache file in its own temporary directory and can reopen it, so a test
 * can stand for a restart or for several devices sharing one cache.
 */
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Security;

namespace Gatekeeper.Tests;

/// <summary>An event snapshot with two attendees, as the server's sync sends it.</summary>
internal sealed class GateFixture
{
    public readonly Guid EventId = Guid.NewGuid();
    /// <summary>
    /// The private half signs every token that Token makes. The public half goes base64-encoded
    /// into each Sync response, so a gate loaded from that response accepts only tokens made here.
    /// </summary>
    public readonly (byte[] Public, byte[] Private) Keys = BadgeSigner.GenerateKeyPair();
    public readonly SyncAttendee Ana, Ben;
    /// <summary>
    /// This fixed instant fills both timestamps of the sync response, and scan times are offsets
    /// from it. The restart test expects the gate's Cursor to equal it.
    /// </summary>
    public readonly DateTimeOffset Now = new(2026, 6, 1, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// This code is listed as retired for Ana, so scanning it gives Revoked rather than
    /// UnknownBadge.
    /// </summary>
    public readonly string OldCode = BadgeCode.New();

    public GateFixture()
    {
        // Ana is at badge version 2, so a token signed at version 1 still verifies but is stale.
        // Ben stays at version 1 and has no retired codes.
        Ana = Person("Ana", 2, [OldCode]);
        Ben = Person("Ben", 1, null);
    }

    /// <summary>
    /// Only the name, badge version and retired codes vary. Every attendee starts Printed, in state
    /// None, with a newly generated badge code.
    /// </summary>
    private static SyncAttendee Person(string name, int version, IReadOnlyList<string>? retired) =>
        new(Guid.NewGuid(), name, "Lee", "Org", "SI", "Delegate", null, version, BadgeStatus.Printed,
            AttendeeState.None, null, false, DateTimeOffset.UtcNow, BadgeCode.New(), retired);

    /// <summary>
    /// An empty people array means both fixture attendees. Passing any attendees replaces that
    /// list, which is how a test sends a single deletion.
    /// </summary>
    public SyncResponse Sync(AdmissionMode mode = AdmissionMode.ConfirmIdentity, params SyncAttendee[] people) =>
        new(EventId, Convert.ToBase64String(Keys.Public), Now, Now, people.Length == 0 ? [Ana, Ben] : people, true, mode);

    /// <summary>
    /// The version defaults to the attendee's current one. An older version gives a token that is
    /// validly signed for this event, but the gate treats it as revoked.
    /// </summary>
    public string Token(SyncAttendee a, int? version = null) =>
        BadgeSigner.Sign(a.Id, version ?? a.BadgeVersion, EventId, Keys.Private).ToString();

    /// <summary>
    /// The gate is built without a store, for a random device unless one is given, and already
    /// holds the default snapshot.
    /// </summary>
    public OfflineGate Gate(Guid? device = null)
    {
        var gate = new OfflineGate(EventId, device ?? Guid.NewGuid());
        gate.ApplySync(Sync());
        return gate;
    }
}

public class OfflineGateTests
{
    private readonly GateFixture f = new();

    [Fact]
    public void Evaluate_previews_without_queueing_or_changing_state()
    {
        var gate = f.Gate();
        // A preview leaves ScanId empty and Admitted false, while Admittable reports that the
        // token could be admitted. It must not touch the outbox or the attendee's state.
        var preview = gate.Evaluate(f.Token(f.Ana), ScanDirection.In, f.Now);
        Assert.Equal((Guid.Empty, ScanResult.Ok, false, true), (preview.ScanId, preview.Result, preview.Admitted, preview.Admittable));
        Assert.Equal(f.Ana.Id, preview.Attendee!.Id);
        Assert.Equal(0, gate.OutboxDepth);
        Assert.Equal(AttendeeState.None, gate.Find(f.Ana.Id)!.CurrentState);
    }

    [Fact]
    public void Admitted_scan_records_state_recent_scan_and_outbox_item()
    {
        var gate = f.Gate();
        // The recorded admission moves the state to In, stamps LastScanAt and queues one outbox
        // item with the same id.
        var scan = gate.Scan(f.Token(f.Ana), ScanDirection.In, null, f.Now, admit: true);
        Assert.True(scan.Admitted);
        Assert.Equal(AttendeeState.In, gate.Find(f.Ana.Id)!.CurrentState);
        Assert.Equal(f.Now, gate.Find(f.Ana.Id)!.LastScanAt);
        var item = Assert.Single(gate.TakeOutbox());
        Assert.Equal((scan.ScanId, true, false), (item.Id, item.Admitted, item.IsOverride));
        // One minute later the same inward token is DuplicateIn, because the recorded state is
        // already In.
        Assert.Equal(ScanResult.DuplicateIn, gate.Evaluate(f.Token(f.Ana), ScanDirection.In, f.Now.AddMinutes(1)).Result);
    }

    [Fact]
    public void Denial_is_queued_but_changes_nothing_unless_overridden()
    {
        var gate = f.Gate();
        var stale = f.Token(f.Ana, version: 1);
        // A Revoked result is not admitted even with admit: true, but the denial is still queued
        // for upload.
        var denied = gate.Scan(stale, ScanDirection.In, null, f.Now, admit: true);
        Assert.Equal((ScanResult.Revoked, false), (denied.Result, denied.Admitted));
        Assert.Equal(AttendeeState.None, gate.Find(f.Ana.Id)!.CurrentState);
        Assert.Equal(1, gate.OutboxDepth);

        // An override admits the stale token and sets the state to In. The next scan shows that
        // overrides work for Out as well.
        var overridden = gate.Scan(stale, ScanDirection.In, null, f.Now.AddMinutes(1), admit: true, isOverride: true, note: "ID seen");
        Assert.True(overridden.Admitted);
        Assert.Equal(AttendeeState.In, gate.Find(f.Ana.Id)!.CurrentState);
        gate.Scan(stale, ScanDirection.Out, null, f.Now.AddMinutes(2), admit: true, isOverride: true);
        Assert.Equal(AttendeeState.Out, gate.Find(f.Ana.Id)!.CurrentState);
        // The outbox keeps scan order: the denial comes first, then both overrides.
        Assert.Equal([false, true, true], gate.TakeOutbox().Select(i => i.Admitted));
    }

    [Fact]
    public void Badge_codes_resolve_current_retired_unknown_and_bad_check_digit()
    {
        var gate = f.Gate();
        // The current code resolves to Ok, the retired OldCode to Revoked, and a well-formed code
        // that was never issued to anyone to UnknownBadge.
        Assert.Equal(ScanResult.Ok, gate.Evaluate(f.Ana.BadgeCode!, ScanDirection.In, f.Now).Result);
        Assert.Equal(ScanResult.Revoked, gate.Evaluate(f.OldCode, ScanDirection.In, f.Now).Result);
        var unknown = BadgeCode.New();
        Assert.Equal(ScanResult.UnknownBadge, gate.Evaluate(unknown, ScanDirection.In, f.Now).Result);
        // This keeps the first 14 characters and adds one to the 15th digit modulo 10, so '9'
        // becomes '0'. The check digit then fails, and the gate answers InvalidSignature with no
        // attendee.
        var typo = f.Ben.BadgeCode![..14] + (char)('0' + (f.Ben.BadgeCode[14] - '0' + 1) % 10);
        var bad = gate.Evaluate(typo, ScanDirection.In, f.Now);
        Assert.Equal((ScanResult.InvalidSignature, null), (bad.Result, bad.Attendee));
    }

    [Fact]
    public void Tokens_from_another_event_or_key_are_refused()
    {
        var gate = f.Gate();
        // foreign uses the right key but another event id, so it gives WrongEvent. forged names
        // the right event but is signed with a new key, so it gives InvalidSignature.
        var foreign = BadgeSigner.Sign(f.Ana.Id, 2, Guid.NewGuid(), f.Keys.Private).ToString();
        var forged = BadgeSigner.Sign(f.Ana.Id, 2, f.EventId, BadgeSigner.GenerateKeyPair().PrivateKey).ToString();
        Assert.Equal(ScanResult.WrongEvent, gate.Evaluate(foreign, ScanDirection.In, f.Now).Result);
        Assert.Equal(ScanResult.InvalidSignature, gate.Evaluate(forged, ScanDirection.In, f.Now).Result);
    }

    [Fact]
    public void Same_badge_on_another_device_within_ten_seconds_is_a_replay()
    {
        using var store = Stores.Open();
        var first = new OfflineGate(f.EventId, Guid.NewGuid(), store.Store);
        first.ApplySync(f.Sync());
        first.Scan(f.Token(f.Ana), ScanDirection.In, null, f.Now, admit: true);
        var own = first.Evaluate(f.Token(f.Ana), ScanDirection.In, f.Now.AddSeconds(5));
        // When the same device sees the badge again, the result follows its recorded state and is
        // DuplicateIn.
        Assert.Equal(ScanResult.DuplicateIn, own.Result);

        var second = new OfflineGate(f.EventId, Guid.NewGuid(), store.Store);
        // A second device sharing the store gets Replay, even in the Out direction. At 11 seconds
        // the same scan is Ok, so the checks at 5 and 11 seconds bracket the window.
        Assert.Equal(ScanResult.Replay, second.Evaluate(f.Token(f.Ana), ScanDirection.Out, f.Now.AddSeconds(5)).Result);
        Assert.Equal(ScanResult.Ok, second.Evaluate(f.Token(f.Ana), ScanDirection.Out, f.Now.AddSeconds(11)).Result);
    }

    [Fact]
    public void Outbox_take_requeue_and_acknowledge()
    {
        using var s = Stores.Open();
        var gate = new OfflineGate(f.EventId, Guid.NewGuid(), s.Store);
        gate.ApplySync(f.Sync());
        for (int i = 0; i < 3; i++) gate.Scan(f.Token(f.Ben), ScanDirection.In, null, f.Now.AddMinutes(i), admit: true);

        var batch = gate.TakeOutbox(2);
        Assert.Equal((2, 1), (batch.Count, gate.OutboxDepth));
        gate.Requeue(batch);
        Assert.Equal(3, gate.OutboxDepth);
        var all = gate.TakeOutbox();
        // The full take returns the item that was never taken first, followed by the requeued
        // batch in its original order. So Requeue puts items behind whatever is already queued.
        Assert.Equal(batch.Select(i => i.Id), all.Skip(1).Select(i => i.Id));
        // Taking does not remove items from the store; only Acknowledge does. After two of the
        // three items are acknowledged, one is left.
        gate.Acknowledge(all.Take(2));
        Assert.Equal(1, s.Store.OutboxDepth);
    }

    [Fact]
    public void Sync_removes_deleted_attendees_and_purge_clears_everything()
    {
        using var s = Stores.Open();
        var gate = new OfflineGate(f.EventId, Guid.NewGuid(), s.Store);
        gate.ApplySync(f.Sync());
        // This sync switches to Automatic and carries only Ben, marked Deleted. Ana is absent from
        // the list but is kept, and Ben's token becomes UnknownBadge.
        gate.ApplySync(f.Sync(AdmissionMode.Automatic, f.Ben with { Deleted = true }));
        Assert.Equal((1, AdmissionMode.Automatic), (gate.AttendeeCount, gate.AdmissionMode));
        Assert.Equal(ScanResult.UnknownBadge, gate.Evaluate(f.Token(f.Ben), ScanDirection.In, f.Now).Result);
        gate.Scan(f.Token(f.Ana), ScanDirection.In, null, f.Now, admit: true);

        // Purge clears both the gate and the store, including the stored event id and the recent
        // scans that replay checks read.
        gate.Purge();
        Assert.Equal((0, 0), (gate.AttendeeCount, gate.OutboxDepth));
        Assert.Equal((0, 0, null), (s.Store.AttendeeCount, s.Store.OutboxDepth, s.Store.EventId));
        Assert.Empty(s.Store.RecentScans());
    }
}

internal sealed class Stores : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary directory, so no two tests share a cache file. Dispose
    /// deletes that directory recursively.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"gk-{Guid.NewGuid():N}", "cache.db");
    public const string Key = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    /// <summary>
    /// Reopen replaces this store, so any earlier reference points to a disposed one.
    /// </summary>
    public OfflineStore Store;

    private Stores() => Store = new OfflineStore(Path, new StaticCacheKeyProvider(Key));
    public static Stores Open() => new();
    /// <summary>
    /// This disposes the open store before opening the same file again, which stands for an app
    /// restart.
    /// </summary>
    public OfflineStore Reopen(string key = Key) { Store.Dispose(); return Store = new OfflineStore(Path, new StaticCacheKeyProvider(key)); }
    public void Dispose() { Store.Dispose(); Directory.Delete(System.IO.Path.GetDirectoryName(Path)!, true); }
}

public class OfflineStoreTests
{
    private readonly GateFixture f = new();

    [Fact]
    public void Gate_comes_back_after_a_restart()
    {
        using var s = Stores.Open();
        var device = Guid.NewGuid();
        var gate = new OfflineGate(f.EventId, device, s.Store);
        gate.ApplySync(f.Sync(AdmissionMode.Automatic));
        var scan = gate.Scan(f.Token(f.Ana), ScanDirection.In, null, f.Now, admit: true);

        // The same device on the reopened store keeps the attendee count, admission mode, cursor,
        // public key, recorded state and queued scan.
        var back = new OfflineGate(f.EventId, device, s.Reopen());
        Assert.Equal((2, AdmissionMode.Automatic, (DateTimeOffset?)f.Now), (back.AttendeeCount, back.AdmissionMode, back.Cursor));
        Assert.Equal(f.Keys.Public, back.PublicKey);
        Assert.Equal(AttendeeState.In, back.Find(f.Ana.Id)!.CurrentState);
        Assert.Equal(scan.ScanId, Assert.Single(back.TakeOutbox()).Id);
        // A new device still gets Replay three seconds after the earlier scan, so recent scans are
        // persisted too.
        Assert.Equal(ScanResult.Replay, new OfflineGate(f.EventId, Guid.NewGuid(), s.Store)
            .Evaluate(f.Token(f.Ana), ScanDirection.Out, f.Now.AddSeconds(3)).Result);
    }

    [Fact]
    public void Store_holding_another_event_is_purged()
    {
        using var s = Stores.Open();
        new OfflineGate(f.EventId, Guid.NewGuid(), s.Store).ApplySync(f.Sync());
        // A gate for a different event finds the store holding another event and purges it.
        var other = new OfflineGate(Guid.NewGuid(), Guid.NewGuid(), s.Store);
        Assert.Equal(0, other.AttendeeCount);
        Assert.Equal((0, null), (s.Store.AttendeeCount, s.Store.EventId));
    }

    [Fact]
    public void Cache_is_encrypted_and_needs_its_key()
    {
        using var s = Stores.Open();
        s.Store.ApplySync(f.Sync());
        s.Store.Dispose();
        // A plain SQLite file begins with this 16-byte header, so a different header shows the
        // cache is encrypted on disk.
        var header = File.ReadAllBytes(s.Path)[..16];
        Assert.NotEqual("SQLite format 3\0"u8.ToArray(), header);

        // A well-formed but different key fails with a message naming the wrong key. A key that is
        // not hex fails too.
        var wrong = Assert.Throws<InvalidOperationException>(() => new OfflineStore(s.Path, new StaticCacheKeyProvider(new string('a', 64))));
        Assert.Contains("wrong key", wrong.Message);
        Assert.Throws<InvalidOperationException>(() => new OfflineStore(s.Path, new StaticCacheKeyProvider("not-hex")));
        var back = s.Reopen().Find(f.Ana.Id)!;
        Assert.Equal((f.Ana.BadgeCode, f.OldCode), (back.BadgeCode, Assert.Single(back.RetiredBadgeCodes!)));
    }

    [Fact]
    public void Stale_after_seven_days_unused()
    {
        using var s = Stores.Open();
        s.Store.Touch();
        var used = s.Store.LastUsedAt!.Value;
        // Exactly seven days after last use the store is not stale; one second later it is.
        Assert.False(s.Store.IsStale(used.AddDays(7)));
        Assert.True(s.Store.IsStale(used.AddDays(7).AddSeconds(1)));

        // As AppState goes: the store is opened again, then asked, so opening must not count as use.
        s.Store.SetMeta("last_used", DateTimeOffset.UtcNow.AddDays(-8).ToString("O"));
        // If opening the store counted as use, this reopen would reset last_used and the store
        // would not be stale.
        Assert.True(s.Reopen().IsStale(DateTimeOffset.UtcNow));
        s.Store.SetMeta("last_used", DateTimeOffset.UtcNow.AddHours(-1).ToString("O"));
        Assert.False(s.Reopen().IsStale(DateTimeOffset.UtcNow));
    }
}

public class GateRulesTests
{
    /// <summary>
    /// Only the result and admittable flag vary. The scan id is empty, the preview is not admitted
    /// and there is no attendee.
    /// </summary>
    private static LocalScanResult Preview(ScanResult r, bool admittable = true) => new(Guid.Empty, r, false, null, admittable);

    [Fact]
    public void Result_hold_by_outcome()
    {
        // An admitted Revoked result, as after an override, holds like a success. DuplicateIn
        // keeps its own hold even when admitted.
        Assert.Equal(GateScanPresentation.SuccessHold, GateScanPresentation.ResultHold(ScanResult.Ok, true));
        Assert.Equal(GateScanPresentation.DenialHold, GateScanPresentation.ResultHold(ScanResult.Revoked, false));
        Assert.Equal(GateScanPresentation.SuccessHold, GateScanPresentation.ResultHold(ScanResult.Revoked, true));
        Assert.Equal(GateScanPresentation.DuplicateHold, GateScanPresentation.ResultHold(ScanResult.DuplicateIn, true));
    }

    [Fact]
    public void Auto_admit_only_for_a_clean_admittable_preview_in_automatic_mode()
    {
        // Auto-admit needs all three: Automatic mode, an Ok result and an admittable preview.
        Assert.True(GateScanPresentation.ShouldAutoAdmit(AdmissionMode.Automatic, Preview(ScanResult.Ok)));
        Assert.False(GateScanPresentation.ShouldAutoAdmit(AdmissionMode.ConfirmIdentity, Preview(ScanResult.Ok)));
        Assert.False(GateScanPresentation.ShouldAutoAdmit(AdmissionMode.Automatic, Preview(ScanResult.DuplicateIn)));
        Assert.False(GateScanPresentation.ShouldAutoAdmit(AdmissionMode.Automatic, Preview(ScanResult.Ok, admittable: false)));
    }

    [Fact]
    public void Enter_admits_only_when_all_four_conditions_hold()
    {
        Assert.True(GateScanKeyboard.ShouldAdmitOnEnter(true, true, true, true));
        // The loop turns off one flag at a time; when off is 2 the arguments are true, true,
        // false, true.
        for (int off = 0; off < 4; off++)
        {
            var c = Enumerable.Range(0, 4).Select(i => i != off).ToArray();
            Assert.False(GateScanKeyboard.ShouldAdmitOnEnter(c[0], c[1], c[2], c[3]));
        }
    }

    /// <summary>
    /// Reserved and control characters become underscores and trailing dots and spaces are trimmed.
    /// A name left empty becomes download.
    /// </summary>
    [Theory]
    [InlineData("a<b>c:d\"e/f\\g|h?i*j", "a_b_c_d_e_f_g_h_i_j")]
    [InlineData("line\nbreak\t.pdf", "line_break_.pdf")]
    [InlineData("report. . ", "report")]
    [InlineData("  ", "download")]
    [InlineData("...", "download")]
    public void Windows_file_names_are_sanitized(string input, string expected) =>
        Assert.Equal(expected, WindowsFileName.Sanitize(input));
}
