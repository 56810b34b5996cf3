/*
 * Holds registry data in a JSON-friendly form. RegistryBranch pairs a path relative to its root
 * with its fields. Each RegistryField keeps the value kind next to raw JSON, which Decode turns
 * back into a registry object.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Infrastructure;

// A single registry value with its kind and encoded data.
internal record RegistryField(
    string Name,
    RegistryValueKind Kind,
    JsonElement Data)
{
    /// <summary>
    /// DWORD and QWORD read JSON numbers, MultiString reads a string array, and Binary and None
    /// read base64. Other kinds, and numbers out of range, throw.
    /// </summary>
    internal object Decode() => Kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => Data.GetString()!,
        RegistryValueKind.DWord => Data.GetInt32(),
        RegistryValueKind.QWord => Data.GetInt64(),
        RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(Data)!,
        RegistryValueKind.None or RegistryValueKind.Binary => Data.GetBytesFromBase64(),
        _ => throw new InvalidDataException($"Không hỗ trợ kiểu Registry {Kind}.")
    };
}

// A registry key, relative to its root, with its values.
internal record RegistryBranch(
    string RelativePath,
    RegistryField[] Fields);
