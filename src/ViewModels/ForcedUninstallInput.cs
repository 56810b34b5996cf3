/*
 * Holds the user's choices for a forced uninstall: target, embedded uninstaller and scan scope.
 */
using Synolin.Uninstaller.Domain.DeepScan;

namespace Synolin.Uninstaller.ViewModels;

public record ForcedUninstallInput(string AppName, string Publisher, string TargetPath, bool RunEmbeddedUninstaller, string EmbeddedUninstallerPath, ScanScope Scope);
