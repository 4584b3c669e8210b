namespace Gatekeeper.Client;

/// <summary>
/// Supplies the cache encryption key as hex text.
/// </summary>
public interface ICacheKeyProvider
{
    /// <summary>Hex-encoded key for the encrypted cache.</summary>
    string GetKeyHex();
}
