using System.Collections.Concurrent;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Gatekeeper.Domain.Scanning;
using Gatekeeper.Domain.Security;

namespace Gatekeeper.Client;

/// <summary>
/// The device's brain: a snapshot of the event plus an outbox of scans to upload. Everything it
/// decides (valid badge/ticket, direction, status, duplicate) is what the server re-derives
/// from confirmed state later. Admission itself is the operator's action, and the server's
/// verdict is authoritative.
/// </summary>
public sealed class OfflineGate
{
    /// <summary>
    /// Keyed by attendee id. A sync replaces the whole entry, and a deleted attendee is removed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SyncAttendee> _attendees = [];
    /// <summary>
    /// Last confirmed scan per attendee and the device that made it. It feeds concurrent-scan
    /// detection in EvaluateCore.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, LocalScan> _recent = [];
    /// <summary>
    /// Scans in enqueue order. When a store is attached each item is also persisted there, and the
    /// two copies are removed separately: TakeOutbox empties memory, Acknowledge empties the store.
    /// </summary>
    private readonly ConcurrentQueue<ScanUploadItem> _outbox = [];
    private readonly OfflineStore? _store;

    public Guid EventId { get; }
    /// <summary>
    /// Empty until a snapshot or sync supplies a key. Token verification always runs against this
    /// value.
    /// </summary>
    public byte[] PublicKey { get; private set; } = [];
    public DateTimeOffset? Cursor { get; private set; }
    public AdmissionMode AdmissionMode { get; private set; }
    public Guid DeviceId { get; }
    public int OutboxDepth => _outbox.Count;
    public int AttendeeCount => _attendees.Count;

    public OfflineGate(Guid eventId, Guid deviceId)
    {
        EventId = eventId;
        DeviceId = deviceId;
    }

    /// <summary>
    /// Rehydrate from the on-disk store. A snapshot for a different event is dropped.
    /// </summary>
    public OfflineGate(Guid eventId, Guid deviceId, OfflineStore store) : this(eventId, deviceId)
    {
        _store = store;

        // Only a snapshot of this same event is loaded. A snapshot for any other event is purged,
        // so two events' admit lists are never mixed.
        if (store.EventId == eventId)
        {
            PublicKey = store.PublicKey ?? [];
            Cursor = store.Cursor;
            AdmissionMode = store.AdmissionMode;

            foreach (var attendee in store.All())
            {
                _attendees[attendee.Id] = attendee;
            }

            // int.MaxValue reads the whole persisted outbox, so every stored scan is queued again
            // after a restart.
            foreach (var item in store.PeekOutbox(int.MaxValue))
            {
                _outbox.Enqueue(item);
            }

            foreach (var (attendeeId, (at, scannedBy)) in store.RecentScans())
            {
                _recent[attendeeId] = new LocalScan(at, scannedBy);
            }
        }
        else
        {
            store.Purge();
        }
    }

    /// <summary>Merge a sync pull into the cache (called after a successful pull).</summary>
    public void ApplySync(SyncResponse sync)
    {
        // A malformed key throws here before any other state changes, which leaves both the cache
        // and the store as they were.
        PublicKey = Convert.FromBase64String(sync.QrPublicKeyBase64);
        AdmissionMode = sync.AdmissionMode;
        foreach (var attendee in sync.Attendees)
        {
            if (attendee.Deleted)
            {
                _attendees.TryRemove(attendee.Id, out _);
            }
            else
            {
                _attendees[attendee.Id] = attendee;
            }
        }

        // The cursor advances only after every attendee is merged, and the store is written last.
        Cursor = sync.Cursor;
        _store?.ApplySync(sync);
    }

    public SyncAttendee? Find(Guid attendeeId) => _attendees.GetValueOrDefault(attendeeId);

    /// <summary>
    /// Consult the admit list for a payload without recording a confirmed attempt —
    /// the subject a confirm screen shows.
    /// </summary>
    public LocalScanResult Evaluate(string payload, ScanDirection direction, DateTimeOffset now)
    {
        var (attendee, result) = EvaluateCore(payload, direction, now);
        // Guid.Empty and Admitted = false mark a preview. Nothing is queued, cached or stored.
        return new(Guid.Empty, result.Result, false, attendee, result.Admittable);
    }

    /// <summary>Deferred-admission gate: record the operator's explicit admit/deny/refuse.</summary>
    public LocalScanResult Scan(string payload, ScanDirection direction, Guid? gateId, DateTimeOffset now, bool admit, bool isOverride = false, string? note = null)
    {
        var (attendee, result) = EvaluateCore(payload, direction, now);

        // A denied scan counts as admitted only when the operator both overrides and admits.
        // Otherwise the admit flag stands as given.
        var confirmed = result.IsDenied ? isOverride && admit : admit;
        if (attendee is not null && confirmed)
        {
            // An admitted override moves the attendee the way the scan went: in for In, out for Out.
            var newState = result.IsDenied
                ? direction == ScanDirection.In ? AttendeeState.In : AttendeeState.Out
                : result.NewState;

            var updated = attendee with { CurrentState = newState, LastScanAt = now };
            _attendees[attendee.Id] = updated;
            _recent[attendee.Id] = new(now, DeviceId);
            _store?.Upsert(updated);
            _store?.RecordRecentScan(attendee.Id, now, DeviceId);
        }

        // Every attempt is queued, including denials, refusals and unknown badges. Only the
        // confirmed flag tells the server whether it was admitted.
        var item = new ScanUploadItem(
            Guid.NewGuid(), payload, direction, now, 0, DeviceId, gateId, confirmed, isOverride, note);
        _outbox.Enqueue(item);
        _store?.Enqueue(item);

        return new(
            item.Id,
            result.Result,
            confirmed,
            attendee is null ? null : _attendees[attendee.Id],
            result.Admittable);
    }

    /// <summary>
    /// Badge codes are resolved against the admit list, current or retired code alike.
    /// Tokens keep the signed path: they must belong to this event and carry a valid signature.
    /// </summary>
    private (SyncAttendee? Attendee, ScanEvaluation Result) EvaluateCore(string payload, ScanDirection direction, DateTimeOffset now)
    {
        SyncAttendee? subject = null;
        ScanEvaluation result;
        BadgeToken? parsedBadge = null;

        // A malformed code is rejected as InvalidSignature before the admit list is consulted.
        if (BadgeCode.LooksLikeCode(payload))
        {
            if (!BadgeCode.IsValid(payload))
            {
                return (null, new(ScanResult.InvalidSignature, AttendeeState.None, false));
            }

            // Linear search over every cached attendee. If a code appears more than once, the
            // first match wins.
            var match = _attendees.Values.FirstOrDefault(a => a.BadgeCode == payload
                || a.RetiredBadgeCodes is { } retired && retired.Contains(payload));

            if (match is null)
            {
                return (null, new(ScanResult.UnknownBadge, AttendeeState.None, false));
            }

            // The current code carries the attendee's badge version; a retired code carries version 0.
            parsedBadge = new(match.Id, match.BadgeCode == payload ? match.BadgeVersion : 0, EventId, []);
        }
        else
        {
            // Any failure here (unparsable token, another event, bad signature) leaves parsedBadge
            // null. The payload overload then produces the result with an empty context.
            if (!BadgeToken.TryParse(payload, out var parsed) || parsed is null || parsed.EventId != EventId
                || !BadgeSigner.Verify(parsed, PublicKey))
            {
                parsed = null;
            }
            parsedBadge = parsed;
        }

        if (parsedBadge is not null)
        {
            subject = Find(parsedBadge.AttendeeId);
            var entity = subject is null ? null : ToEntity(subject);
            // Only a recent scan by another device is passed on as a concurrent scan.
            var lastScan = subject is null ? null : _recent.GetValueOrDefault(subject.Id);
            var context = new ScanContext(
                entity,
                subject?.CurrentState ?? AttendeeState.None,
                subject?.LastScanAt,
                lastScan?.DeviceId,
                lastScan?.DeviceId != DeviceId ? lastScan?.At : null);

            result = ScanEvaluator.Evaluate(parsedBadge, direction, now, context);
        }
        else
        {
            result = ScanEvaluator.Evaluate(payload, EventId, PublicKey, direction, now,
                new ScanContext(null, AttendeeState.None, null, null, null));
        }

        return (subject, result);
    }

    public List<ScanUploadItem> TakeOutbox(int max = 200)
    {
        var batch = new List<ScanUploadItem>();
        // Stops at max or when the queue is empty, so a max of zero returns an empty list. Taken
        // items leave memory until Requeue puts them back.
        while (batch.Count < max && _outbox.TryDequeue(out var item))
        {
            batch.Add(item);
        }

        return batch;
    }

    public void Requeue(IEnumerable<ScanUploadItem> items)
    {
        foreach (var item in items)
        {
            // Requeued items go to the tail, behind any scans queued since they were taken.
            _outbox.Enqueue(item);
        }
    }

    /// <summary>The server has the results: drop the persisted copies too.</summary>
    public void Acknowledge(IEnumerable<ScanUploadItem> items)
        => _store?.RemoveFromOutbox(items.Select(i => i.Id));

    /// <summary>This device no longer holds the event (end-of-event purge).</summary>
    public void Purge()
    {
        // Memory is cleared first and the store last. The event id and key stay as they were.
        _attendees.Clear();
        _recent.Clear();
        while (_outbox.TryDequeue(out _))
        {
        }

        _store?.Purge();
    }

    private static Attendee ToEntity(SyncAttendee a) => new()
    {
        Id = a.Id,
        FirstName = a.FirstName,
        LastName = a.LastName,
        CountryCode = a.CountryCode,
        BadgeVersion = a.BadgeVersion,
        BadgeStatus = a.BadgeStatus,
        CurrentState = a.CurrentState,
        LastScanAt = a.LastScanAt,
    };

    private sealed record LocalScan(DateTimeOffset At, Guid DeviceId);
}

/// <summary>
/// The outcome of one scan: what the device decided, whether it was admitted, the attendee as
/// the local cache sees them, and whether the operator's override is allowed to admit.
/// </summary>
public sealed record LocalScanResult(
    Guid ScanId,
    ScanResult Result,
    bool Admitted,
    SyncAttendee? Attendee,
    bool Admittable)
{
    /// <summary>The result is a denial.</summary>
    public bool IsDenied => Result.IsDenied();

    /// <summary>The result is a warning.</summary>
    public bool IsWarning => Result.IsWarning();
}

/// <summary>
/// A cache key provider that hands out a fixed key, given as hex.
/// </summary>
public sealed class StaticCacheKeyProvider(string keyHex) : ICacheKeyProvider
{
    public string GetKeyHex() => keyHex;
}
