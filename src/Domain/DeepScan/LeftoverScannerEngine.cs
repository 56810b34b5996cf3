/*
 * Collects candidate leftovers for one uninstalled program and returns them sorted, without
 * deleting anything. Scan tries a fixed sequence of sources: catalog caches, the recorded install
 * folder, shortcuts, matching folders under AppData and Program Files roots, registry keys, Run
 * values, services and scheduled tasks. Every candidate goes through the local AddIfMissing, which
 * drops protected profile data, applies the protectInstalled rules and removes duplicates.
 * CleanDisplayName and CleanPublisherName reduce the program's names to the forms used to build
 * candidate paths and keys. All file, registry and system data comes from the injected
 * IScanEnvironment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Synolin.Uninstaller.Domain.Models;
using Microsoft.Win32;

#pragma warning disable CS8765

namespace Synolin.Uninstaller.Domain.DeepScan;

/// <summary>
/// Stateless apart from the environment, so one engine can scan many programs; each Scan call
/// builds its own result list and duplicate set.
/// </summary>
public class LeftoverScannerEngine
{
    // Generic names that are never treated as distinctive program names.
    private static readonly HashSet<string> GenericBlockedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "App", "Apps", "Client", "Setup", "Installer", "Tool", "Tools",
        "Update", "Updater", "Windows", "Office", "Driver", "Drivers",
        "Service", "Data", "Files", "Common", "Runtime", "System",
        "Utility", "Utilities", "Software", "Program", "Desktop"
    };

    /// <summary>
    /// Every existence check, enumeration, size estimate and root folder used by Scan comes from
    /// this environment.
    /// </summary>
    private readonly IScanEnvironment _env;

    public LeftoverScannerEngine(IScanEnvironment env)
    {
        _env = env;
    }

    /// <summary>
    /// scope gates the broad sources: root folder search and registry pattern search need Extended or
    /// Deep, while catalog caches, substring folder matches, Run values, services
    /// and tasks need exactly Deep. The install folder, shortcuts and the program's own registry
    /// key are checked at any scope. protectInstalled is for a program that is still present:
    /// catalog caches, shortcuts, Run values, services and tasks are not gathered, and AddIfMissing
    /// filters the rest.
    /// </summary>
    public IReadOnlyList<LeftoverItem> Scan(InstalledProgram program, ScanScope scope = ScanScope.Deep, bool protectInstalled = false)
    {
        var items = new List<LeftoverItem>();

        // Defense in depth: system components are never swept.
        if (program.IsSystemComponent)
        {
            return items;
        }

        // Several steps can reach the same folder or key, for example an install folder that is
        // also <LocalAppData>\Programs\Name. The first add wins, so the item keeps the confidence
        // assigned by the earlier step.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Computed once and reused for the install-folder candidate, the protectInstalled
        // ownership test and the containment tests for shortcuts, Run values, services and tasks.
        var normalizedInstallLoc = SafePathPolicy.NormalizePath(program.InstallLocation);

        // Single gate for every candidate. It filters first and de-duplicates last, so a rejected
        // item never occupies a key.
        void AddIfMissing(LeftoverItem item)
        {
            if (item.Kind == LeftoverKind.Directory)
            {
                // Profile data (logins, Steam libraries) overlapping a cache target is never swept;
                // folders holding "steamapps" or "userdata" are treated as user data as well.
                if (ProductCatalog.Profiles.Any(p => p.OverlapsData(item.PathOrKey, _env)))
                {
                    return;
                }
                if (_env.DirectoryExists(Path.Combine(item.PathOrKey, "steamapps")) ||
                    _env.DirectoryExists(Path.Combine(item.PathOrKey, "userdata")))
                {
                    return;
                }
            }

            // Under a protection flag, never surface findings that could take out a still-installed
            // program (shortcuts, startup values, services, tasks, its own key or folder) and downgrade anything kept.
            if (protectInstalled)
            {
                // Shortcuts, Run values, services and tasks are always dropped. A registry key is
                // dropped only when it is the program's own subkey. A directory is dropped only
                // when it is the install folder or IsSubPathOf places it under that folder.
                var owned = item.Kind == LeftoverKind.Shortcut ||
                    item.Kind is LeftoverKind.RegistryValue or LeftoverKind.Service or LeftoverKind.ScheduledTask ||
                    (item.RegistrySubKey.Length > 0 &&
                        item.RegistrySubKey.Equals(program.RegistrySubKey, StringComparison.OrdinalIgnoreCase)) ||
                    (item.Kind == LeftoverKind.Directory && (item.PathOrKey.Equals(normalizedInstallLoc, StringComparison.OrdinalIgnoreCase) ||
                        SafePathPolicy.IsSubPathOf(item.PathOrKey, normalizedInstallLoc)));
                if (owned)
                {
                    return;
                }
                // This overwrites whatever confidence the step assigned. For example, a High
                // exact-name folder found in step 3 is returned as Medium.
                item.Confidence = LeftoverConfidence.Medium;
            }

            // The registry view is part of the key, so the same HKLM path found through Registry64
            // and through Registry32 stays as two separate items.
            var key = $"{item.Kind}:{item.PathOrKey}:{item.RegistryViewKind}:{item.RegistryValueName}";
            if (seenKeys.Add(key))
            {
                items.Add(item);
            }
        }

        // 1a. Product-specific user data (only swept once the app is gone).
        if (!protectInstalled && ProductCatalog.Find(program) is { } product && scope == ScanScope.Deep)
        {
            foreach (var cache in product.Caches(_env))
            {
                if (_env.DirectoryExists(cache) && SafePathPolicy.IsSafeToDeleteDirectory(cache, program.DisplayName))
                {
                    AddIfMissing(new LeftoverItem { Kind = LeftoverKind.Directory, PathOrKey = cache, Confidence = LeftoverConfidence.Medium, SizeBytes = _env.EstimateDirectorySize(cache) });
                }
            }
        }

        // Example: a DisplayName of "Abcd Viewer 2.1 x64" gives "Abcd Viewer", and a publisher of
        // "Acme, Ltd." gives "Acme".
        var cleanName = CleanDisplayName(program.DisplayName);
        var cleanPub = CleanPublisherName(program.Publisher);

        // True only for a cleaned name of at least 4 characters that is not exactly one of the
        // generic names; "Tools" fails and "Abcd" passes. It gates shortcut name matching, the
        // subfolder scan and name-only registry keys.
        bool distinctiveClean = IsDistinctiveToken(cleanName, 4);

        // 1. Verify original InstallLocation with strict path policy.
        if (!string.IsNullOrEmpty(normalizedInstallLoc) && _env.DirectoryExists(normalizedInstallLoc))
        {
            if (SafePathPolicy.IsSafeToDeleteDirectory(normalizedInstallLoc, cleanName))
            {
                AddIfMissing(new LeftoverItem
                {
                    Kind = LeftoverKind.Directory,
                    Confidence = LeftoverConfidence.High,
                    PathOrKey = normalizedInstallLoc,
                    SizeBytes = _env.EstimateDirectorySize(normalizedInstallLoc)
                });
            }
        }

        // 2. Shortcuts: target inside install location, or filename matching program name (distinctive tokens only).
        foreach (var shortcut in protectInstalled ? Array.Empty<ShortcutProbeResult>() : _env.GetKnownShortcuts())
        {
            var targetInInstallLoc = !string.IsNullOrEmpty(normalizedInstallLoc) &&
                                     !string.IsNullOrEmpty(shortcut.TargetPath) &&
                                     SafePathPolicy.IsSubPathOf(shortcut.TargetPath, normalizedInstallLoc);

            var shortcutNameWithoutExt = Path.GetFileNameWithoutExtension(shortcut.ShortcutPath);
            // The whole file name, without its extension, must equal the trimmed DisplayName or
            // the cleaned name. "Abcd Viewer.lnk" therefore matches "Abcd Viewer 2.1 x64", but
            // "Abcd Viewer Help.lnk" does not.
            var nameMatchesProgram = distinctiveClean &&
                                     (shortcutNameWithoutExt.Equals(program.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                      shortcutNameWithoutExt.Equals(cleanName, StringComparison.OrdinalIgnoreCase));

            if (targetInInstallLoc || nameMatchesProgram)
            {
                AddIfMissing(new LeftoverItem
                {
                    Kind = LeftoverKind.Shortcut,
                    Confidence = LeftoverConfidence.High,
                    PathOrKey = shortcut.ShortcutPath,
                    SizeBytes = 0
                });
            }
        }

        // 3. Publisher / program folders under typical app-data roots.
        var searchRoots = new[]
            {
                _env.LocalAppData, _env.RoamingAppData, Path.Combine(_env.LocalAppData, "Programs"),
                _env.ProgramData, _env.ProgramFiles, _env.ProgramFilesX86
            }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var root in scope >= ScanScope.Extended ? searchRoots : Enumerable.Empty<string>())
        {
            if (!string.IsNullOrEmpty(cleanPub) && !string.IsNullOrEmpty(cleanName))
            {
                // Example: with publisher "Acme" and name "Abcd Viewer", the candidate is
                // <root>\Acme\Abcd Viewer.
                var specificPath = Path.Combine(root, cleanPub, cleanName);
                if (_env.DirectoryExists(specificPath) && SafePathPolicy.IsSafeToDeleteDirectory(specificPath, cleanName))
                {
                    AddIfMissing(new LeftoverItem
                    {
                        Kind = LeftoverKind.Directory,
                        Confidence = LeftoverConfidence.High,
                        PathOrKey = specificPath,
                        SizeBytes = _env.EstimateDirectorySize(specificPath)
                    });
                }
            }

            if (distinctiveClean)
            {
                // Only immediate children of each root are examined, and each must pass the
                // safe-delete check before any name comparison.
                foreach (var subDir in _env.GetSubDirectories(root))
                {
                    var dirName = Path.GetFileName(subDir);
                    if (string.IsNullOrEmpty(dirName)) continue;

                    if (!SafePathPolicy.IsSafeToDeleteDirectory(subDir, cleanName))
                        continue;

                    // Exact match: high confidence.
                    if (dirName.Equals(program.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase) ||
                        dirName.Equals(cleanName, StringComparison.OrdinalIgnoreCase))
                    {
                        AddIfMissing(new LeftoverItem
                        {
                            Kind = LeftoverKind.Directory,
                            Confidence = LeftoverConfidence.High,
                            PathOrKey = subDir,
                            SizeBytes = _env.EstimateDirectorySize(subDir)
                        });
                        continue;
                    }

                    // Substring match (name >= 5 chars to avoid noise): medium confidence, deep scope only.
                    if (scope == ScanScope.Deep && cleanName.Length >= 5 &&
                        dirName.Contains(cleanName, StringComparison.OrdinalIgnoreCase) &&
                        !dirName.Equals(cleanPub, StringComparison.OrdinalIgnoreCase))
                    {
                        AddIfMissing(new LeftoverItem
                        {
                            Kind = LeftoverKind.Directory,
                            Confidence = LeftoverConfidence.Medium,
                            PathOrKey = subDir,
                            SizeBytes = _env.EstimateDirectorySize(subDir)
                        });
                    }
                }
            }
        }

        // 4. Registry: exact subkey.
        if (!string.IsNullOrEmpty(program.RegistrySubKey) &&
            _env.RegistryKeyExists(program.RegistryHive, program.RegistrySubKey, program.RegistryViewKind))
        {
            // PathOrKey uses the short hive prefix, for example HKCU\<subkey>, while the hive,
            // subkey and view are kept separately for the caller.
            var hivePrefix = HivePrefix(program.RegistryHive);
            var fullPath = hivePrefix + "\\" + program.RegistrySubKey;

            if (SafeRegistryPolicy.IsSafeToDeleteRegistryKey(fullPath))
            {
                AddIfMissing(new LeftoverItem
                {
                    Kind = LeftoverKind.RegistryKey,
                    Confidence = LeftoverConfidence.High,
                    PathOrKey = fullPath,
                    RegistryHive = program.RegistryHive,
                    RegistrySubKey = program.RegistrySubKey,
                    RegistryViewKind = program.RegistryViewKind
                });
            }
        }

        // 5. Registry leftovers by publisher/name patterns.
        var hives = (scope >= ScanScope.Extended
            ? new[]
            {
                (Hive: RegistryHive.CurrentUser, View: RegistryView.Default, SoftwareRoot: "Software"),
                (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry64, SoftwareRoot: "SOFTWARE"),
                (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry32, SoftwareRoot: "SOFTWARE"),
            }
            : Array.Empty<(RegistryHive Hive, RegistryView View, string SoftwareRoot)>());

        foreach (var (hive, view, softwareRoot) in hives)
        {
            var hivePrefix = HivePrefix(hive);

            if (!string.IsNullOrEmpty(cleanPub) && !string.IsNullOrEmpty(cleanName))
            {
                // Example: "SOFTWARE\Acme\Abcd Viewer" under HKLM, checked in each view.
                var pubNameKey = $"{softwareRoot}\\{cleanPub}\\{cleanName}";
                var fullPath = hivePrefix + "\\" + pubNameKey;
                if (_env.RegistryKeyExists(hive, pubNameKey, view) && SafeRegistryPolicy.IsSafeToDeleteRegistryKey(fullPath))
                {
                    AddIfMissing(new LeftoverItem
                    {
                        Kind = LeftoverKind.RegistryKey,
                        Confidence = LeftoverConfidence.High,
                        PathOrKey = fullPath,
                        RegistryHive = hive,
                        RegistrySubKey = pubNameKey,
                        RegistryViewKind = view
                    });
                }
            }

            // Name under {SoftwareRoot} only (e.g. HKCU\Software\SynolinApp).
            // Never use soft matching: short names must not delete an unrelated key by coincidental substring.
            if (distinctiveClean)
            {
                var nameOnlyKey = $"{softwareRoot}\\{cleanName}";
                var fullPath = hivePrefix + "\\" + nameOnlyKey;
                if (_env.RegistryKeyExists(hive, nameOnlyKey, view) && SafeRegistryPolicy.IsSafeToDeleteRegistryKey(fullPath))
                {
                    // A 4-character name, the shortest that counts as distinctive, gives Medium; 5
                    // or more characters gives High.
                    var confidence = cleanName.Length >= 5
                        ? LeftoverConfidence.High
                        : LeftoverConfidence.Medium;
                    AddIfMissing(new LeftoverItem
                    {
                        Kind = LeftoverKind.RegistryKey,
                        Confidence = confidence,
                        PathOrKey = fullPath,
                        RegistryHive = hive,
                        RegistrySubKey = nameOnlyKey,
                        RegistryViewKind = view
                    });
                }
            }
        }

        // 6. Run values: only high confidence if the command path is inside install location.
        foreach (var startup in scope == ScanScope.Deep && !protectInstalled && normalizedInstallLoc.Length > 0
            ? _env.GetRunValues()
            : (IReadOnlyList<StartupValueProbe>)Array.Empty<StartupValueProbe>())
        {
            // Only the executable path parsed out of the command line is compared, so arguments
            // pointing into the install folder do not count.
            var exePath = SafePathPolicy.ExtractExecutablePathFromCommand(startup.Command);
            if (!string.IsNullOrEmpty(normalizedInstallLoc) && !string.IsNullOrEmpty(exePath) &&
                SafePathPolicy.IsSubPathOf(exePath, normalizedInstallLoc))
            {
                // The value name is part of PathOrKey, so two Run values under the same key become
                // two items.
                AddIfMissing(new LeftoverItem
                {
                    Kind = LeftoverKind.RegistryValue,
                    Confidence = LeftoverConfidence.High,
                    PathOrKey = $"{HivePrefix(startup.Hive)}\\{startup.SubKey}\\{startup.ValueName}",
                    RegistryHive = startup.Hive,
                    RegistrySubKey = startup.SubKey,
                    RegistryValueName = startup.ValueName,
                    RegistryViewKind = startup.View
                });
            }
        }

        // 7–8. Services & scheduled tasks: high confidence only if inside install location.
        if (scope == ScanScope.Deep && !protectInstalled && !string.IsNullOrEmpty(normalizedInstallLoc))
        {
            // Services and tasks are identified by name only and carry no size. A match needs
            // their executable path to lie under the install folder.
            foreach (var svc in _env.GetNonSystemServices())
            {
                var exePath = SafePathPolicy.ExtractExecutablePathFromCommand(svc.ImagePath);
                if (!string.IsNullOrEmpty(exePath) && SafePathPolicy.IsSubPathOf(exePath, normalizedInstallLoc))
                {
                    AddIfMissing(new LeftoverItem
                    {
                        Kind = LeftoverKind.Service,
                        Confidence = LeftoverConfidence.High,
                        PathOrKey = svc.Name
                    });
                }
            }

            foreach (var task in _env.GetScheduledTasks())
            {
                var exePath = SafePathPolicy.ExtractExecutablePathFromCommand(task.ExecutePath);
                if (!string.IsNullOrEmpty(exePath) && SafePathPolicy.IsSubPathOf(exePath, normalizedInstallLoc))
                {
                    AddIfMissing(new LeftoverItem
                    {
                        Kind = LeftoverKind.ScheduledTask,
                        Confidence = LeftoverConfidence.High,
                        PathOrKey = task.TaskName
                    });
                }
            }
        }

        // After the confidence order, items are grouped by the declaration order of LeftoverKind,
        // then by path ignoring case.
        return items
            .OrderBy(i => i.Confidence) // High (0) first
            .ThenBy(i => i.Kind)
            .ThenBy(i => i.PathOrKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Example: "Abcd Viewer (64-bit) 2.1" is cut at " (" to "Abcd Viewer". "Abcd Viewer 2.1 x64"
    /// loses "x64" and then "2.1". An empty or whitespace name gives an empty string.
    /// </summary>
    public static string CleanDisplayName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;

        var cleaned = name.Trim();

        // Drop parentheticals starting deep enough to keep at least 2 visible chars
        // ("Keep(X)" stays, "Werewolves (64-bit)" drops).
        var parenIdx = cleaned.IndexOf(" (", StringComparison.Ordinal);
        if (parenIdx > 2) cleaned = cleaned[..parenIdx].Trim();

        // Strip trailing version / arch tokens: 1.2.3, v3, x64, (64-bit)…
        var parts = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Stripping stops at the first non-version token from the end, and at least one token
        // always remains. "Abcd 2 Viewer" keeps its "2", and a lone "v2" stays.
        while (parts.Count > 1 && IsVersionOrArchToken(parts[^1]))
            parts.RemoveAt(parts.Count - 1);
        return string.Join(' ', parts).Trim();
    }

    /// <summary>
    /// Suffixes are tried once each in the listed order, so " Co., Ltd." is removed before the
    /// shorter " Ltd." can match. Example: "Acme, Ltd." loses " Ltd.", leaving "Acme,", and the
    /// final TrimEnd removes the comma.
    /// </summary>
    public static string CleanPublisherName(string publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return string.Empty;

        var cleaned = publisher.Trim();
        string[] suffixes = [", Inc.", " Inc.", ", LLC", " LLC", " Corp.", " Corporation", " Co., Ltd.", " Ltd.", " GmbH"];

        foreach (var s in suffixes)
        {
            if (cleaned.EndsWith(s, StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned[..^s.Length].Trim();
            }
        }

        return cleaned.TrimEnd(',');
    }

    /// <summary>
    /// The blocked set is tested against the whole string, not word by word, so "Data Tool" counts
    /// as distinctive.
    /// </summary>
    private static bool IsDistinctiveToken(string? token, int minLen)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length < minLen) return false;
        return !GenericBlockedNames.Contains(token);
    }

    /// <summary>
    /// Used only to strip trailing tokens, never tokens in the middle of a name.
    /// </summary>
    private static bool IsVersionOrArchToken(string token)
    {
        if (token.Equals("x64", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("x86", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("(64-bit)", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("(32-bit)", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("64-bit", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("32-bit", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A token starting with "v" or a digit counts if it contains any digit or dot. "v3" and
        // "1.2.3" count, "viewer" does not, and "3D" also counts because it starts with a digit.
        if (token.StartsWith("v", StringComparison.OrdinalIgnoreCase) || (token.Length > 0 && char.IsDigit(token[0])))
        {
            return token.Any(c => c == '.' || char.IsDigit(c));
        }

        return false;
    }

    /// <summary>
    /// The result is the leading part of each registry PathOrKey and therefore of the duplicate
    /// key. Hives without an abbreviation use the enum name, for example "CurrentConfig".
    /// </summary>
    private static string HivePrefix(RegistryHive hive) => hive switch
    {
        RegistryHive.ClassesRoot => "HKCR",
        RegistryHive.CurrentUser => "HKCU",
        RegistryHive.LocalMachine => "HKLM",
        RegistryHive.Users => "HKU",
        _ => hive.ToString()
    };
}
