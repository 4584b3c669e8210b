using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Gatekeeper.Domain.Security;

/// <summary>
/// A desktop station's identity and its proof-of-possession challenge.
///
/// Why this exists instead of giving the app a fixed secret: every copy of a binary shares
/// whatever is compiled into it, and a shared secret is no secret at all. Instead each
/// install generates its own Ed25519 key pair at pairing time. The server keeps only the
/// PUBLIC key; the private key never leaves the machine and never touches the network. To
/// claim a device the app signs a fresh, server-issued nonce — so a recording of one earlier
/// exchange is worthless, and the server needs no stored secret that could leak.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>A new station identity, as raw bytes for the local store.</summary>
    public static (byte[] PublicKey, byte[] PrivateKey) Generate() => BadgeSigner.GenerateKeyPair();

    /// <summary>The challenge message is domain-separated, so a station signature can never be
    /// replayed as a badge signature, or vice versa.</summary>
    private static byte[] Message(Guid deviceId, byte[] nonce)
    {
        // The tag prefixes every challenge, so these bytes can never equal the "V1" layout that
        // badges sign.
        var tag = "GK-DEVICE-CHALLENGE-V1"u8.ToArray();
        var id = deviceId.ToByteArray();
        // Nonce length is not fixed; the tag and the 16-byte device id come first, so the nonce
        // always starts at the same offset.
        byte[] msg = new byte[tag.Length + id.Length + nonce.Length];
        int p = 0;
        tag.CopyTo(msg, p); p += tag.Length;
        id.CopyTo(msg, p); p += id.Length;
        nonce.CopyTo(msg, p);
        return msg;
    }

    public static byte[] SignChallenge(byte[] privateKey, Guid deviceId, byte[] nonce)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        var msg = Message(deviceId, nonce);
        signer.BlockUpdate(msg, 0, msg.Length);
        return signer.GenerateSignature();
    }

    public static bool VerifyChallenge(byte[] publicKey, Guid deviceId, byte[] nonce, byte[] signature)
    {
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            var msg = Message(deviceId, nonce);
            verifier.BlockUpdate(msg, 0, msg.Length);
            return verifier.VerifySignature(signature);
        }
        catch { return false; }
    }
}
