using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;

namespace Gatekeeper.Desktop;

/// <summary>Shared app state. One API client; long-lived offline cache.</summary>
public static class AppState
{
    /// <summary>This device's ID, or <see cref="Guid.Empty"/> before activation.</summary>
    public static Guid DeviceId => Device?.DeviceId ?? Guid.Empty;
    public static Uri ApiBaseAddress { get; set; } = new Uri(
        Environment.GetEnvironmentVariable("GATEKEEPER_API") ?? "https://gatekeeper-api.example");
    public static GatekeeperApiClient Api { get; private set; } = new(ApiBaseAddress);
    public static OfflineStore? Store { get; private set; }

    /// <summary>This device's paired identity; null until activated.</summary>
    public static (Guid DeviceId, byte[] Private)? Device { get; set; } = SecureStore.LoadDevice();

    public static EventDto? CurrentEvent { get; set; }
    public static OfflineGate? Gate { get; set; }
    public static List<RoleDto> Roles { get; set; } = new();
    public static List<GateDto> Gates { get; set; } = new();
    public static GateDto? MyGate { get; private set; }
    public static List<PrinterDto> Printers { get; set; } = new();
    public static PrinterDto? MyPrinter { get; set; }
    /// <summary>Session override of the printer.</summary>
    public static string? SessionPrinterName { get; set; }

    /// <summary>
    /// Call after changing ApiBaseAddress, since the existing client was built with the old
    /// address.
    /// </summary>
    public static void ResetApi() => Api = new GatekeeperApiClient(ApiBaseAddress);

    public static async Task SelectEventAsync(EventDto ev)
    {
        CurrentEvent = ev;
        Roles = await Api.GetRolesAsync(ev.Id);
        Gates = await Api.GetGatesAsync(ev.Id);
        // Non-admins are bound to a gate; pin it now.
        var mine = Api.CurrentUser?.AssignedGateIds;
        // Null when the user has no assigned gates; otherwise the first listed gate that matches.
        MyGate = mine is { Count: > 0 }
            ? Gates.FirstOrDefault(g => mine.Contains(g.Id)) : null;
        await RefreshPrintersAsync();
        // A device pins to its assigned gate.
        if (Device is not null)
        {
            var assignedGate = (await Api.GetMyDeviceAsync()).GateId;
            // A device with no assigned gate keeps the full gate list; MyGate was chosen before
            // this narrowing.
            if (assignedGate is { } pinned)
                Gates = Gates.Where(g => g.Id == pinned).ToList();
        }

        // Dispose the previous event's store before reopening the same cache path.
        Store?.Dispose();
        Store = new OfflineStore(SecureStore.CachePath, new SecureStore.DpapiCacheKeyProvider());
        // Purge before OfflineGate reads the store, so a stale cursor and outbox are not reused.
        if (Store.IsStale(DateTimeOffset.UtcNow))
            Store.Purge(); // cache too old

        Gate = new OfflineGate(ev.Id, DeviceId, Store);
        Gate.ApplySync(await Api.SyncAsync(ev.Id, Gate.Cursor, Gate.OutboxDepth,
            AppVersion));
        // Admission mode comes from the synced gate state, not the event list entry.
        CurrentEvent = ev with { AdmissionMode = Gate.AdmissionMode };
    }

    /// <summary>Invalidates and reloads the event's printer list.</summary>
    public static async Task RefreshPrintersAsync()
    {
        if (CurrentEvent is null) return;
        Printers = await Api.GetPrintersAsync(CurrentEvent.Id);
        MyPrinter = await Api.GetMyPrinterAsync(CurrentEvent.Id);
        // A reloaded printer list clears any session printer override.
        SessionPrinterName = null;
    }

    /// <summary>
    /// One background sync cycle: upload the outbox, then pull changes.
    /// Returns true on success; false on any failure.
    /// </summary>
    public static async Task<bool> SyncOnceAsync()
    {
        if (Gate is null || CurrentEvent is null) return false;
        try
        {
            // Refresh the token shortly before it expires.
            if (Api.TokenExpiresAt is { } exp
                && exp - DateTimeOffset.UtcNow < TimeSpan.FromMinutes(3)
                && Api.RefreshToken is not null)
                await Api.RefreshAsync();

            // Upload at most 200 queued scans per cycle.
            var batch = Gate.TakeOutbox(200);
            if (batch.Count > 0)
                try
                {
                    await Api.UploadScansAsync(CurrentEvent.Id, new ScanUploadRequest(batch));
                    Gate.Acknowledge(batch);
                }
                catch
                {
                    // Requeue on failure so the scans are retried; rethrowing skips the pull and
                    // the cycle returns false.
                    Gate.Requeue(batch);
                    throw;
                }

            Gate.ApplySync(await Api.SyncAsync(CurrentEvent.Id, Gate.Cursor,
                Gate.OutboxDepth, AppVersion));
            CurrentEvent = CurrentEvent with { AdmissionMode = Gate.AdmissionMode };
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string AppVersion =>
        typeof(AppState).Assembly.GetName().Version?.ToString() ?? "0.0";

    public static async Task SignOutAsync()
    {
        await Api.SignOutAsync();
        // Purge before disposing, while the store is still open.
        Gate?.Purge();            // wipe the cache on sign-out
        Store?.Dispose();         // release the store
        Store = null;
        Gate = null;
        CurrentEvent = null;
    }
}
