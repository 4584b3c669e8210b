/*
 * Keeps an encrypted on-disk SQLite copy of attendee data, a queue of scan uploads waiting to be
 * sent, and the latest scan per attendee, for use while offline. The constructor opens the file
 * with a hex key from ICacheKeyProvider and checks that the key works before creating any tables.
 * ApplySync writes a server snapshot and then stores the event id, QR public key, cursor and
 * admission mode in the meta key/value table, which the typed properties read back on each access.
 * Scans go through Enqueue, PeekOutbox and RemoveFromOutbox in that order. Purge wipes every
 * table, and IsStale reports when the cache has gone unused too long.
 */
using System.Text.Json;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Microsoft.Data.Sqlite;

namespace Gatekeeper.Client;

public sealed class OfflineStore : IDisposable
{
    /// <summary>
    /// A cache whose last_used stamp is more than this far in the past counts as stale in IsStale.
    /// </summary>
    public static readonly TimeSpan PurgeAfterUnused = TimeSpan.FromDays(7);
    private readonly SqliteConnection _db;
    private static readonly JsonSerializerOptions Json = GatekeeperApiClient.Json;

    /// <summary>
    /// Sets up the bundled native SQLite provider once, before any connection in this class is
    /// opened.
    /// </summary>
    static OfflineStore() => SQLitePCL.Batteries_V2.Init();

    public OfflineStore(string path, ICacheKeyProvider keys)
    {
        // GetFullPath gives a bare relative file name a parent directory, so GetDirectoryName has
        // a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false,
        }.ToString());
        _db.Open();
        var keyHex = keys.GetKeyHex() ?? "";
        if (!keyHex.All(Uri.IsHexDigit)) { _db.Dispose(); throw new InvalidOperationException("Cache key must be hexadecimal"); }
        Exec($"PRAGMA key = \"x'{keyHex}'\";");
        Exec("PRAGMA cipher_memory_security = ON;");
        // This is the first read of the file, so it fails here if the key is wrong or the file is
        // damaged. That check comes before any table creation.
        try { Exec("SELECT count(*) FROM sqlite_master;"); }
        catch (SqliteException ex) { _db.Dispose(); throw new InvalidOperationException("Cache cannot be opened: wrong key or corrupted file", ex); }
        Exec("""
            CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);
            CREATE TABLE IF NOT EXISTS attendees (id TEXT PRIMARY KEY, country TEXT NOT NULL, updated_at TEXT NOT NULL, json TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_attendees_country ON attendees(country);
            CREATE TABLE IF NOT EXISTS outbox (id TEXT PRIMARY KEY, seq INTEGER NOT NULL, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS recent_scans (attendee_id TEXT PRIMARY KEY, at TEXT NOT NULL, device_id TEXT NOT NULL);
            """);
    }

    private void Exec(string sql)
    {
        using var c = _db.CreateCommand();
        c.CommandText = sql;
        c.ExecuteNonQuery();
    }

    public string? GetMeta(string key)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT value FROM meta WHERE key = $k";
        c.Parameters.AddWithValue("$k", key);
        return c.ExecuteScalar() as string;
    }

    public void SetMeta(string key, string? value)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO meta(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        c.Parameters.AddWithValue("$k", key);
        c.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Each of these properties runs a query against meta on every access. A missing or unparseable
    /// value reads as null, or as the enum default for AdmissionMode.
    /// </summary>
    public Guid? EventId { get => Guid.TryParse(GetMeta("event_id"), out var g) ? g : null; set => SetMeta("event_id", value?.ToString()); }
    public byte[]? PublicKey { get => GetMeta("public_key") is { } s ? Convert.FromBase64String(s) : null; set => SetMeta("public_key", value is null ? null : Convert.ToBase64String(value)); }
    /// <summary>
    /// Written with the round-trip "O" format and parsed back with RoundtripKind, so the offset
    /// survives storage unchanged.
    /// </summary>
    public DateTimeOffset? Cursor { get => DateTimeOffset.TryParse(GetMeta("cursor"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null; set => SetMeta("cursor", value?.ToString("O")); }
    public AdmissionMode AdmissionMode { get => Enum.TryParse<AdmissionMode>(GetMeta("admission_mode"), out var m) ? m : default; set => SetMeta("admission_mode", value.ToString()); }
    public DateTimeOffset? LastUsedAt => DateTimeOffset.TryParse(GetMeta("last_used"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

    public void Touch() => SetMeta("last_used", DateTimeOffset.UtcNow.ToString("O"));
    /// <summary>
    /// False if the cache has never been touched. Example: last used 8 days before now gives 8 &gt;
    /// 7, so it is stale; exactly 7 days does not count.
    /// </summary>
    public bool IsStale(DateTimeOffset now) => LastUsedAt is { } u && now - u > PurgeAfterUnused;

    /// <summary>
    /// Attendee changes are applied together in one transaction. The meta writes after Commit each
    /// run on their own, so the attendee rows are already saved if one of those writes throws.
    /// </summary>
    public void ApplySync(SyncResponse sync)
    {
        using var tx = _db.BeginTransaction();
        foreach (var a in sync.Attendees)
        {
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            // A deleted entry removes its row; deleting an id that is not stored changes nothing.
            if (a.Deleted)
            {
                c.CommandText = "DELETE FROM attendees WHERE id = $id";
                c.Parameters.AddWithValue("$id", a.Id.ToString());
            }
            else
            {
                c.CommandText = "INSERT INTO attendees(id, country, updated_at, json) VALUES($id, $c, $u, $j) ON CONFLICT(id) DO UPDATE SET country = excluded.country, updated_at = excluded.updated_at, json = excluded.json";
                c.Parameters.AddWithValue("$id", a.Id.ToString());
                c.Parameters.AddWithValue("$c", a.CountryCode);
                c.Parameters.AddWithValue("$u", a.UpdatedAt.ToString("O"));
                c.Parameters.AddWithValue("$j", JsonSerializer.Serialize(a, Json));
            }
            c.ExecuteNonQuery();
        }
        tx.Commit();
        EventId = sync.EventId;
        // Decoded here so that malformed base64 throws. The setter encodes it back to base64 for
        // storage.
        PublicKey = Convert.FromBase64String(sync.QrPublicKeyBase64);
        Cursor = sync.Cursor;
        AdmissionMode = sync.AdmissionMode;
        Touch();
    }

    /// <summary>
    /// Returns null when no row exists for the id.
    /// </summary>
    public SyncAttendee? Find(Guid id)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT json FROM attendees WHERE id = $id";
        c.Parameters.AddWithValue("$id", id.ToString());
        return c.ExecuteScalar() is string s ? JsonSerializer.Deserialize<SyncAttendee>(s, Json) : null;
    }

    public void Upsert(SyncAttendee a)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO attendees(id, country, updated_at, json) VALUES($id, $c, $u, $j) ON CONFLICT(id) DO UPDATE SET country = excluded.country, updated_at = excluded.updated_at, json = excluded.json";
        c.Parameters.AddWithValue("$id", a.Id.ToString());
        c.Parameters.AddWithValue("$c", a.CountryCode);
        c.Parameters.AddWithValue("$u", a.UpdatedAt.ToString("O"));
        c.Parameters.AddWithValue("$j", JsonSerializer.Serialize(a, Json));
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every attendee into memory in no guaranteed order.
    /// </summary>
    public List<SyncAttendee> All()
    {
        var list = new List<SyncAttendee>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT json FROM attendees";
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(JsonSerializer.Deserialize<SyncAttendee>(r.GetString(0), Json)!);
        return list;
    }
    public int AttendeeCount { get { using var c = _db.CreateCommand(); c.CommandText = "SELECT count(*) FROM attendees"; return Convert.ToInt32(c.ExecuteScalar()); } }

    /// <summary>
    /// Keeps only the latest scan per attendee; an earlier time or device for the same attendee is
    /// overwritten.
    /// </summary>
    public void RecordRecentScan(Guid attendeeId, DateTimeOffset at, Guid deviceId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO recent_scans(attendee_id, at, device_id) VALUES($a, $t, $d) ON CONFLICT(attendee_id) DO UPDATE SET at = excluded.at, device_id = excluded.device_id";
        c.Parameters.AddWithValue("$a", attendeeId.ToString());
        c.Parameters.AddWithValue("$t", at.ToString("O"));
        c.Parameters.AddWithValue("$d", deviceId.ToString());
        c.ExecuteNonQuery();
    }

    public (DateTimeOffset at, Guid deviceId)? RecentScan(Guid attendeeId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT at, device_id FROM recent_scans WHERE attendee_id = $a";
        c.Parameters.AddWithValue("$a", attendeeId.ToString());
        using var r = c.ExecuteReader();
        // Returns null when the attendee has no recorded scan.
        return r.Read() ? (DateTimeOffset.Parse(r.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind), Guid.Parse(r.GetString(1))) : null;
    }

    public IReadOnlyDictionary<Guid, (DateTimeOffset at, Guid deviceId)> RecentScans()
    {
        var d = new Dictionary<Guid, (DateTimeOffset, Guid)>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT attendee_id, at, device_id FROM recent_scans";
        using var r = c.ExecuteReader();
        while (r.Read()) d[Guid.Parse(r.GetString(0))] = (DateTimeOffset.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind), Guid.Parse(r.GetString(2)));
        return d;
    }

    public void Enqueue(ScanUploadItem item)
    {
        using var c = _db.CreateCommand();
        // seq is computed inside the same statement as the highest existing value plus one. Stored
        // seqs 1, 2 and 5 give 6, and an empty outbox gives 1. A duplicate id is ignored and keeps
        // its original position.
        c.CommandText = "INSERT OR IGNORE INTO outbox(id, seq, json) VALUES($id, (SELECT COALESCE(MAX(seq), 0) + 1 FROM outbox), $j)";
        c.Parameters.AddWithValue("$id", item.Id.ToString());
        c.Parameters.AddWithValue("$j", JsonSerializer.Serialize(item, Json));
        c.ExecuteNonQuery();
        // Runs even when the insert was ignored as a duplicate.
        Touch();
    }

    /// <summary>
    /// Returns up to max items, oldest seq first, without removing them. They stay queued until
    /// RemoveFromOutbox deletes them by id.
    /// </summary>
    public List<ScanUploadItem> PeekOutbox(int max)
    {
        var list = new List<ScanUploadItem>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT json FROM outbox ORDER BY seq LIMIT $n";
        c.Parameters.AddWithValue("$n", max);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(JsonSerializer.Deserialize<ScanUploadItem>(r.GetString(0), Json)!);
        return list;
    }

    /// <summary>
    /// Ids not in the outbox delete nothing. All deletes commit together in one transaction.
    /// </summary>
    public void RemoveFromOutbox(IEnumerable<Guid> ids)
    {
        using var tx = _db.BeginTransaction();
        foreach (var id in ids)
        {
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "DELETE FROM outbox WHERE id = $id";
            c.Parameters.AddWithValue("$id", id.ToString());
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public int OutboxDepth { get { using var c = _db.CreateCommand(); c.CommandText = "SELECT count(*) FROM outbox"; return Convert.ToInt32(c.ExecuteScalar()); } }

    /// <summary>
    /// Meta is cleared too, so EventId, PublicKey, Cursor and LastUsedAt read null afterwards. The
    /// tables themselves remain, so the store can be used again.
    /// </summary>
    public void Purge()
    {
        // secure_delete overwrite-on-DELETE: even with plain SQLite, deleted rows stay on disk until freed.
        Exec("PRAGMA secure_delete = ON; DELETE FROM attendees; DELETE FROM outbox; DELETE FROM recent_scans; DELETE FROM meta; VACUUM;");
    }

    public void Dispose() => _db.Dispose();
}
