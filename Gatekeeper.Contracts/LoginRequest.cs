/*
 * Credentials for signing in, with optional device and app version details.
 */
namespace Gatekeeper.Contracts;

public record LoginRequest(
    string Username,
    string Password,
    string? DeviceId = null,
    string? AppVersion = null);
