/*
 * Wraps Microsoft.Win32 registry access over hives and 32/64-bit views. Each call opens the base
 * key, works on one subkey and disposes both handles. Every failure is swallowed: reads return
 * false, null or empty arrays, deletes return false, and setters do nothing. Callers therefore
 * cannot tell a missing key from an inaccessible one. ExportKey runs reg.exe instead of the
 * managed API.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>Registry adapter over hives and 32/64-bit views.</summary>
public class RegistryManager : IRegistryManager
{
    public bool KeyExists(RegistryHive hive, string subKey,
        RegistryView view = RegistryView.Default)
    {
        // Access errors land in the catch and return false, the same answer as a missing key.
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = root.OpenSubKey(subKey);
            return key != null;
        }
        catch { return false; }
    }

    public object? GetValue(RegistryHive hive, string subKey, string valueName,
        RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = root.OpenSubKey(subKey);
            // Returns the managed value as RegistryKey gives it, such as int for DWORD.
            // REG_EXPAND_SZ comes back already expanded because no options are passed. A missing
            // key or value gives null.
            return key?.GetValue(valueName);
        }
        catch { return null; }
    }

    /// <summary>
    /// A value of any other type yields null rather than a conversion.
    /// </summary>
    public byte[]? GetBinaryValue(RegistryHive hive, string subKey, string valueName,
        RegistryView view = RegistryView.Default) =>
        GetValue(hive, subKey, valueName, view) as byte[];

    public string[] GetSubKeyNames(RegistryHive hive, string subKey,
        RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = root.OpenSubKey(subKey);
            return key?.GetSubKeyNames() ?? [];
        }
        catch { return []; }
    }

    public string[] GetValueNames(RegistryHive hive, string subKey,
        RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = root.OpenSubKey(subKey);
            return key?.GetValueNames() ?? [];
        }
        catch { return []; }
    }

    public bool DeleteKeyTree(RegistryHive hive, string subKey,
        RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            // A missing subkey does not throw, so true means the tree is gone or was never there.
            root.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
            return true;
        }
        catch { return false; }
    }

    public bool DeleteValue(RegistryHive hive, string subKey, string valueName,
        RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = root.OpenSubKey(subKey, writable: true);
            // A missing key returns false, while a missing value inside an existing key still
            // returns true.
            if (key == null) return false;
            key.DeleteValue(valueName, throwOnMissingValue: false);
            return true;
        }
        catch { return false; }
    }

    public void SetDword(RegistryHive hive, string subKey, string valueName, int value,
        RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey key = root.CreateSubKey(subKey)!;
            key.SetValue(valueName, value, RegistryValueKind.DWord);
        }
        catch { }
    }

    public void SetString(RegistryHive hive, string subKey, string valueName,
        string value, RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey key = root.CreateSubKey(subKey)!;
            key.SetValue(valueName, value, RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>Write a REG_BINARY value.</summary>
    public void SetBinaryValue(RegistryHive hive, string subKey, string valueName,
        byte[] value, RegistryView view = RegistryView.Default)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey key = root.CreateSubKey(subKey)!;
            key.SetValue(valueName, value, RegistryValueKind.Binary);
        }
        catch { }
    }

    /// <summary>Export a Registry branch to a file with reg.exe.</summary>
    public bool ExportKey(string keyPath, string exportFilePath,
        RegistryView view = RegistryView.Default)
    {
        try
        {
            string? directory = Path.GetDirectoryName(exportFilePath);
            // A bare file name gives an empty directory, which is skipped, and the file goes to
            // the current directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var si = new ProcessStartInfo
            {
                FileName = "reg.exe",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each argument separately, so paths containing spaces need no
            // manual quoting. "/y" overwrites an existing file without a prompt.
            si.ArgumentList.Add("export");
            si.ArgumentList.Add(keyPath);
            si.ArgumentList.Add(exportFilePath);
            si.ArgumentList.Add("/y");
            // RegistryView.Default adds no switch, which leaves reg.exe on its own default view.
            if (view != RegistryView.Default)
                si.ArgumentList.Add(view == RegistryView.Registry32 ? "/reg:32" : "/reg:64");

            using var process = Process.Start(si);
            // If the 10 s wait ends before exit, the export is killed, so it stops writing the
            // file, and false is returned. A null process also compares unequal to 0.
            if (process?.WaitForExit(10000) == false)
            {
                process.Kill(true);
                return false;
            }
            return process?.ExitCode == 0;
        }
        catch { return false; }
    }
}
