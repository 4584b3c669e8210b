/*
 * Positional records carrying data for enrolment, challenges, login, refresh and MFA setup, with
 * value equality and no validation or behaviour.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

public record EnrolResponse(
    Guid DeviceId,
    string DeviceName,
    DeviceMode Mode,
    Guid? GateId);

public record ChallengeResponse(
    Guid ChallengeId,
    string NonceBase64,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Only username and password are non-nullable, so the record itself never requires a TOTP code,
/// device, challenge or signature in any combination.
/// </summary>
public record LoginRequestV2(
    string Username,
    string Password,
    string? TotpCode,
    Guid? DeviceId,
    Guid? ChallengeId,
    string? SignatureBase64,
    string? AppVersion);

public record LoginResponseV2(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string? RefreshToken,
    DateTimeOffset? RefreshExpiresAt,
    UserDto User,
    bool MfaSetupRequired);

public record RefreshRequest(string RefreshToken);

public record MfaSetupResponse(string SecretBase32, string OtpAuthUri);

public record MfaCodeRequest(string Code);
