/*
 * Turns one product's relative cache and protected paths into full paths under the environment's
 * LocalAppData and RoamingAppData roots. The scanner uses Matches to decide whose caches to offer
 * and OverlapsData to keep any folder that touches protected data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Domain.DeepScan;

/// <summary>
/// Known per-product paths for a program whose user data does not live under the
/// install folder: caches that may be swept and data folders that must be kept.
/// </summary>
public record ProductProfile(
    string Name,
    string Publisher,
    string[] LocalCaches,
    string[] RoamingCaches,
    string[] ProtectedLocal,
    string[] ProtectedRoaming)
{
    /// <summary>
    /// A system component never matches. Otherwise the name must equal Name or start with Name + "
    /// (", such as "Name (beta)", and the publisher must contain Publisher, ignoring case.
    /// </summary>
    public bool Matches(InstalledProgram app)
    {
        if (app.IsSystemComponent) return false;
        return app.DisplayName.Equals(Name, StringComparison.OrdinalIgnoreCase) ||
               app.DisplayName.StartsWith(Name + " (", StringComparison.OrdinalIgnoreCase)
            ? app.Publisher.Contains(Publisher, StringComparison.OrdinalIgnoreCase)
            : false;
    }

    public IEnumerable<string> Caches(IScanEnvironment env) =>
        Paths(env.LocalAppData, LocalCaches).Concat(Paths(env.RoamingAppData, RoamingCaches));

    /// <summary>
    /// True when the folder equals a protected path, lies inside one, or contains one.
    /// </summary>
    public bool OverlapsData(string folder, IScanEnvironment env)
    {
        return Paths(env.LocalAppData, ProtectedLocal).Concat(Paths(env.RoamingAppData, ProtectedRoaming))
            .Any(path => path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                      || SafePathPolicy.IsSubPathOf(path, folder)
                      || SafePathPolicy.IsSubPathOf(folder, path));
    }

    /// <summary>
    /// A root that is not fully qualified, such as an empty or relative one, yields no paths for
    /// that root's lists.
    /// </summary>
    private static IEnumerable<string> Paths(string root, string[] paths)
    {
        return Path.IsPathFullyQualified(root) ? paths.Select(p => Path.Combine(root, p)) : [];
    }
}
