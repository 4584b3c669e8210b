using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Gatekeeper.Domain.Security;

/// <summary>
/// Ed25519: stays well inside a QR code's budget
/// (64-byte signature + 16 + 16 bytes, before base32).
/// </summary>
/// <remarks>
/// Signing lives in Domain, not Infrastructure: the desktop signs and verifies the same
/// tokens on the same key. Domain already carries BouncyCastle for exactly this job.
/// </remarks>
public static class BadgeSigner
{
    public static (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var kp = gen.GenerateKeyPair();
        return (((Ed25519PublicKeyParameters)kp.Public).GetEncoded(),
                ((Ed25519PrivateKeyParameters)kp.Private).GetEncoded());
    }

    public static BadgeToken Sign(Guid attendeeId, int badgeVersion, Guid eventId, byte[] privateKey)
    {
        var signer = new Ed25519Signer();
        // Expects a 32-byte raw Ed25519 private key read from offset 0.
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        var msg = BadgeToken.SignedBytes(attendeeId, badgeVersion, eventId);
        signer.BlockUpdate(msg, 0, msg.Length);
        return new BadgeToken(attendeeId, badgeVersion, eventId, signer.GenerateSignature());
    }

    public static bool Verify(BadgeToken token, byte[] publicKey)
    {
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            var msg = BadgeToken.SignedBytes(token.AttendeeId, token.BadgeVersion, token.EventId);
            verifier.BlockUpdate(msg, 0, msg.Length);
            return verifier.VerifySignature(token.Signature);
        }
        catch { return false; }
    }
}
