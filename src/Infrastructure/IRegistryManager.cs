/*
 * Contract for registry access addressed by hive, subkey path and view instead of open key
 * handles, so callers do not hold or dispose RegistryKey objects.
 */
using Microsoft.Win32;

namespace Synolin.Uninstaller.Infrastructure
{
    public interface IRegistryManager
    {
        /// <summary>
        /// Every member defaults to RegistryView.Default, which selects the view matching the
        /// calling process's bitness.
        /// </summary>
        bool KeyExists(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default);
        object? GetValue(RegistryHive hive, string subKey, string valueName, RegistryView view = RegistryView.Default);
        byte[]? GetBinaryValue(RegistryHive hive, string subKey, string valueName, RegistryView view = RegistryView.Default);
        string[] GetSubKeyNames(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default);
        string[] GetValueNames(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default);
        /// <summary>
        /// DeleteKeyTree and DeleteValue return a bool result; the calls in WpsCleaner discard it.
        /// </summary>
        bool DeleteKeyTree(RegistryHive hive, string subKey, RegistryView view = RegistryView.Default);
        bool DeleteValue(RegistryHive hive, string subKey, string valueName, RegistryView view = RegistryView.Default);
        void SetDword(RegistryHive hive, string subKey, string valueName, int value, RegistryView view = RegistryView.Default);
        void SetString(RegistryHive hive, string subKey, string valueName, string value, RegistryView view = RegistryView.Default);
        void SetBinaryValue(RegistryHive hive, string subKey, string valueName, byte[] value, RegistryView view = RegistryView.Default);
        /// <summary>
        /// Unlike the other members, ExportKey takes one key path string rather than a hive and a
        /// subkey.
        /// </summary>
        bool ExportKey(string keyPath, string exportFilePath, RegistryView view = RegistryView.Default);
    }
}
