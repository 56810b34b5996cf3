/*
 * Provides in-memory implementations of the registry, process and file-system interfaces, which
 * tests pass to the services under test and then inspect. Each fake keeps its state in public
 * collections that tests seed before a call and check afterwards; the key, value and path lookups
 * ignore case. Several write operations do nothing and return a fixed result, so only the state
 * the tests observe changes.
 */
using Microsoft.Win32;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.Tests;

/// <summary>Registry keys kept as "hive\subkey" strings; values as "hive\subkey|view|name".</summary>
sealed class FakeRegistry : IRegistryManager
{
    /// <summary>
    /// KeyExists and DeleteKeyTree build "hive\subKey" without the view, so a key seeded once
    /// exists in every view.
    /// </summary>
    public readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Values are keyed with the view included, so a value set under Registry64 is invisible to
    /// reads in Registry32.
    /// </summary>
    public readonly Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Example: At(LocalMachine, @"SOFTWARE\X", Registry32) gives
    /// @"LocalMachine\SOFTWARE\X|Registry32|", and appending a value name completes the dictionary
    /// key.
    /// </summary>
    public static string At(RegistryHive hive, string subKey, RegistryView view) => $"{hive}\\{subKey}|{view}|";
    public bool KeyExists(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default) => Keys.Contains($"{hive}\\{subKey}");
    public object? GetValue(RegistryHive hive, string subKey, string valueName, RegistryView view = RegistryView.Default) => Values.GetValueOrDefault(At(hive, subKey, view) + valueName);
    public byte[]? GetBinaryValue(RegistryHive hive, string subKey, string valueName, RegistryView view = RegistryView.Default) => GetValue(hive, subKey, valueName, view) as byte[];
    /// <summary>
    /// Always empty, so any code that walks subkeys sees none.
    /// </summary>
    public string[] GetSubKeyNames(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default) => [];
    /// <summary>
    /// Selects every stored value whose key begins with the At prefix for this key and view, then
    /// strips that prefix to leave the value name; the trailing "|view|" stops a sibling key with a
    /// longer name from matching.
    /// </summary>
    public string[] GetValueNames(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default) =>
        [.. Values.Keys.Where(k => k.StartsWith(At(hive, subKey, view), StringComparison.OrdinalIgnoreCase)).Select(k => k[At(hive, subKey, view).Length..])];
    /// <summary>
    /// Reports whether the exact key was present; keys stored below it in the set are left in
    /// place.
    /// </summary>
    public bool DeleteKeyTree(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default) => Keys.Remove($"{hive}\\{subKey}");
    public bool DeleteValue(RegistryHive hive, string subKey, string valueName, RegistryView view = RegistryView.Default) => false;
    public void SetDword(RegistryHive hive, string subKey, string valueName, int value, RegistryView view = RegistryView.Default) { }
    public void SetString(RegistryHive hive, string subKey, string valueName, string value, RegistryView view = RegistryView.Default) { }
    public void SetBinaryValue(RegistryHive hive, string subKey, string valueName, byte[] value, RegistryView view = RegistryView.Default) => Values[At(hive, subKey, view) + valueName] = value;
    public bool ExportKey(string keyPath, string exportFilePath, RegistryView view = RegistryView.Default) => false;
}

/// <summary>Records each command and answers with the exit code set for it (0 by default).</summary>
sealed class FakeRunner : IProcessRunner
{
    public readonly List<string> Runs = [];
    public readonly Dictionary<string, int> ExitCodes = [];
    public Task<ProcessResult> RunAsync(string fileName, string arguments, bool runAsAdmin = false, int timeoutMs = 60000, CancellationToken ct = default)
    {
        // The trim leaves just the file name when arguments are empty, and this exact string is
        // also the lookup key for ExitCodes.
        var line = $"{fileName} {arguments}".Trim();
        Runs.Add(line);
        // The exit code falls back to 0 when none is set; output is empty and error text is a
        // fixed nonempty string.
        return Task.FromResult(new ProcessResult(ExitCodes.GetValueOrDefault(line), "", "lỗi", false));
    }
    /// <summary>
    /// Kills are recorded as "kill " followed by the comma-joined names, and report 0.
    /// </summary>
    public int KillProcesses(params string[] processNames) { Runs.Add("kill " + string.Join(",", processNames)); return 0; }
}

/// <summary>Folders and files as a set of paths; deleting removes the path.</summary>
sealed class FakeFiles : IFileSystemManager
{
    /// <summary>
    /// Files and folders share one set, so DirectoryExists and FileExists give the same answer for
    /// any path.
    /// </summary>
    public readonly HashSet<string> Paths = new(StringComparer.OrdinalIgnoreCase);
    public bool DirectoryExists(string path) => Paths.Contains(path);
    public bool FileExists(string path) => Paths.Contains(path);
    /// <summary>
    /// Recursion and retry arguments are ignored, and only the exact path is removed, not paths
    /// beneath it.
    /// </summary>
    public bool DeleteDirectory(string path, bool recursive = true, int maxRetries = 3) => Paths.Remove(path);
    public bool DeleteFile(string path) => Paths.Remove(path);
    /// <summary>
    /// Reports success without touching the set.
    /// </summary>
    public bool ScheduleDeleteOnReboot(string path) => true;
    public void DeleteShortcuts(string searchPattern) { }
    /// <summary>
    /// Matches by plain string prefix rather than by folder boundary, and, unlike the set lookups,
    /// this comparison is case-sensitive.
    /// </summary>
    public string? FindFileRecursively(string rootPath, string fileName) => Paths.FirstOrDefault(p => p.StartsWith(rootPath) && Path.GetFileName(p) == fileName);
}
