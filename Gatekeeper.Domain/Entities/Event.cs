using Gatekeeper.Domain;

namespace Gatekeeper.Domain.Entities;

public class Event
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public EventStatus Status { get; set; }

    /// <summary>Ed25519 public key. Encoded into every QR code.</summary>
    public byte[] QrPublicKey { get; set; } = [];

    /// <summary>Ed25519 private key, DPAPI-protected. Never leaves the server.</summary>
    public byte[] QrPrivateKeyProtected { get; set; } = [];

    public AdmissionMode AdmissionMode { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public List<Role> Roles { get; set; } = [];
}
