/*
 * Denials are results numbered from Replay (10) up; DuplicateIn and OutWithoutIn are warnings.
 */
namespace Gatekeeper.Domain;

public static class ScanResultExtensions
{
    public static bool IsDenied(this ScanResult r) => r >= ScanResult.Replay;
    public static bool IsWarning(this ScanResult r) =>
        r is ScanResult.DuplicateIn or ScanResult.OutWithoutIn;
}
