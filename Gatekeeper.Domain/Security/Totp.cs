using System.Security.Cryptography;

namespace Gatekeeper.Domain.Security;

/// <summary>
/// RFC 6238 TOTP, the scheme Google Authenticator and every mainstream
/// authenticator app already speak. Written out by hand rather than pulling in
/// a library because the entire algorithm is about forty lines and has no state
/// worth abstracting — and Desktop needs the same code to verify offline.
/// </summary>
public static class Totp
{
    public const int Digits = 6;
    public const int StepSeconds = 30;

    /// <summary>A fresh 160-bit secret, the RFC's suggested minimum.</summary>
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(20);

    public static string Code(byte[] secret, long unixSeconds)
    {
        // Step counter: at 90 seconds it is 3, sent as 8 big-endian bytes per the RFC.
        var counter = BitConverter.GetBytes(unixSeconds / StepSeconds);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(secret, counter);

        // Dynamic truncation: the low nibble of the last byte picks a 4-byte window, at most 15 +
        // 3 = 18 inside the 20-byte SHA-1 hash.
        int offset = hash[^1] & 0x0F;
        // The top bit is masked so the value stays a non-negative 31-bit int.
        int bin = ((hash[offset] & 0x7F) << 24)
                | (hash[offset + 1] << 16)
                | (hash[offset + 2] << 8)
                |  hash[offset + 3];

        // Keeps the last six decimal digits, left-padded with zeros, so 42 becomes "000042".
        return (bin % (int)Math.Pow(10, Digits)).ToString($"D{Digits}");
    }

    /// <summary>Accepts the current step and <paramref name="window"/> steps either side, so a
    /// phone whose clock drifted half a minute is still admitted.</summary>
    public static bool Verify(byte[] secret, string code, DateTimeOffset now, int window = 1)
    {
        // Shape is checked first, so each comparison below is between equal-length ASCII strings.
        if (string.IsNullOrWhiteSpace(code) || code.Length != Digits || !code.All(char.IsAsciiDigit))
            return false;

        long t = now.ToUnixTimeSeconds();
        // With window 1, three codes are accepted, covering roughly 90 seconds.
        for (int step = -window; step <= window; step++)
        {
            // Constant-time comparison, so timing does not reveal how many leading digits matched.
            if (CryptographicOperations.FixedTimeEquals(Text(Code(secret, t + step * StepSeconds)), Text(code)))
                return true;
        }
        return false;
    }

    private static byte[] Text(string s) => System.Text.Encoding.ASCII.GetBytes(s);

    /// <summary>The otpauth:// URI a QR code carries, for enrolling an authenticator app.</summary>
    public static string OtpAuthUri(byte[] secret, string account, string issuer = "Gatekeeper") =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}" +
        $"?secret={Base32.Encode(secret)}&issuer={Uri.EscapeDataString(issuer)}" +
        $"&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
}
