/*
 * Pairs an access token and its expiry with the signed-in user's details.
 */
namespace Gatekeeper.Contracts;

public record LoginResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    UserDto User);
