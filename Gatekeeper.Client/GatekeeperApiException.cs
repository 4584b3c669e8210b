namespace Gatekeeper.Client;

/// <summary>A failed call to the server API: the HTTP status and the response body.</summary>
public sealed class GatekeeperApiException : Exception
{
    public GatekeeperApiException(int statusCode, string body)
        : base($"HTTP {statusCode}: {body}")
    {
        StatusCode = statusCode;
        Body = body;
    }

    /// <summary>
    /// HTTP status code the server returned for the failed call.
    /// </summary>
    public int StatusCode { get; }

    public string Body { get; }
}
