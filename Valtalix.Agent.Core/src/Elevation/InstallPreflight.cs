/*
 * Checks, before an operation changes anything, whether each directory it will touch is writable,
 * and collects one message for each directory that is not. Check chooses the directories by
 * product. For "orcad-capture" they are the shared Valtalix folder under programData and the
 * capAutoLoad folder. For any other product they are the payload's parent and the registry file's
 * folder. Every existing allowed root follows. Writability goes through an IPermissionProbe, which
 * by default is DryRunPermissionProbe, and each full path is probed at most once per call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Install;

namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// Tests access by really writing: a GUID-named entry is created and then removed at once.
/// </summary>
public sealed class DryRunPermissionProbe : IPermissionProbe
{
    public bool CanWrite(string directory)
    {
        try
        {
            var full = Path.GetFullPath(directory);
            if (Directory.Exists(full))
            {
                var probe = Path.Combine(full, ".valtalix-probe-" + Guid.NewGuid().ToString("N"));
                using (File.Create(probe))
                {
                }
                File.Delete(probe);
                return true;
            }

            // For a missing directory it walks up to the nearest existing ancestor and tests
            // creating a subdirectory there, because creation would start there; for C:\a\b\c with
            // only C:\a present, the probe goes inside C:\a.
            string? ancestor = Path.GetDirectoryName(full);
            while (ancestor is not null && !Directory.Exists(ancestor))
            {
                ancestor = Path.GetDirectoryName(ancestor);
            }

            // With no existing ancestor, for example a missing drive root, the directory counts as
            // not writable.
            if (ancestor is null)
            {
                return false;
            }

            var probeDirectory = Path.Combine(ancestor, ".valtalix-probe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(probeDirectory);
            Directory.Delete(probeDirectory);
            return true;
        }
        catch
        {
            // Any exception, such as access denied or a malformed path, is reported as not
            // writable instead of being thrown.
            return false;
        }
    }
}

public sealed record PreflightResult(IReadOnlyList<string> Blockers)
{
    public bool CanProceed => Blockers.Count == 0;
}

public sealed class InstallPreflight
{
    private readonly IPermissionProbe _probe;
    /// <summary>
    /// Takes programData and reports whether the shared directory can be created with
    /// Administrators as its owner.
    /// </summary>
    private readonly Func<string, bool> _canCreateProtectedDirectory;

    public InstallPreflight(IPermissionProbe probe, Func<string, bool> canCreateProtectedDirectory)
    {
        _probe = probe;
        _canCreateProtectedDirectory = canCreateProtectedDirectory;
    }

    public static InstallPreflight Default()
    {
        return new InstallPreflight(new DryRunPermissionProbe(), ValtalixProgramData.CanCreateProtected);
    }

    public PreflightResult Check(
        ToolInstallation install,
        string programData,
        string payloadDirectory,
        IEnumerable<string> allowedRoots,
        bool installing = true)
    {
        var blockers = new List<string>();
        var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The full path goes into a case-insensitive set, so a directory reached twice, even
        // spelled differently, is probed once and adds at most one blocker.
        void Need(string directory, string what)
        {
            if (!checkedDirectories.Add(Path.GetFullPath(directory)))
            {
                return;
            }

            if (!_probe.CanWrite(directory))
            {
                blockers.Add($"cannot write {what} ({directory})");
            }
        }

        if (install.Product == "orcad-capture")
        {
            var shared = Path.Combine(programData, "Valtalix");
            // If the folder exists it must be writable; if it is missing during an install, only
            // its protected creation is tested, and it is marked as checked so allowedRoots cannot
            // probe it again; if it is missing otherwise, nothing is checked.
            if (Directory.Exists(shared))
            {
                Need(shared, "the shared Valtalix directory, which only Administrators may change");
            }
            else if (installing)
            {
                checkedDirectories.Add(Path.GetFullPath(shared));
                if (!_canCreateProtectedDirectory(programData))
                {
                    blockers.Add(
                        "cannot create the shared Valtalix directory with Administrators as its owner ("
                        + shared + ")");
                }
            }

            Need(
                Path.Combine(install.InstallPath, "tools", "capture", "tclscripts", "capAutoLoad"),
                "the OrCAD Capture capAutoLoad hook folder");
        }
        else
        {
            // The parent of the payload is probed, not the payload itself: for X\Ext\Pkg the probe
            // is X\Ext.
            var root = Path.GetDirectoryName(payloadDirectory);
            if (root is not null)
            {
                Need(root, "the Altium Extensions folder");
            }

            if (install.RegistryFile is not null)
            {
                Need(Path.GetDirectoryName(install.RegistryFile)!, "the Altium extensions registry folder");
            }
        }

        // Allowed roots that do not exist yet are skipped, and roots already checked above add no
        // second blocker.
        foreach (var root in allowedRoots.Where(Directory.Exists))
        {
            Need(root, "a directory the operation changes");
        }

        return new PreflightResult(blockers);
    }
}
