/*
 * Holds the scan scope and whether to create a restore point before a deep uninstall.
 */
using Synolin.Uninstaller.Domain.DeepScan;

namespace Synolin.Uninstaller.ViewModels;

public sealed record DeepUninstallOptions(
    ScanScope Scope,
    bool CreateRestorePoint);
