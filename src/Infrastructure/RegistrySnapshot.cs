/*
 * Captures a copy of a registry key tree, or of one value, before a leftover is deleted, and
 * writes it back later. Capture checks the scope, fills the record and walks the key with
 * ReadBranch, which appends one branch per key, each parent before its children. Restore replays
 * those branches in list order under the same hive, view and subkey. For HKCU copies the current
 * account's SID is stored, so Restore accepts the copy only for that account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using Synolin.Uninstaller.Domain.DeepScan;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Infrastructure;

internal record RegistrySnapshot(
    RegistryHive Hive,
    RegistryView View,
    string SubKey,
    string? ValueName,
    string? User,
    List<RegistryBranch> Branches)
{
    private static string CurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User!.Value;
    }

    internal static RegistrySnapshot Capture(LeftoverItem item)
    {
        // Only HKCU and HKLM keys under SOFTWARE\ are accepted; anything else throws before any
        // registry read.
        bool ownHive = item.RegistryHive is RegistryHive.CurrentUser or RegistryHive.LocalMachine;
        if (!ownHive || !item.RegistrySubKey.StartsWith("SOFTWARE\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Khoá nằm ngoài phạm vi sao lưu.");
        }
        // ValueName is set only for a single-value leftover, which limits ReadBranch to that one
        // value and stops recursion; such an item with no value name throws.
        var snapshot = new RegistrySnapshot(
            item.RegistryHive,
            item.RegistryViewKind,
            item.RegistrySubKey,
            item.Kind == LeftoverKind.RegistryValue
                ? item.RegistryValueName ?? throw new InvalidDataException("Thiếu tên giá trị Registry.")
                : null,
            item.RegistryHive == RegistryHive.CurrentUser ? CurrentUser() : null,
            []);
        using var root = RegistryKey.OpenBaseKey(snapshot.Hive, snapshot.View);
        snapshot.ReadBranch(root, "");
        return snapshot;
    }

    /// <summary>
    /// Relative paths join under SubKey: SubKey SOFTWARE\Vendor with relative App\Cfg gives
    /// SOFTWARE\Vendor\App\Cfg, and the empty relative path means SubKey itself.
    /// </summary>
    private string KeyPath(string relative) =>
        relative.Length == 0 ? SubKey : $@"{SubKey}\{relative}";

    private void ReadBranch(RegistryKey root, string relative)
    {
        using RegistryKey key = root.OpenSubKey(KeyPath(relative)) ??
            throw new IOException($"Không đọc được {KeyPath(relative)}.");
        string[] names = ValueName is null ? key.GetValueNames() : [ValueName];
        var fields = names
            .Select(name =>
            {
                // Environment names are left unexpanded, so an expandable string is stored with
                // its %VAR% text intact; a missing value throws and aborts the whole capture.
                object value = key.GetValue(
                    name,
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) ?? throw new IOException($"Không đọc được giá trị {name}.");
                var field = new RegistryField(name, key.GetValueKind(name), JsonSerializer.SerializeToElement(value));
                // Decode's result is discarded here, so any exception it raises surfaces during
                // capture.
                field.Decode();
                return field;
            })
            .ToArray();
        Branches.Add(new RegistryBranch(relative, fields));
        if (ValueName is not null)
        {
            return;
        }
        foreach (string child in key.GetSubKeyNames())
        {
            ReadBranch(root, relative.Length == 0 ? child : $@"{relative}\{child}");
        }
    }

    /// <summary>Ghi lại dữ liệu; mọi dấu vết cũ phải đã bị gỡ trước.</summary>
    internal void Restore()
    {
        if (Hive == RegistryHive.CurrentUser && User != CurrentUser())
        {
            throw new IOException("Bản sao thuộc tài khoản Windows khác.");
        }
        using RegistryKey root = RegistryKey.OpenBaseKey(Hive, View);
        using RegistryKey? existing = root.OpenSubKey(SubKey);
        // A whole-key copy requires the key to be gone, while a single-value copy requires its
        // containing key to still exist.
        if (ValueName is null && existing is not null)
        {
            throw new IOException($"Khoá đã tồn tại: {SubKey}");
        }
        if (ValueName is not null && existing is null)
        {
            throw new IOException($"Không còn khoá chứa giá trị: {SubKey}");
        }
        foreach (RegistryBranch branch in Branches)
        {
            using RegistryKey key = root.CreateSubKey(KeyPath(branch.RelativePath));
            foreach (RegistryField field in branch.Fields)
            {
                if (key.GetValueNames().Contains(field.Name, StringComparer.OrdinalIgnoreCase))
                {
                    throw new IOException($"Giá trị đã tồn tại: {field.Name}");
                }
                key.SetValue(field.Name, field.Decode()!, field.Kind);
            }
        }
    }
}
