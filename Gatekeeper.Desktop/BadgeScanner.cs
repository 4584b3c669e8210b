using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Gatekeeper.Desktop;

public sealed class ScannerSettings
{
    /// <summary>Keyboard for a USB-HID "keyboard wedge" scanner, Serial for one on a COM port.</summary>
    public ScannerMode Mode { get; set; }
    public string? PortName { get; set; }
    public int BaudRate { get; set; } = 9600;
}

/// <summary>
/// Picks up badge-barcode scans. Keyboard mode watches raw key events (which also blocks the scanner's
/// keystrokes leaking into focused fields); serial mode reads a COM port (Bluetooth pairs as one).
/// Every raw string is normalised with <see cref="BadgeScanner.Normalize"/>.
/// </summary>
public static class BadgeScanner
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gatekeeper", "scanner.json");

    public static ScannerSettings Settings { get; private set; } = LoadSettings();
    public static string Status { get; private set; } = "";
    /// <summary>False when the configured source couldn't be opened (e.g. COM port still missing).</summary>
    public static bool IsHealthy { get; private set; }
    public static event Action<string>? Scanned;
    public static event Action? StatusChanged;

    public static DateTime? LastScanAt { get; private set; }
    public static string? LastRaw { get; private set; }

    // ── keyboard mode (USB-HID keyboard wedge / Bluetooth keyboard emulation) ──────────────────────
    //
    // A scanner emits the whole badge within tens of ms, a human types slower — so a burst of rapidly
    // successive keys is buffered and its keys are swallowed (Handled). The buffer commits on the
    // arrival of Tab/Enter or after a short idle gap.
    private const int MaxGapMs = 60;
    private const int MinLength = 10;
    /// <summary>Longest pause that still continues an established burst or lets a terminator commit it.</summary>
    private const int MaxPauseInScanMs = 1000;
    private static UIElement? _root;
    private static readonly StringBuilder _keys = new();
    private static DispatcherQueueTimer? _idle;
    private static long _lastKeyTicks;
    private static int _fastKeys;
    /// <summary>
    /// The delegate is kept in a field so RemoveHandler gets the same instance that AddHandler
    /// registered.
    /// </summary>
    private static readonly KeyEventHandler KeyHandler = OnPreviewKeyDown;

    // ── serial mode ────────────────────────────────────────────────────────────────────────────────
    private static DispatcherQueue? _dispatcher;
    private static SerialPort? _port;
    private static readonly StringBuilder _serial = new();

    /// <summary>Commits a confirmed scan that ends without Tab/Enter, 1.5s after the last key.</summary>
    private static DispatcherQueueTimer? CreateIdleTimer()
    {
        if (_dispatcher is null) return null;
        var timer = _dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1500);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var candidate = _keys.ToString();
            // This uses the same rule as a terminator commit minus the pause check, since 1.5 s of
            // quiet has already gone by.
            if (candidate.Length >= MinLength && _fastKeys >= 8)
            {
                _keys.Clear();
                _fastKeys = 0;
                Raise(candidate);
            }
        };
        return timer;
    }

    /// <summary>
    /// Start listening against <paramref name="root"/>'s visual tree (keyboard mode) or the
    /// configured COM port (serial mode).
    /// Idempotent; call again after changing <see cref="Settings"/> via <see cref="Apply"/>.
    /// </summary>
    public static void Start(UIElement root)
    {
        // Stop runs first, so calling this again never attaches a second key handler or leaves a
        // second port open.
        Stop();
        _root = root;
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        if (Settings.Mode == ScannerMode.Serial)
        {
            OpenSerial();
        }
        else
        {
            // handledEventsToo lets the handler see keys that a focused control has already marked
            // Handled.
            root.AddHandler(UIElement.PreviewKeyDownEvent, KeyHandler, handledEventsToo: true);
            SetStatus("Scanner ready · USB/Bluetooth keyboard mode", healthy: true);
        }
    }

    /// <summary>Detach all listeners (window closing or settings changed).</summary>
    public static void Stop()
    {
        _root?.RemoveHandler(UIElement.PreviewKeyDownEvent, KeyHandler);
        _root = null;
        if (_port is not null)
        {
            // Closing can throw when the device has vanished; the port is disposed and dropped
            // either way.
            try { _port.DataReceived -= OnSerialData; _port.Close(); } catch { }
            _port.Dispose();
            _port = null;
        }
        _idle?.Stop();
        _idle = null;
        _keys.Clear();
        _serial.Clear();
        _fastKeys = 0;
    }

    /// <summary>Persist new settings and reconnect with them.</summary>
    public static void Apply(ScannerSettings settings)
    {
        Settings = settings;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch { }
        // Before Start has run there's no root, so the settings are only stored and take effect on
        // the first Start.
        if (_root is not null) Start(_root);
    }

    private static ScannerSettings LoadSettings()
    {
        try
        {
            // A missing, unreadable or null settings file falls back to defaults: keyboard mode at
            // 9600 baud.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<ScannerSettings>(File.ReadAllText(SettingsPath)) ?? new ScannerSettings()
                : new ScannerSettings();
        }
        catch { return new ScannerSettings(); }
    }

    /// <summary>COM ports for the settings picker (a paired Bluetooth scanner shows up as one).</summary>
    public static string[] SerialPorts()
    {
        // The shortest names sort first, so COM2 comes before COM10.
        try { return SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToArray(); }
        catch { return Array.Empty<string>(); }
    }

    // ── keyboard mode ──────────────────────────────────────────────────────────────────────────────

    private static void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_root is null || DialogOpen()) return;
        var isTerminator = e.Key is VirtualKey.Tab or VirtualKey.Enter;
        // Only keys that map to a badge character or end a burst are examined, and they don't
        // change the gap timing.
        if (!isTerminator && CharFor(e.Key) is null) return; // modifiers, F-keys, … pass straight through

        var now = Environment.TickCount64;
        var gap = now - _lastKeyTicks;
        _lastKeyTicks = now;

        if (isTerminator)
        {
            // ── end of the burst: commit a confirmed scan ──
            var candidate = _keys.ToString();
            // A terminator commits only after at least MinLength characters, 8 fast gaps and a
            // pause under MaxPauseInScanMs. Anything less is treated as typing, and the buffer is
            // thrown away either way.
            var wasScan = candidate.Length >= MinLength && gap <= MaxPauseInScanMs && _fastKeys >= 8;
            _keys.Clear();
            _fastKeys = 0;
            _idle?.Stop();
            // A lone Tab/Enter is a normal keystroke (Tab between fields must keep working) — only
            // swallow a terminator that closes a scanner burst.
            if (wasScan) e.Handled = true;
            if (wasScan) Raise(candidate);
            return;
        }

        var ch = CharFor(e.Key)!.Value;
        if (gap <= MaxGapMs)
        {
            _fastKeys++;
        }
        else if (_fastKeys < 3 || gap > MaxPauseInScanMs)
        {
            // A short pause inside an established burst keeps the buffer; anything else starts over.
            _keys.Clear();
            _fastKeys = 0;
        }
        _keys.Append(ch);
        // Swallow the burst's keystrokes so they never land in whatever field is focused.
        if (_fastKeys >= 2) e.Handled = true;
        // The timer needs the dispatcher captured in Start. Before that it stays null and only a
        // terminator can commit.
        _idle ??= CreateIdleTimer();
        _idle?.Stop();
        _idle?.Start();
    }

    /// <summary>
    /// This maps virtual-key codes and ignores Shift and the keyboard layout, so letters always
    /// come out upper-case and only digits, A–Z and . - : / reach the buffer.
    /// </summary>
    private static char? CharFor(VirtualKey key)
    {
        var v = (int)key;
        if (v >= 65 && v <= 90) return (char)v;         // A–Z
        if (v >= 48 && v <= 57) return (char)v;         // 0–9
        if (v >= 96 && v <= 105) return (char)('0' + (v - 96));
        return v switch
        {
            110 or 190 => '.',   // decimal-point key, '.'
            109 or 189 => '-',   // numpad '−' and '-'
            186 => ':',          // ':' (US layout)
            111 or 191 => '/',   // numpad '/' and '/'
            _ => null,
        };
    }

    private static bool DialogOpen()
    {
        // While a ContentDialog is open, its keys belong to it and are not treated as scans.
        try
        {
            var xr = _root?.XamlRoot;
            return xr is not null && VisualTreeHelper.GetOpenPopupsForXamlRoot(xr).Any(p => p.Child is ContentDialog);
        }
        catch { return false; }
    }

    // ── serial mode ────────────────────────────────────────────────────────────────────────────────

    private static void OpenSerial()
    {
        if (string.IsNullOrWhiteSpace(Settings.PortName))
        {
            SetStatus("Serial mode: no COM port chosen · open Scanner settings", healthy: false);
            return;
        }
        try
        {
            _port = new SerialPort(Settings.PortName, Settings.BaudRate)
            {
                ReadTimeout = 500,
                Encoding = Encoding.ASCII,
                DtrEnable = true,
                RtsEnable = true,
            };
            _port.DataReceived += OnSerialData;
            _port.Open();
            SetStatus($"Scanner connected · {Settings.PortName} ({Settings.BaudRate} baud)", healthy: true);
        }
        catch (Exception ex)
        {
            _port?.Dispose();
            _port = null;
            SetStatus($"Can't open {Settings.PortName}: {ex.Message.TrimEnd('.')}. Check the scanner is paired/connected, or pick another port.", healthy: false);
        }
    }

    private static void OnSerialData(object sender, SerialDataReceivedEventArgs e)
    {
        string chunk;
        try { chunk = _port?.ReadExisting() ?? ""; } catch { return; }
        var lines = new List<string>();
        // DataReceived runs on a pool thread. The lock guards the buffer, and each full line is
        // handed to the UI thread before Raise runs.
        lock (_serial)
        {
            foreach (var c in chunk)
            {
                // CR, LF and Tab all end a line; empty lines between them, such as the LF of a
                // CRLF pair, are dropped.
                if (c is '\r' or '\n' or '\t')
                {
                    if (_serial.Length > 0) { lines.Add(_serial.ToString()); _serial.Clear(); }
                }
                else _serial.Append(c);
            }
        }
        foreach (var line in lines) _dispatcher?.TryEnqueue(() => Raise(line));
    }

    // ── shared ─────────────────────────────────────────────────────────────────────────────────────

    private static void Raise(string raw)
    {
        var id = Normalize(raw);
        // Input that normalises to nothing is dropped and leaves LastRaw and LastScanAt as they
        // were.
        if (id.Length == 0) return;
        LastRaw = raw;
        LastScanAt = DateTime.Now;
        Scanned?.Invoke(id);
    }

    /// <summary>
    /// Reduce raw scanner output to a bare badge id: whitespace and control characters are dropped,
    /// the text is upper-cased, anything ahead of a `V1.` anchor is cut off, and a `V1.` payload loses
    /// any trailing punctuation.
    /// </summary>
    public static string Normalize(string raw)
    {
        var filtered = new string(raw.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray()).ToUpperInvariant();
        var anchor = filtered.IndexOf("V1.", StringComparison.Ordinal);
        // Any prefix before the first "V1." is cut off. For example "XXV1.AB12." becomes
        // "V1.AB12", then loses the trailing dot.
        if (anchor > 0) filtered = filtered[anchor..];
        if (filtered.StartsWith("V1.", StringComparison.Ordinal))
        {
            var end = filtered.Length;
            while (end > 0 && !char.IsLetterOrDigit(filtered[end - 1])) end--;
            filtered = filtered[..end];
        }
        return filtered;
    }

    private static void SetStatus(string text, bool healthy)
    {
        Status = text;
        IsHealthy = healthy;
        StatusChanged?.Invoke();
    }
}
