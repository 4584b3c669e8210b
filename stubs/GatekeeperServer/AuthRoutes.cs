using System.Security.Cryptography;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Gatekeeper.Domain.Security;
using static Gatekeeper.Server.Http;

namespace Gatekeeper.Server;

/// <summary>Sign-in, tokens, the authenticator, device pairing and staff users.</summary>
public static class AuthRoutes
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1), RefreshLifetime = TimeSpan.FromDays(14);

    public static void Map(WebApplication app, Db db)
    {
        app.MapPost("/auth/login", (LoginRequestV2 req) =>
        {
            var now = DateTimeOffset.UtcNow;
            var user = db.Users.FirstOrDefault(u => u.Username.Equals(req.Username, StringComparison.OrdinalIgnoreCase));
            if (user is null) return Status(401);
            if (user.LockedUntil > now) return Status(423);
            if (!Passwords.Verify(req.Password, user.PasswordHash)) return Failed(user, now);
            if (user.Status == UserStatus.Disabled) return Status(403);
            if (user.MfaEnabled)
            {
                if (string.IsNullOrWhiteSpace(req.TotpCode)) return Results.Json(new { error = "mfa_required" }, statusCode: 401);
                if (!Totp.Verify(Convert.FromBase64String(user.MfaSecretProtected!), req.TotpCode.Trim(), now)) return Failed(user, now);
            }

            Device? device = null;
            if (req.DeviceId is { } deviceId)
            {
                device = db.Devices.FirstOrDefault(d => d.Id == deviceId && !d.Revoked);
                var challenge = db.Challenges.FirstOrDefault(c => c.Id == req.ChallengeId && c.DeviceId == deviceId);
                if (device?.PublicKey is null || challenge is null || challenge.Used || challenge.ExpiresAt < now
                    || !DeviceIdentity.VerifyChallenge(device.PublicKey, deviceId, challenge.Nonce, SafeBase64(req.SignatureBase64)))
                    return Status(403);
                challenge.Used = true;
                device.LastSeenAt = now;
                device.AppVersion = req.AppVersion ?? device.AppVersion;
            }
            else if (user.Role.IsDeviceBound()) return Status(403);

            user.FailedLogins = 0;
            user.LastLoginAt = now;
            return Results.Ok(Issue(db, user, device?.Id, setupOnly: user.MfaRequired && !user.MfaEnabled));
        });

        app.MapPost("/auth/refresh", (RefreshRequest req) =>
        {
            var now = DateTimeOffset.UtcNow;
            var stored = db.RefreshTokens.FirstOrDefault(t => t.TokenHash == Passwords.Sha256(req.RefreshToken));
            var user = stored is null ? null : db.User(stored.UserId);
            if (stored is null || user is null || stored.RevokedAt is not null || stored.ExpiresAt < now || user.Status == UserStatus.Disabled)
                return Status(401);
            var login = Issue(db, user, stored.DeviceId, setupOnly: false);
            stored.RevokedAt = now;
            stored.ReplacedById = db.RefreshTokens[^1].Id;
            return Results.Ok(login);
        });

        app.MapPost("/auth/logout", (RefreshRequest req, HttpContext ctx) =>
        {
            var stored = db.RefreshTokens.FirstOrDefault(t => t.TokenHash == Passwords.Sha256(req.RefreshToken));
            if (stored is not null) stored.RevokedAt ??= DateTimeOffset.UtcNow;
            if (ctx.Items[nameof(Session)] is Session s) db.Sessions.Remove(s.Token);
            return Results.NoContent();
        });

        app.MapGet("/auth/me", (HttpContext ctx) =>
        {
            var s = ctx.Caller();
            return Results.Ok(new GatekeeperApiClient.MeDto(s.User.Id, s.User.Username, s.User.Role, s.User.AssignedCountries,
                s.DeviceId, s.User.MfaRequired && !s.User.MfaEnabled));
        });

        app.MapPost("/auth/mfa/setup", (HttpContext ctx) =>
        {
            var user = ctx.Caller().User;
            var secret = Totp.NewSecret();
            user.MfaSecretProtected = Convert.ToBase64String(secret);
            user.MfaEnabled = false;
            return Results.Ok(new MfaSetupResponse(Base32.Encode(secret), Totp.OtpAuthUri(secret, user.Username)));
        });

        app.MapPost("/auth/mfa/enable", (MfaCodeRequest req, HttpContext ctx) =>
        {
            var user = ctx.Caller().User;
            if (user.MfaSecretProtected is null || !Totp.Verify(Convert.FromBase64String(user.MfaSecretProtected), req.Code.Trim(), DateTimeOffset.UtcNow))
                return Invalid("code", "That code is not right. Check the clock on your phone and try again");
            user.MfaEnabled = true;
            return Results.Ok(Db.ToDto(user));
        });

        app.MapPost("/enrolment-codes", (EnrolmentCodeRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(StaffRole.Admin)) return Forbidden;
            if (string.IsNullOrWhiteSpace(req.DeviceName)) return Invalid("deviceName", "required");
            var code = Base32.Encode(RandomNumberGenerator.GetBytes(5));
            var entry = new EnrolmentCode
            {
                Id = Guid.NewGuid(), CodeHash = Passwords.Sha256(code), DeviceName = req.DeviceName.Trim(), Mode = req.Mode,
                EventId = req.EventId, GateId = req.GateId, CreatedByUserId = s.User.Id, CreatedAt = DateTimeOffset.UtcNow,
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15),
            };
            db.EnrolmentCodes.Add(entry);
            return Results.Ok(new EnrolmentCodeResponse(code, entry.ExpiresAt, entry.DeviceName));
        });

        app.MapPost("/devices/enrol", (EnrolRequest req) =>
        {
            var now = DateTimeOffset.UtcNow;
            var code = db.EnrolmentCodes.FirstOrDefault(c => c.CodeHash == Passwords.Sha256(req.Code.Trim().ToUpperInvariant()));
            if (code is null || code.UsedByDeviceId is not null || code.ExpiresAt < now)
                return Invalid("code", "This enrolment code is not valid or has expired");
            var key = SafeBase64(req.PublicKeyBase64);
            if (key.Length != 32) return Invalid("publicKey", "not an Ed25519 public key");
            var device = new Device
            {
                Id = Guid.NewGuid(), Name = code.DeviceName, EventId = code.EventId, Mode = code.Mode, GateId = code.GateId,
                PublicKey = key, EnrolledByUserId = code.CreatedByUserId, EnrolledAt = now, AppVersion = req.AppVersion,
            };
            db.Devices.Add(device);
            code.UsedByDeviceId = device.Id;
            code.UsedAt = now;
            return Results.Ok(new EnrolResponse(device.Id, device.Name, device.Mode, device.GateId));
        });

        app.MapPost("/devices/{id:guid}/challenge", (Guid id) =>
        {
            if (!db.Devices.Any(d => d.Id == id && !d.Revoked)) return Status(403);
            var challenge = new DeviceChallenge
            {
                Id = Guid.NewGuid(), DeviceId = id, Nonce = RandomNumberGenerator.GetBytes(32), ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2),
            };
            db.Challenges.Add(challenge);
            return Results.Ok(new ChallengeResponse(challenge.Id, Convert.ToBase64String(challenge.Nonce), challenge.ExpiresAt));
        });

        app.MapGet("/devices/me", (HttpContext ctx) =>
            db.Devices.FirstOrDefault(d => d.Id == ctx.Caller().DeviceId) is { } d
                ? Results.Ok(new DeviceDto(d.Id, d.Name, d.Mode, d.GateId, d.LastSeenAt, d.Revoked, d.AppVersion))
                : Results.NotFound());

        app.MapGet("/users", (HttpContext ctx) => ctx.Caller().Is(StaffRole.Admin, StaffRole.EventManager)
            ? Results.Ok(db.Users.OrderBy(u => u.Username).Select(Db.ToDto).ToList())
            : Forbidden);

        app.MapPost("/users", (CreateUserRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            if (!s.Is(StaffRole.Admin, StaffRole.EventManager) || (req.Role == StaffRole.Admin && !s.Is(StaffRole.Admin))) return Forbidden;
            if (req.Username.Trim().Length < 3 || req.Password.Length < 8)
                return Invalid("username/password", "username at least 3 characters, password at least 8");
            if (string.IsNullOrWhiteSpace(req.DisplayName)) return Invalid("displayName", "required");
            if (db.Users.Any(u => u.Username.Equals(req.Username.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Conflict("That username is taken");
            var user = new StaffUser
            {
                Id = Guid.NewGuid(), Username = req.Username.Trim(), DisplayName = req.DisplayName.Trim(),
                PasswordHash = Passwords.Hash(req.Password), Role = req.Role, CreatedAt = DateTimeOffset.UtcNow,
                AssignedCountries = [.. req.AssignedCountries ?? []], AssignedEventIds = [.. req.AssignedEventIds ?? []],
                AssignedPrinterIds = [.. req.AssignedPrinterIds ?? []], AssignedGateIds = [.. req.AssignedGateIds ?? []],
                MfaRequired = req.MfaRequired ?? true,
            };
            db.Users.Add(user);
            return Results.Ok(Db.ToDto(user));
        });

        app.MapPut("/users/{id:guid}", (Guid id, UpdateUserRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            var user = db.User(id);
            if (user is null) return Results.NotFound();
            if (!s.Is(StaffRole.Admin, StaffRole.EventManager)
                || ((user.Role == StaffRole.Admin || req.Role == StaffRole.Admin) && !s.Is(StaffRole.Admin))) return Forbidden;
            if (string.IsNullOrWhiteSpace(req.DisplayName)) return Invalid("displayName", "required");
            user.DisplayName = req.DisplayName.Trim();
            user.Role = req.Role;
            user.Status = req.Status;
            // A null list or flag was not sent: it keeps its value.
            if (req.AssignedCountries is not null) user.AssignedCountries = [.. req.AssignedCountries];
            if (req.AssignedEventIds is not null) user.AssignedEventIds = [.. req.AssignedEventIds];
            if (req.AssignedPrinterIds is not null) user.AssignedPrinterIds = [.. req.AssignedPrinterIds];
            if (req.AssignedGateIds is not null) user.AssignedGateIds = [.. req.AssignedGateIds];
            if (req.MfaRequired is { } required) user.MfaRequired = required;
            return Results.Ok(Db.ToDto(user));
        });

        app.MapPost("/users/{id:guid}/reset-password", (Guid id, ResetPasswordRequest req, HttpContext ctx) =>
        {
            var s = ctx.Caller();
            var user = db.User(id);
            if (user is null) return Results.NotFound();
            if (!s.Is(StaffRole.Admin, StaffRole.EventManager) || (user.Role == StaffRole.Admin && !s.Is(StaffRole.Admin))) return Forbidden;
            if (req.NewPassword.Length < 8) return Invalid("newPassword", "at least 8 characters");
            user.PasswordHash = Passwords.Hash(req.NewPassword);
            user.FailedLogins = 0;
            user.LockedUntil = null;
            if (req.ResetAuthenticator)
            {
                user.MfaEnabled = false;
                user.MfaSecretProtected = null;
            }
            return Results.Ok(Db.ToDto(user));
        });
    }

    /// <summary>A wrong password or code: the fifth failure in a row locks the account for 15 minutes.</summary>
    private static IResult Failed(StaffUser user, DateTimeOffset now)
    {
        if (++user.FailedLogins < 5) return Status(401);
        user.FailedLogins = 0;
        user.LockedUntil = now.AddMinutes(15);
        return Status(423);
    }

    private static LoginResponseV2 Issue(Db db, StaffUser user, Guid? deviceId, bool setupOnly)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new Session
        {
            Token = Passwords.NewToken(), User = user, DeviceId = deviceId, ExpiresAt = now + AccessLifetime, MfaSetupOnly = setupOnly,
        };
        db.Sessions[session.Token] = session;
        string? refresh = null;
        if (!setupOnly)
        {
            refresh = Passwords.NewToken();
            db.RefreshTokens.Add(new RefreshToken
            {
                Id = Guid.NewGuid(), UserId = user.Id, DeviceId = deviceId, TokenHash = Passwords.Sha256(refresh),
                CreatedAt = now, ExpiresAt = now + RefreshLifetime,
            });
        }
        return new LoginResponseV2(session.Token, session.ExpiresAt, refresh, refresh is null ? null : now + RefreshLifetime,
            Db.ToDto(user), setupOnly);
    }

    private static byte[] SafeBase64(string? text)
    {
        try { return Convert.FromBase64String(text ?? ""); }
        catch (FormatException) { return []; }
    }
}
