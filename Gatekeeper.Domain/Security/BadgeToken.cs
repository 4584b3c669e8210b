namespace Gatekeeper.Domain.Security;

/// <summary>
/// The signed badge payload. This string IS the source of truth for offline
/// validation: the badge code printed on paper is only a human-readable label
/// for this token.
///
/// Wire format:  V1.<b32 attendee_id>.<decimal badge_version>.<b32 event_id>.<b32 signature>
///   • attendee_id, event_id — 16-byte UUIDs, RFC 4648 base32 without padding (case-insensitive).
///   • badge_version — monotonically increases; scanning an OLDER version than the server's
///     is "Revoked", so re-issuing a badge invalidates every code already out there.
///   • signature — Ed25519 over <see cref="SignedBytes"/>: "V1", attendee_id, badge_version
///     and event_id as raw bytes.
///
/// Deliberately short (~160 chars): it is rendered into a QR code, and every extra
/// character makes the QR coarser to scan.
/// </summary>
public sealed record BadgeToken(Guid AttendeeId, int BadgeVersion, Guid EventId, byte[] Signature)
{
    public const string Version = "V1";

    /// <summary>What is actually signed. Versioned so the format can evolve.</summary>
    public static byte[] SignedBytes(Guid attendeeId, int badgeVersion, Guid eventId)
    {
        // Layout: 2 bytes tag, 16 attendee, 4 version, 16 event, 38 bytes in all; offsets 2, 18
        // and 22 below must match.
        byte[] msg = new byte[2 + 16 + 4 + 16];
        "V1"u8.CopyTo(msg);
        attendeeId.ToByteArray().CopyTo(msg, 2);
        // BitConverter uses machine byte order, so signer and verifier must share endianness or
        // signatures will not match.
        BitConverter.GetBytes(badgeVersion).CopyTo(msg, 18);
        eventId.ToByteArray().CopyTo(msg, 22);
        return msg;
    }

    public override string ToString() =>
        string.Join('.', Version, Base32.Encode(AttendeeId.ToByteArray()), BadgeVersion.ToString(), Base32.Encode(EventId.ToByteArray()),
            Base32.Encode(Signature));

    public static bool TryParse(string? text, out BadgeToken? token)
    {
        token = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split('.');
        // The prefix is compared ignoring case, so a lowercased token still parses.
        if (parts.Length != 5 || !parts[0].Equals(Version, StringComparison.OrdinalIgnoreCase)) return false;
        // Decode base32-encoded attendee_id
        if (!Base32.TryDecode(parts[1], out var attendeeBytes) || attendeeBytes.Length != 16) return false;
        // Parse decimal badge_version
        if (!int.TryParse(parts[2], out var badgeVersion) || badgeVersion < 1) return false;
        // Decode base32-encoded event_id
        if (!Base32.TryDecode(parts[3], out var eventBytes) || eventBytes.Length != 16) return false;
        // Decode base32-encoded signature
        if (!Base32.TryDecode(parts[4], out var signature) || signature.Length != 64) return false;
        token = new BadgeToken(new Guid(attendeeBytes), badgeVersion, new Guid(eventBytes), signature);
        return true;
    }
}
