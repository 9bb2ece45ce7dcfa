/*
 * Builds frozen brushes for a dark or light palette from the key table and caches them for Brush.
 * On Set it also copies them into the application resources, swaps the logo, repaints title bars
 * through DWM and raises Changed. Apply covers windows whose handles are created later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Softphone;

public static class Theme
{
    public const string Dark = "koyu";
    public const string Light = "acik";
    public static string Current { get; private set; } = Dark;

    /// <summary>
    /// Each key holds a dark and a light hex colour, and Set turns every pair into one brush stored
    /// under the same key.
    /// </summary>
    private static readonly Dictionary<string, (string Dark, string Light)> Tokens = new()
    {
        ["Bg"] = ("#0E0D10", "#F3F1EE"),
        ["Surface"] = ("#17161A", "#FFFFFF"),
        ["Surface2"] = ("#211F24", "#E7E4DF"),
        ["Line"] = ("#2E2C32", "#D8D4CE"),
        ["LineStrong"] = ("#6E6B73", "#7D7973"),
        ["Ink"] = ("#F3F1EE", "#121114"),
        ["InkMuted"] = ("#A9A6AD", "#5A5760"),
        ["Crimson"] = ("#C20842", "#C20842"),
        ["CrimsonText"] = ("#FF5C86", "#C20842"),
        ["Wine"] = ("#930046", "#930046"),
        ["Graphite"] = ("#8E8C8F", "#313130"),
        ["Ok"] = ("#3FD492", "#086A41"),
        ["Ringing"] = ("#7BDCA8", "#8EE0B3"),
        ["RingingInk"] = ("#08331F", "#08331F"),
        ["Warn"] = ("#F2B84B", "#8A5600"),
        ["Err"] = ("#FF8A4C", "#A33B07"),
    };

    private static readonly Dictionary<string, SolidColorBrush> Brushes = new();

    public static bool IsLight => Current == Light;
    public static string LogoPath => Path.Combine(AppContext.BaseDirectory, IsLight ? "logo-color.png" : "logo-white.png");

    public static event Action? Changed;

    public static Brush Brush(string key)
    {
        // Lazily builds the cache for the current mode, which is dark by default. An unknown key
        // yields gray.
        if (Brushes.Count == 0)
            Set(Current);
        return Brushes.TryGetValue(key, out var brush) ? brush : System.Windows.Media.Brushes.Gray;
    }

    public static void Set(string mode)
    {
        // Any value other than the light constant, null included, selects dark.
        Current = mode == Light ? Light : Dark;
        foreach (var (key, colors) in Tokens)
        {
            var color = IsLight ? colors.Light : colors.Dark;
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            Brushes[key] = brush;
        }

        // Without a running application only the brush cache changes, and Changed is not raised.
        if (Application.Current == null)
            return;
        var resources = Application.Current.Resources;
        // Replacing the resource entries lets dynamic resource references pick up the new brushes.
        foreach (var (key, brush) in Brushes)
            resources[key] = brush;
        resources["Mark"] = resources[IsLight ? "MarkColor" : "MarkWhite"];
        foreach (Window window in Application.Current.Windows)
            PaintTitleBar(window);
        Changed?.Invoke();
    }

    /// <summary>
    /// Must be hooked before the window's handle is created, or its title bar waits for the next
    /// Set.
    /// </summary>
    public static void Apply(Window window) =>
        window.SourceInitialized += (_, _) => PaintTitleBar(window);

    // DWM starts a window in the system mode; its title bar therefore keeps
    // the Windows theme even after we themed the client area. Colors arrive
    // as the Windows 0x00BBGGRR order.
    private static void PaintTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // There is no handle until the window is initialised, and Apply paints it at that point.
        if (handle == IntPtr.Zero)
            return;
        int dark = IsLight ? 0 : 1;
        DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
        // Fixed per mode and not read from the key table, so editing the table leaves the title
        // bar colour unchanged.
        int caption = IsLight ? 15659507 : 1051918;
        DwmSetWindowAttribute(handle, DwmCaptionColor, ref caption, sizeof(int));
    }

    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmCaptionColor = 35;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
}
