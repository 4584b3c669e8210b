/*
 * Stores a nonce for one device with an expiry time and a Used flag.
 */
namespace Gatekeeper.Domain.Entities;

/// <summary>
/// Single-use challenge-response nonce.
/// </summary>
public class DeviceChallenge
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public byte[] Nonce { get; set; } = [];
    public DateTimeOffset ExpiresAt { get; set; }
    public bool Used { get; set; }
}
