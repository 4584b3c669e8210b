namespace Gatekeeper.Client;

/// <summary>Result of extracting a photo archive into a registry folder.</summary>
public sealed record PhotoZipResult(int Matched, IReadOnlyList<string> Unmatched);
