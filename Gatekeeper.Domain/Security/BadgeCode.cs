using System.Security.Cryptography;

namespace Gatekeeper.Domain.Security;

/// <summary>
/// The human-readable badge reference — the fifteen digits an attendee types
/// when their phone has no camera. NOT the source of truth: that is
/// <see cref="BadgeToken"/>. Has a check digit so transcription errors fail fast.
/// </summary>
public static class BadgeCode
{
    public const int Length = 15;

    public static string New()
    {
        Span<char> s = stackalloc char[Length];
        // Fourteen random digits, then one check digit, giving Length characters in all.
        for (int i = 0; i < Length - 1; i++) s[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        s[^1] = CheckDigit(s[..^1]);
        return new string(s);
    }

    public static bool IsValid(string? text) =>
        text is { Length: Length } && text.All(char.IsAsciiDigit) && CheckDigit(text.AsSpan(0, Length - 1)) == text[^1];

    /// <summary>
    /// Shape only, with no check-digit test, so a mistyped code still reads as an attempted code
    /// rather than some other input.
    /// </summary>
    public static bool LooksLikeCode(string? text) =>
        text is { Length: Length } && text.All(char.IsAsciiDigit);

    // Luhn — cheap, and adjacent-digit transposition (the usual typo) nearly always fails it.
    private static char CheckDigit(ReadOnlySpan<char> body)
    {
        int sum = 0;
        for (int i = 0; i < body.Length; i++)
        {
            // Walks from the rightmost body digit; the digit nearest the check position is
            // doubled, as Luhn requires once the check digit is appended.
            int d = body[body.Length - 1 - i] - '0';
            if (i % 2 == 0) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }
        // Example: sum 67 gives (10 - 7) % 10 = 3; sum 70 gives 0, not 10.
        return (char)('0' + (10 - sum % 10) % 10);
    }
}
