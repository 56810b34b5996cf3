/*
 * Collects what detection found for one TargetApp. HasTraces is true when the status is anything
 * but NotDetected, or when any of the path, registry key or service lists is non-empty.
 */
namespace Synolin.Uninstaller.Domain;

public class DetectionResult
{
    public TargetApp App { get; set; }
    public DetectionStatus Status { get; set; }
    public List<string> Registrations { get; } = [];
    public List<string> PreservedProfiles { get; } = [];
    public List<string> FoundPaths { get; } = [];
    public List<string> FoundRegistryKeys { get; } = [];
    public List<string> FoundServices { get; } = [];
    public string? UninstallerPath { get; set; }
    public bool SettingsRequired { get; set; }
    public bool HasTraces => Status != DetectionStatus.NotDetected || FoundPaths.Count > 0 || FoundRegistryKeys.Count > 0 || FoundServices.Count > 0;
}
