/*
 * Turns any text into a Windows file name, falling back to "download" when nothing usable remains.
 */
namespace Gatekeeper.Client;

public static class WindowsFileName
{
    private const string InvalidCharacters = "<>:\"/\\|?*";

    public static string Sanitize(string value)
    {
        var s = new string(value.Select(c => c < ' ' || InvalidCharacters.Contains(c) ? '_' : c).ToArray()).TrimEnd(' ', '.');
        return string.IsNullOrWhiteSpace(s) ? "download" : s;
    }
}
