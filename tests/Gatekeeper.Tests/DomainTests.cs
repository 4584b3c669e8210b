/*
 * Unit tests for the domain rules: badge tokens signed and parsed as text, Base32, badge codes
 * with a check digit, time-based one-time codes, device challenge signatures, and the scan
 * evaluator that turns a scanned text and an attendee's current state into a result. Key pairs
 * come from the generate helpers at run time, so no test depends on stored keys. The scan tests
 * sign real tokens and change one input per case against a fixed clock: version, event, key, prior
 * state or another device's last scan. That way each expected result traces back to that one
 * change.
 */
using System.Text;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Gatekeeper.Domain.Scanning;
using Gatekeeper.Domain.Security;

namespace Gatekeeper.Tests;

public class BadgeTokenTests
{
    /// <summary>
    /// One key pair, created once in a static field and shared by every test in this class.
    /// </summary>
    private static readonly (byte[] Public, byte[] Private) Keys = BadgeSigner.GenerateKeyPair();

    [Fact]
    public void Signed_token_survives_text_round_trip_and_verifies()
    {
        var token = BadgeSigner.Sign(Guid.NewGuid(), 3, Guid.NewGuid(), Keys.Private);
        // Lower-casing the whole text before parsing shows the parser ignores letter case, and the
        // version must come back as 3.
        Assert.True(BadgeToken.TryParse(token.ToString().ToLowerInvariant(), out var parsed));
        Assert.Equal((token.AttendeeId, 3, token.EventId), (parsed!.AttendeeId, parsed.BadgeVersion, parsed.EventId));
        Assert.True(BadgeSigner.Verify(parsed, Keys.Public));
    }

    [Fact]
    public void Changed_version_signature_or_key_fails_verification()
    {
        var token = BadgeSigner.Sign(Guid.NewGuid(), 1, Guid.NewGuid(), Keys.Private);
        // The signature is cloned so that flipping the low bit of its first byte leaves the
        // original token intact for the other checks.
        var flipped = (byte[])token.Signature.Clone();
        flipped[0] ^= 1;
        // The with copy keeps the original signature, so this failure shows that the version is
        // covered by the signature.
        Assert.False(BadgeSigner.Verify(token with { BadgeVersion = 2 }, Keys.Public));
        Assert.False(BadgeSigner.Verify(token with { Signature = flipped }, Keys.Public));
        // A freshly generated public key is not the signing key's partner, so the genuine token
        // must not verify.
        Assert.False(BadgeSigner.Verify(token, BadgeSigner.GenerateKeyPair().PublicKey));
    }

    /// <summary>
    /// Null, empty, a different prefix, too few parts and a five-part text with filler parts must
    /// each fail and leave the out value null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("V2.AAAA.1.AAAA.AAAA")]
    [InlineData("V1.onlyfour.1.parts")]
    [InlineData("V1.AAAA.1.AAAA.AAAA")]
    public void Malformed_texts_are_refused(string? text)
    {
        Assert.False(BadgeToken.TryParse(text, out var token));
        Assert.Null(token);
    }

    [Fact]
    public void Malformed_parts_of_a_real_token_are_refused()
    {
        var parts = BadgeSigner.Sign(Guid.NewGuid(), 1, Guid.NewGuid(), Keys.Private).ToString().Split('.');
        // With rebuilds the real token with one dot-separated part replaced, so each assertion
        // breaks exactly one field.
        string With(int i, string v) { var p = (string[])parts.Clone(); p[i] = v; return string.Join('.', p); }
        // A zero or non-numeric third part is refused.
        Assert.False(BadgeToken.TryParse(With(2, "0"), out _));
        Assert.False(BadgeToken.TryParse(With(2, "x"), out _));
        // A trailing '=' on the second part is refused. Cutting 4 characters from the fourth part
        // or 8 from the fifth is also refused, so these fields must keep their full length.
        Assert.False(BadgeToken.TryParse(With(1, parts[1] + "="), out _));
        Assert.False(BadgeToken.TryParse(With(3, parts[3][..^4]), out _));
        Assert.False(BadgeToken.TryParse(With(4, parts[4][..^8]), out _));
    }

    [Fact]
    public void Base32_matches_rfc4648_and_decodes_any_case()
    {
        // Encoding adds no padding. Decoding accepts lower case but refuses '=' padding and '1',
        // which is outside the Base32 alphabet.
        Assert.Equal("MZXW6YTBOI", Base32.Encode("foobar"u8));
        Assert.True(Base32.TryDecode("mzxw6ytboi", out var bytes));
        Assert.Equal("foobar", Encoding.ASCII.GetString(bytes));
        Assert.False(Base32.TryDecode("MZXW6YTBOI======", out _));
        Assert.False(Base32.TryDecode("MZ1W", out _));
    }
}

public class BadgeCodeTests
{
    [Fact]
    public void New_codes_are_valid_fifteen_digits()
    {
        var code = BadgeCode.New();
        Assert.Equal(BadgeCode.Length, code.Length);
        Assert.True(BadgeCode.IsValid(code));
    }

    [Fact]
    public void Typos_fail_the_check_digit_but_keep_the_shape()
    {
        // Single throws unless exactly one appended digit makes the fourteen-digit body valid, so
        // this also proves the check digit is unique.
        const string code = "79927398713000"; // body; append the check digit that IsValid accepts
        var valid = Enumerable.Range(0, 10).Select(d => code + d).Single(BadgeCode.IsValid);
        // The changed code raises the fourth digit by one, wrapping 9 to 0, so the body's 2
        // becomes 3; the swapped code exchanges the third and fourth digits, 9 and 2.
        var changed = valid[..3] + (char)('0' + (valid[3] - '0' + 1) % 10) + valid[4..];
        var swapped = valid[..2] + valid[3] + valid[2] + valid[4..];
        // Equal adjacent digits would swap into the same code, so this guards the swap case.
        Assert.NotEqual(valid, swapped);
        foreach (var typo in new[] { changed, swapped })
        {
            // A typo keeps the shape, so LooksLikeCode still accepts it while IsValid refuses it.
            Assert.False(BadgeCode.IsValid(typo));
            Assert.True(BadgeCode.LooksLikeCode(typo));
        }
        // Fourteen characters, or fifteen ending in a letter, do not look like a code.
        Assert.False(BadgeCode.LooksLikeCode(valid[..14]));
        Assert.False(BadgeCode.LooksLikeCode(valid[..14] + "a"));
    }
}

public class TotpTests
{
    /// <summary>
    /// The ASCII bytes of a twenty-digit string serve as the shared key for every test in this
    /// class.
    /// </summary>
    private static readonly byte[] Secret = "12345678901234567890"u8.ToArray();

    /// <summary>
    /// Times are Unix seconds; 20000000000 is beyond int range, so the parameter is long.
    /// </summary>
    [Theory]
    [InlineData(59, "287082")]
    [InlineData(1111111109, "081804")]
    [InlineData(1111111111, "050471")]
    [InlineData(1234567890, "005924")]
    [InlineData(2000000000, "279037")]
    [InlineData(20000000000, "353130")]
    public void Code_matches_rfc6238_sha1_vectors(long time, string expected) =>
        Assert.Equal(expected, Totp.Code(Secret, time));

    [Fact]
    public void Verify_accepts_one_step_either_side_and_refuses_two()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1234567890);
        long t = now.ToUnixTimeSeconds();
        // Codes for 30 seconds either side verify at the same instant, codes 60 seconds either
        // side don't, and a code containing a letter is refused.
        Assert.True(Totp.Verify(Secret, Totp.Code(Secret, t), now));
        Assert.True(Totp.Verify(Secret, Totp.Code(Secret, t - 30), now));
        Assert.True(Totp.Verify(Secret, Totp.Code(Secret, t + 30), now));
        Assert.False(Totp.Verify(Secret, Totp.Code(Secret, t + 60), now));
        Assert.False(Totp.Verify(Secret, Totp.Code(Secret, t - 60), now));
        Assert.False(Totp.Verify(Secret, "12a456", now));
    }

    [Fact]
    public void OtpAuthUri_carries_the_secret_in_base32()
    {
        var uri = Totp.OtpAuthUri(Secret, "ana@example.org");
        // The label is prefixed "Gatekeeper:" and '@' is percent-encoded; the "&" after the secret
        // shows that more query parameters follow it.
        Assert.StartsWith("otpauth://totp/Gatekeeper:ana%40example.org?", uri);
        Assert.Contains("secret=" + Base32.Encode(Secret) + "&", uri);
    }
}

public class DeviceIdentityTests
{
    [Fact]
    public void Signed_challenge_verifies_only_for_its_device_nonce_and_key()
    {
        var (pub, priv) = DeviceIdentity.Generate();
        var device = Guid.NewGuid();
        var nonce = new byte[32];
        Random.Shared.NextBytes(nonce);
        var sig = DeviceIdentity.SignChallenge(priv, device, nonce);
        // Each later check changes one input (device id, nonce or key), so the signature is bound
        // to all three.
        Assert.True(DeviceIdentity.VerifyChallenge(pub, device, nonce, sig));
        Assert.False(DeviceIdentity.VerifyChallenge(pub, Guid.NewGuid(), nonce, sig));
        Assert.False(DeviceIdentity.VerifyChallenge(pub, device, new byte[32], sig));
        Assert.False(DeviceIdentity.VerifyChallenge(DeviceIdentity.Generate().PublicKey, device, nonce, sig));
    }
}

public class ScanEvaluatorTests
{
    private static readonly (byte[] Public, byte[] Private) Keys = BadgeSigner.GenerateKeyPair();
    private static readonly Guid EventId = Guid.NewGuid();
    /// <summary>
    /// A fixed clock makes the replay window checks exact to the second.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Attendees default to badge version 2, so tests can sign tokens one version older or newer.
    /// </summary>
    private static Attendee Person(int version = 2) => new() { Id = Guid.NewGuid(), EventId = EventId, BadgeVersion = version };

    /// <summary>
    /// Signs a real token for the attendee, or for a random id when a is null. The version defaults
    /// to the attendee's own, and the event and verifying key can be overridden one at a time. The
    /// token is then evaluated against the fixed clock with the given prior state and another
    /// device's last scan time.
    /// </summary>
    private static ScanEvaluation Scan(Attendee? a, ScanDirection dir, AttendeeState state = AttendeeState.None,
        int? version = null, DateTimeOffset? otherDeviceAt = null, Guid? eventId = null, byte[]? key = null)
    {
        var id = a?.Id ?? Guid.NewGuid();
        var token = BadgeSigner.Sign(id, version ?? a?.BadgeVersion ?? 1, eventId ?? EventId, Keys.Private);
        return ScanEvaluator.Evaluate(token.ToString(), EventId, key ?? Keys.Public, dir, Now,
            new ScanContext(a, state, null, null, otherDeviceAt));
    }

    [Fact]
    public void Admits_in_and_out_with_new_state()
    {
        var a = Person();
        // Ok moves None to In and In to Out, and both scans are admittable.
        Assert.Equal(new ScanEvaluation(ScanResult.Ok, AttendeeState.In, true), Scan(a, ScanDirection.In));
        Assert.Equal(new ScanEvaluation(ScanResult.Ok, AttendeeState.Out, true), Scan(a, ScanDirection.Out, AttendeeState.In));
    }

    [Fact]
    public void Warnings_are_admitted()
    {
        var a = Person();
        // Scanning in someone already in gives DuplicateIn and keeps In. Scanning out someone
        // never in gives OutWithoutIn and sets Out. Both are admittable warnings, not denials.
        var dup = Scan(a, ScanDirection.In, AttendeeState.In);
        Assert.Equal((ScanResult.DuplicateIn, AttendeeState.In, true), (dup.Result, dup.NewState, dup.Admittable));
        var outFirst = Scan(a, ScanDirection.Out, AttendeeState.None);
        Assert.Equal((ScanResult.OutWithoutIn, AttendeeState.Out, true), (outFirst.Result, outFirst.NewState, outFirst.Admittable));
        Assert.True(outFirst.Result.IsWarning());
        Assert.False(outFirst.IsDenied);
    }

    [Fact]
    public void Another_device_within_ten_seconds_is_a_replay()
    {
        var a = Person();
        // Another device's scan from 10 seconds before, or one stamped 5 seconds after now, falls
        // inside the window; 11 seconds before is outside and gives Ok.
        Assert.Equal(ScanResult.Replay, Scan(a, ScanDirection.In, otherDeviceAt: Now.AddSeconds(-10)).Result);
        Assert.Equal(ScanResult.Replay, Scan(a, ScanDirection.In, otherDeviceAt: Now.AddSeconds(5)).Result);
        Assert.Equal(ScanResult.Ok, Scan(a, ScanDirection.In, otherDeviceAt: Now.AddSeconds(-11)).Result);
    }

    [Fact]
    public void Old_versions_and_revoked_badges_are_revoked_newer_unknown()
    {
        var a = Person(version: 2);
        // With the attendee at version 2, a version 1 token is Revoked and a version 3 token is
        // UnknownBadge; a revoked badge at the current version is Revoked too.
        Assert.Equal(ScanResult.Revoked, Scan(a, ScanDirection.In, version: 1).Result);
        Assert.Equal(ScanResult.UnknownBadge, Scan(a, ScanDirection.In, version: 3).Result);
        a.BadgeStatus = BadgeStatus.Revoked;
        Assert.Equal(ScanResult.Revoked, Scan(a, ScanDirection.In).Result);
    }

    [Fact]
    public void Deleted_missing_foreign_and_forged_badges_are_denied_and_keep_state()
    {
        var deleted = Person();
        deleted.DeletedAt = Now;
        // Every case starts from In and scans Out, so an unchanged In state proves a denial never
        // moves the attendee.
        var cases = new[]
        {
            (ScanResult.UnknownBadge, Scan(deleted, ScanDirection.Out, AttendeeState.In)),
            (ScanResult.UnknownBadge, Scan(null, ScanDirection.Out, AttendeeState.In)),
            (ScanResult.WrongEvent, Scan(Person(), ScanDirection.Out, AttendeeState.In, eventId: Guid.NewGuid())),
            (ScanResult.InvalidSignature, Scan(Person(), ScanDirection.Out, AttendeeState.In, key: BadgeSigner.GenerateKeyPair().PublicKey)),
        };
        foreach (var (expected, eval) in cases)
        {
            Assert.Equal(expected, eval.Result);
            Assert.True(eval.IsDenied);
            Assert.False(eval.Admittable);
            Assert.Equal(AttendeeState.In, eval.NewState);
        }
        // Text that does not parse as a token reports InvalidSignature and keeps the prior Out
        // state.
        var garbage = ScanEvaluator.Evaluate("not a badge", EventId, Keys.Public, ScanDirection.In, Now,
            new ScanContext(null, AttendeeState.Out, null, null, null));
        Assert.Equal((ScanResult.InvalidSignature, AttendeeState.Out), (garbage.Result, garbage.NewState));
    }

    [Fact]
    public void Every_denial_is_numbered_at_or_above_replay()
    {
        // Calls the IsDenied extension on each ScanResult directly: the five denial results give
        // true, and Ok and the two warnings give false.
        Assert.All(new[] { ScanResult.Replay, ScanResult.UnknownBadge, ScanResult.InvalidSignature, ScanResult.WrongEvent, ScanResult.Revoked },
            r => Assert.True(r.IsDenied()));
        Assert.All(new[] { ScanResult.Ok, ScanResult.DuplicateIn, ScanResult.OutWithoutIn }, r => Assert.False(r.IsDenied()));
    }
}
