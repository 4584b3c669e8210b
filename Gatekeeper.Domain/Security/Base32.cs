namespace Gatekeeper.Domain.Security;

/// <summary>
/// RFC 4648 base32 without padding: uppercase letters and 2–7, all inside the
/// QR-alphanumeric alphabet, with case-insensitive decoding — so someone retyping
/// a code by hand need not mind the case.
/// </summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        // Capacity is the output length rounded up: 16 bytes give (128 + 4) / 5 = 26 characters.
        var sb = new System.Text.StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }
        }
        // Leftover bits are left-aligned and zero-padded into one final character; for 16 bytes, 3
        // bits remain.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return sb.ToString();
    }

    public static bool TryDecode(string text, out byte[] result)
    {
        result = Array.Empty<byte>();
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        // Upper-casing first is what makes decoding case-insensitive.
        foreach (var raw in text.ToUpperInvariant())
        {
            int v = Alphabet.IndexOf(raw);
            // Padding '=' and whitespace are not in the alphabet, so they fail the decode.
            if (v < 0) return false;
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                // Trailing bits that never fill a whole byte are dropped, which undoes the zero
                // padding added by Encode.
                bytes.Add((byte)((buffer >> bits) & 0xFF));
            }
        }
        result = bytes.ToArray();
        return true;
    }
}
