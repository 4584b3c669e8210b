namespace Gatekeeper.Client;

/// <summary>Pure rules for badge-reader Enter admission (no UI dependency).</summary>
public static class GateScanKeyboard
{
    /// <summary>
    /// Enter may admit only while a reader payload is awaiting confirmation, the button is visible and enabled,
    /// and the Stage group still owns focus.
    /// </summary>
    public static bool ShouldAdmitOnEnter(
        bool hasPendingPayload,
        bool admitVisible,
        bool admitEnabled,
        bool stageHasFocus)
        => hasPendingPayload && admitVisible && admitEnabled && stageHasFocus;
}
