/*
 * Pairs a shortcut file's path with the target path it points to.
 */
namespace Synolin.Uninstaller.Domain.DeepScan;

public record ShortcutProbeResult(string ShortcutPath, string TargetPath);
