/*
 * Holds the result of scanning one root: how many entries were visited and skipped, plus an
 * optional error.
 */
namespace Synolin.Uninstaller.Infrastructure;

public record VolumeScanResult(string Root, int Visited, int Skipped, string? Error);
