/*
 * Locates one startup registry value and holds its command string.
 */
using Microsoft.Win32;

namespace Synolin.Uninstaller.Domain.DeepScan;

public record StartupValueProbe(
    RegistryHive Hive,
    RegistryView View,
    string SubKey,
    string ValueName,
    string Command);
