/*
 * Holds one service's name and its image path.
 */
namespace Synolin.Uninstaller.Domain.DeepScan;

public record ServiceProbe(string Name, string ImagePath);
