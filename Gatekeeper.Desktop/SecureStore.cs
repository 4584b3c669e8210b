/*
 * Keeps small per-user secrets in files under the Gatekeeper folder in local app data, sealed with
 * Windows DPAPI for the current user plus a fixed entropy value. Load and Save serve both the
 * device-key methods and the cache key provider. A file that fails to unseal is deleted and read
 * as missing, so callers then create fresh values.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Gatekeeper.Client;

namespace Gatekeeper.Desktop;

/// <summary>
/// DPAPI-sealed local files under %LocalAppData%\Gatekeeper.
/// </summary>
public static class SecureStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gatekeeper");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Gatekeeper.Desktop.v1");

    public static string CachePath => Path.Combine(Dir, "cache.db");

    private static byte[]? Load(string name)
    {
        string path = Path.Combine(Dir, name);
        if (!File.Exists(path)) return null;
        try
        {
            return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            File.Delete(path);   // unreadable: treat as absent
            return null;
        }
    }

    private static void Save(string name, byte[] value)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllBytes(Path.Combine(Dir, name),
            ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// The device.key payload is the 16 Guid bytes followed by the private key. Only a 48-byte
    /// payload is accepted, so the key must be 32 bytes; any other length yields null.
    /// </summary>
    public static (Guid deviceId, byte[] privateKey)? LoadDevice() =>
        Load("device.key") is { Length: 48 } data
            ? (new Guid(data.AsSpan(0, 16)), data[16..])
            : null;

    public static void SaveDevice(Guid deviceId, byte[] privateKey) =>
        Save("device.key", [.. deviceId.ToByteArray(), .. privateKey]);

    public static void ForgetDevice()
    {
        string path = Path.Combine(Dir, "device.key");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Offline-cache encryption key (DPAPI-sealed, created once).</summary>
    public sealed class DpapiCacheKeyProvider : ICacheKeyProvider
    {
        /// <summary>
        /// The first call creates and saves a 32-byte random key, and later calls reuse it; it is
        /// returned as 64 hex characters.
        /// </summary>
        public string GetKeyHex()
        {
            byte[]? key = Load("cache.key");
            if (key is null)
            {
                key = RandomNumberGenerator.GetBytes(32);
                Save("cache.key", key);
            }
            return Convert.ToHexString(key);
        }
    }
}
