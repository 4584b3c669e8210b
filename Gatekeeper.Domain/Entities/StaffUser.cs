/*
 * Holds a staff account with username, display name, password hash and role, lists that limit it
 * to countries, events, printers and gates, MFA settings and secret, and failed-login and lock-out
 * fields.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Domain.Entities;

public class StaffUser
{
    public Guid Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public StaffRole Role { get; set; }

    /// <summary>
    /// What this person is allowed to see. No assigned countries means no country restriction.
    /// </summary>
    public List<string> AssignedCountries { get; set; } = [];
    public List<Guid> AssignedEventIds { get; set; } = [];
    public List<Guid> AssignedPrinterIds { get; set; } = [];
    public List<Guid> AssignedGateIds { get; set; } = [];
    /// <summary>
    /// This is computed from the list, so adding even one country code turns it from true to false.
    /// </summary>
    public bool SeesAllCountries => AssignedCountries.Count == 0;

    public bool MfaEnabled { get; set; }

    /// <summary>
    /// Defaults to true for a new account, while MfaEnabled defaults to false, so the two flags can
    /// disagree.
    /// </summary>
    public bool MfaRequired { get; set; } = true;

    public string? MfaSecretProtected { get; set; }
    public UserStatus Status { get; set; }
    public int FailedLogins { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
