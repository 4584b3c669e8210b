using Gatekeeper.Domain.Entities;
using Gatekeeper.Domain.Security;

namespace Gatekeeper.Domain.Scanning;

/// <summary>Everything the pure decision needs — no database, no clock.</summary>
public sealed record ScanContext(
    Attendee? Attendee,
    /// <summary>State before this scan.</summary>
    AttendeeState CurrentState,
    /// <summary>Most recent scan of this attendee, from any device.</summary>
    DateTimeOffset? LastScanAt,
    Guid? LastScanDeviceId,
    /// <summary>When the attendee was last scanned on a device OTHER than this one.</summary>
    DateTimeOffset? LastScanOnOtherDeviceAt);

public sealed record ScanEvaluation(ScanResult Result, AttendeeState NewState, bool Admittable)
{
    public bool IsDenied => Result.IsDenied();
}

/// <summary>
/// The whole business decision, as a pure function of signed inputs.
///
/// "Pure" is deliberate: it lets the desktop scanner run the exact same logic
/// fully offline, and lets the sync path re-run it to catch conflicts after the
/// fact.
/// </summary>
public static class ScanEvaluator
{
    /// <summary>Another device seeing the same badge this close together is treated
    /// as a replay of the code, not as a separate entry.</summary>
    public static readonly TimeSpan ReplayWindow = TimeSpan.FromSeconds(10);

    public static ScanEvaluation Evaluate(
        string rawPayload, Guid eventId, byte[] publicKey,
        ScanDirection direction, DateTimeOffset scannedAt, ScanContext ctx)
    {
        // Unparseable input reports InvalidSignature, the same as a forged one.
        if (!BadgeToken.TryParse(rawPayload, out var token) || token is null)
            return Deny(ScanResult.InvalidSignature, ctx);

        // The event check comes before signature verification, so a genuine badge for another
        // event shows as WrongEvent.
        if (token.EventId != eventId)
            return Deny(ScanResult.WrongEvent, ctx);

        if (!BadgeSigner.Verify(token, publicKey))
            return Deny(ScanResult.InvalidSignature, ctx);

        return Evaluate(token, direction, scannedAt, ctx);
    }

    public static ScanEvaluation Evaluate(BadgeToken token, ScanDirection direction,
        DateTimeOffset scannedAt, ScanContext ctx)
    {
        var a = ctx.Attendee;
        // Deleted attendees and mismatched ids both fall under UnknownBadge.
        if (a is null || a.DeletedAt is not null || a.Id != token.AttendeeId)
            return Deny(ScanResult.UnknownBadge, ctx);

        // Older than current ⇒ the badge has been re-issued since this code was made.
        // Newer means the attendee data at hand is stale; treating it as unknown
        // rather than revoked keeps a genuine revocation from looking like a mismatch.
        if (token.BadgeVersion < a.BadgeVersion || a.BadgeStatus == BadgeStatus.Revoked)
            return Deny(ScanResult.Revoked, ctx);
        if (token.BadgeVersion > a.BadgeVersion)
            return Deny(ScanResult.UnknownBadge, ctx);

        // Uses Duration(), so a scan on another device just before or just after this one counts
        // within the window.
        if (ctx.LastScanOnOtherDeviceAt is { } other &&
            (scannedAt - other).Duration() <= ReplayWindow)
            return Deny(ScanResult.Replay, ctx);

        var next = direction == ScanDirection.In ? AttendeeState.In : AttendeeState.Out;

        // A second In while already In is a warning and still admitted; state stays In.
        if (direction == ScanDirection.In && ctx.CurrentState == AttendeeState.In)
            return new ScanEvaluation(ScanResult.DuplicateIn, AttendeeState.In, Admittable: true);
        // Out from any state other than In is admitted as a warning and moves the attendee to Out.
        if (direction == ScanDirection.Out && ctx.CurrentState != AttendeeState.In)
            return new ScanEvaluation(ScanResult.OutWithoutIn, AttendeeState.Out, Admittable: true);

        return new ScanEvaluation(ScanResult.Ok, next, Admittable: true);
    }

    /// <summary>
    /// Denials never change state, so a refused scan leaves presence as it was.
    /// </summary>
    private static ScanEvaluation Deny(ScanResult r, ScanContext ctx) =>
        new(r, ctx.CurrentState, Admittable: false);
}
