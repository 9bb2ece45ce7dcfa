/*
 * Writes and removes per-user registry entries that make the running executable the handler for
 * the tel, sip and callto link schemes and start it at logon. Register writes a ProgId, a
 * Capabilities key listed under RegisteredApplications, and a command for each scheme, all
 * pointing at the current process path. Unregister deletes them but leaves scheme keys that point
 * at another program. Both methods share the Run value used for autostart, and both log access and
 * I/O errors instead of throwing them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Softphone;

public static class Integration
{
    private const string ProgId = "SELLEZA.InformationTechnologies.Url";
    private const string AppKey = @"Software\SELLEZA Information Technologies";
    private const string CapabilitiesKey = @"Software\SELLEZA Information Technologies\Capabilities";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "SELLEZA Information Technologies";
    private static readonly string[] Schemes = ["tel", "sip", "callto"];
    private static string Exe => Environment.ProcessPath!;

    /// <summary>
    /// Without force, it only rewrites a registration that already exists, detected by the ProgId
    /// key, so the stored paths follow the current executable. With force, it creates the entries
    /// from scratch.
    /// </summary>
    public static void Register(bool force)
    {
        if (!force && !IsLinksRegistered())
            return;
        try
        {
            using (var prog = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}")!)
            {
                prog.SetValue("", "URL:SELLEZA Information Technologies");
                // An empty URL Protocol value marks the key as a link scheme handler.
                prog.SetValue("URL Protocol", "");
                using (var icon = prog.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{Exe}\",0");
                // %1 receives the clicked link and is quoted so spaces in it survive.
                using (var command = prog.CreateSubKey(@"shell\open\command")!) command.SetValue("", $"\"{Exe}\" \"%1\"");
            }
            using (var cap = Registry.CurrentUser.CreateSubKey(CapabilitiesKey)!)
            {
                cap.SetValue("ApplicationName", RunValue);
                cap.SetValue("ApplicationDescription", "SELLEZA santraline bağlanan masaüstü telefon");
                using var assoc = cap.CreateSubKey("URLAssociations")!;
                foreach (string scheme in Schemes)
                    assoc.SetValue(scheme, ProgId);
            }
            using (var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!)
                reg.SetValue(RunValue, CapabilitiesKey);
            foreach (string scheme in Schemes)
            {
                using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}")!;
                key.SetValue("", $"URL:{scheme}");
                key.SetValue("URL Protocol", "");
                using var command = key.CreateSubKey(@"shell\open\command")!;
                command.SetValue("", $"\"{Exe}\" \"%1\"");
            }
            // Rewrites the Run value only when autostart is already on, so that it points at the
            // current path.
            if (IsAutostartEnabled())
                SetAutostart(true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Log.Write("Windows kaydı yapılamadı: " + ex.Message);
        }
    }

    public static void Unregister()
    {
        try
        {
            using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
            classes?.DeleteSubKeyTree(ProgId, false);
            foreach (string scheme in Schemes)
            {
                using var command = classes?.OpenSubKey($@"{scheme}\shell\open\command");
                // Only scheme keys whose command names this executable are deleted, so another
                // program's handler stays in place.
                if (command?.GetValue("") is string value &&
                    value.Contains(Exe, StringComparison.OrdinalIgnoreCase))
                {
                    // The open handle is closed before its parent tree is deleted.
                    command.Dispose();
                    classes!.DeleteSubKeyTree(scheme, false);
                }
            }
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
            using var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true);
            reg?.DeleteValue(RunValue, false);
            SetAutostart(false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Log.Write("Windows kaydı silinemedi: " + ex.Message);
        }
    }

    public static bool IsLinksRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProgId}");
        return key != null;
    }

    public static bool IsAutostartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Any string value counts as enabled, and its path is not checked.
        return key?.GetValue(RunValue) is string;
    }

    public static void SetAutostart(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (enabled)
            key.SetValue(RunValue, $"\"{Exe}\" --gizli");
        else
            key.DeleteValue(RunValue, false);
    }

    public static void OpenDefaultAppsSettings()
    {
        // The name must match the value name written under RegisteredApplications. Escaping turns
        // its spaces into %20.
        string target = "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(RunValue);
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
