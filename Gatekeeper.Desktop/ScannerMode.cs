/*
 * Enum listing two scanner modes.
 */
namespace Gatekeeper.Desktop;

public enum ScannerMode
{
    /// <summary>
    /// Value 0, so an unset ScannerMode is Keyboard.
    /// </summary>
    Keyboard,
    Serial,
}
