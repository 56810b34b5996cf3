/*
 * A plain holder for one store package's names, publisher, version, install location and logo,
 * with flags marking Microsoft and system packages; it has no behaviour, and every string starts
 * empty rather than null.
 */
namespace Synolin.Uninstaller.Domain.Models
{
    public class StorePackageItem
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string PackageFullName { get; set; } = string.Empty;
        public string PackageFamilyName { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string InstallLocation { get; set; } = string.Empty;
        public string LogoPath { get; set; } = string.Empty;
        public bool IsMicrosoft { get; set; }
        public bool IsSystemComponent { get; set; }
    }
}
