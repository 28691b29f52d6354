/*
 * Reads registry subkey names and values through paths written with an HKLM\ or HKCU\ prefix,
 * choosing the 32-bit or 64-bit view on each call; on other systems it reports no subkeys and null
 * values.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Valtalix.Agent.Core.Discovery;

public sealed class WindowsRegistry : IRegistry
{
    public IEnumerable<string> SubKeys(string path, bool view32 = false)
    {
        // The check keeps the Windows-only helpers unreached elsewhere.
        if (!OperatingSystem.IsWindows()) return [];
        return WindowsSubKeys(path, view32);
    }

    public string? GetValue(string path, string name, bool view32 = false)
    {
        if (!OperatingSystem.IsWindows()) return null;
        return WindowsGetValue(path, name, view32);
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<string> WindowsSubKeys(string path, bool view32)
    {
        using var key = Open(path, view32);
        // A missing key gives an empty list rather than an exception.
        return key?.GetSubKeyNames() ?? [];
    }

    [SupportedOSPlatform("windows")]
    private static string? WindowsGetValue(string path, string name, bool view32)
    {
        using var key = Open(path, view32);
        // Non-string values come back as their ToString text; a missing key or value gives null.
        return key?.GetValue(name)?.ToString();
    }

    [SupportedOSPlatform("windows")]
    private static RegistryKey? Open(string path, bool view32)
    {
        RegistryHive hive;
        string prefix;
        if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
        {
            hive = RegistryHive.LocalMachine;
            prefix = @"HKLM\";
        }
        else if (path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
        {
            hive = RegistryHive.CurrentUser;
            prefix = @"HKCU\";
        }
        else
        {
            // Any other hive throws rather than reading as empty.
            throw new ArgumentException(@"Registry path must begin with HKLM or HKCU.", nameof(path));
        }

        var root = RegistryKey.OpenBaseKey(hive, view32 ? RegistryView.Registry32 : RegistryView.Registry64);
        // "HKLM\SOFTWARE\Altium\Builds" opens "SOFTWARE\Altium\Builds" under LocalMachine, which
        // is null when absent.
        return root.OpenSubKey(path[prefix.Length..]);
    }
}
