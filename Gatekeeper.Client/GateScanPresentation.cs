using Gatekeeper.Domain;

namespace Gatekeeper.Client;

/// <summary>
/// The gate UX policy shared by the shell and its behavioural tests:
/// these rules keep result holds and auto-admit predictable.
/// </summary>
public static class GateScanPresentation
{
    /// <summary>
    /// Used for every result except an un-admitted denial, so an overridden denial holds for this
    /// shorter time.
    /// </summary>
    public static readonly TimeSpan SuccessHold = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A denial stays one second longer than a success.
    /// </summary>
    public static readonly TimeSpan DenialHold = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A warning holds this long whether or not the scan was admitted.
    /// </summary>
    public static readonly TimeSpan DuplicateHold = TimeSpan.FromSeconds(3);

    /// <summary>How long a consumed scan stays on the panel.</summary>
    public static TimeSpan ResultHold(bool isDenied, bool admitted)
        => isDenied && !admitted ? DenialHold : SuccessHold;

    /// <summary>Like <see cref="ResultHold(bool, bool)"/>, but a warning hangs on the
    /// screen as long as a denial does, so the operator sees which badge it was.</summary>
    public static TimeSpan ResultHold(ScanResult result, bool admitted)
        => result.IsWarning() ? DuplicateHold : ResultHold(result.IsDenied(), admitted);

    /// <summary>
    /// Only a clean, admittable preview auto-admits, and only in automatic mode. Anything else
    /// stays the operator's decision.
    /// </summary>
    public static bool ShouldAutoAdmit(AdmissionMode mode, LocalScanResult preview)
        => mode == AdmissionMode.Automatic
           && preview.Result == ScanResult.Ok
           && preview.Admittable;
}
