/*
 * Lists Store (AppX) packages by running a PowerShell script that prints JSON. Each entry is then
 * enriched from its AppxManifest.xml with a display name, publisher and logo, falling back to
 * values derived from the package identity. Framework, non-removable or system-signed packages
 * count as system components; they are dropped unless includeSystem is set, and both removal paths
 * refuse them. RemovePackageAsync uninstalls through PowerShell and returns a flag plus error text
 * instead of throwing. RemovePackageDataAsync reloads the list to confirm the family is gone, then
 * archives its LocalAppData folder into RecoveryVault.
 */
using System.Text.Json;
using System.Xml.Linq;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Infrastructure;

public class AppxPackageRepository(IProcessRunner processRunner, IFileSystemManager fileSystemManager)
{
    private readonly IProcessRunner _processRunner = processRunner;
    private readonly IFileSystemManager _fileSystemManager = fileSystemManager;

    /// <summary>
    /// The parameterless overload leaves system packages out.
    /// </summary>
    public Task<IReadOnlyList<StorePackageItem>> LoadPackagesAsync(CancellationToken ct = default)
        => LoadPackagesAsync(includeSystem: false, ct);

    public async Task<IReadOnlyList<StorePackageItem>> LoadPackagesAsync(
        bool includeSystem, CancellationToken ct = default)
    {
        // UTF-8 output keeps non-ASCII names intact, and 'Stop' makes cmdlet errors end the script
        // with a nonzero exit code. Version is rendered as a string and SignatureKind is reduced
        // to a boolean so the JSON fields match RawAppxDto.
        const string script =
            "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; " +
            "$ErrorActionPreference = 'Stop'; " +
            "$items = Get-AppxPackage | Select-Object Name, PackageFullName, PackageFamilyName, Publisher, " +
            "@{Name='Version';Expression={$_.Version.ToString()}}, InstallLocation, IsFramework, NonRemovable, " +
            "@{Name='IsSystemSignature';Expression={$_.SignatureKind -eq 'System'}}; " +
            "@($items) | ConvertTo-Json -Compress";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        var encodedCommand = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var result = await _processRunner.RunAsync(
            "powershell.exe",
            "-NoProfile -NonInteractive -EncodedCommand " + encodedCommand,
            runAsAdmin: false,
            timeoutMs: 30_000,
            ct);

        // A nonzero exit throws, with stderr as the message or a fixed text when stderr is blank.
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Error)
                ? "Không thể đọc danh sách ứng dụng Microsoft Store qua PowerShell."
                : result.Error.Trim());
        }

        var json = result.Output?.Trim() ?? string.Empty;
        // Blank output or a JSON null yields an empty list rather than a parse error.
        if (string.IsNullOrWhiteSpace(json) || json == "null")
        {
            return Array.Empty<StorePackageItem>();
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        List<RawAppxDto> raws;
        // The output can be either an array or a single bare object, so both shapes are parsed
        // into one list.
        if (json.StartsWith('['))
        {
            raws = JsonSerializer.Deserialize<List<RawAppxDto>>(json, options) ?? [];
        }
        else
        {
            var single = JsonSerializer.Deserialize<RawAppxDto>(json, options);
            raws = single is null ? [] : [single];
        }

        var list = new List<StorePackageItem>();
        foreach (var raw in raws)
        {
            // Entries without a full name or a name cannot be identified and are skipped.
            if (string.IsNullOrWhiteSpace(raw.PackageFullName) || string.IsNullOrWhiteSpace(raw.Name))
            {
                continue;
            }

            // For example, a framework package is skipped when includeSystem is false; when it is
            // true the package is kept and flagged IsSystemComponent.
            var isSystem = raw.IsFramework || raw.NonRemovable || raw.IsSystemSignature;
            if (isSystem && !includeSystem)
            {
                continue;
            }

            var (manifestName, manifestPublisher, logoPath) = ReadManifestInfo(raw.InstallLocation);

            // A readable manifest name wins; otherwise the name is derived from the package name
            // and install folder.
            var effectiveName = !string.IsNullOrWhiteSpace(manifestName)
                ? manifestName
                : FormatPackageFriendlyName(raw.Name, raw.InstallLocation);
            var effectivePublisher = !string.IsNullOrWhiteSpace(manifestPublisher)
                ? manifestPublisher
                : ExtractCnPublisher(raw.Publisher);
            // Flags a package when its name starts with "Microsoft." or its resolved publisher
            // contains "Microsoft", ignoring case.
            var isMicrosoft = raw.Name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
                              effectivePublisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);

            list.Add(new StorePackageItem
            {
                Name = raw.Name,
                DisplayName = effectiveName,
                PackageFullName = raw.PackageFullName,
                PackageFamilyName = raw.PackageFamilyName ?? string.Empty,
                Publisher = string.IsNullOrWhiteSpace(effectivePublisher) ? "—" : effectivePublisher,
                Version = raw.Version ?? "—",
                InstallLocation = raw.InstallLocation ?? string.Empty,
                LogoPath = logoPath ?? string.Empty,
                IsMicrosoft = isMicrosoft,
                IsSystemComponent = isSystem
            });
        }

        // Sorted ordinally here; SystemAppsViewModel sorts again by current culture after merging.
        return list
            .OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<(bool Success, string? Error)> RemovePackageAsync(StorePackageItem pkg, CancellationToken ct = default)
    {
        // System or unnamed packages are refused without starting PowerShell.
        if (pkg.IsSystemComponent || string.IsNullOrWhiteSpace(pkg.PackageFullName))
        {
            return (false, "Gói hệ thống hoặc gói thiếu định danh không thể gỡ.");
        }

        // Single quotes are doubled so the name stays inside a PowerShell single-quoted literal;
        // a'b becomes 'a''b'.
        var script = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; " +
                     $"Remove-AppxPackage -Package '{pkg.PackageFullName.Replace("'", "''")}' -ErrorAction Stop";
        var encodedCommand = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var result = await _processRunner.RunAsync(
            "powershell.exe",
            "-NoProfile -NonInteractive -EncodedCommand " + encodedCommand,
            runAsAdmin: false,
            timeoutMs: 45_000,
            ct);

        if (result.ExitCode != 0)
        {
            // The error text is stderr, or the exit code when stderr is blank.
            return (false, string.IsNullOrWhiteSpace(result.Error)
                ? $"Mã lỗi {result.ExitCode}"
                : result.Error.Trim());
        }

        return (true, null);
    }

    /// <summary>
    /// Xác định thư mục dữ liệu nội bộ của gói Store có thể được loại bỏ an toàn. Chỉ trả về đường dẫn
    /// khi tên package family có ký tự an toàn và thực sự là thư mục con của %LOCALAPPDATA%\Packages.
    /// </summary>
    public string? FindPackageData(StorePackageItem package)
    {
        var family = package.PackageFamilyName;
        // The family must be non-empty, use only ASCII letters, digits, '-', '.' or '_', and not
        // start or end with '.'. With no separators allowed, the path stays directly under
        // Packages, and "." or ".." fail the trim test.
        if (package.IsSystemComponent || family.Length == 0 ||
            !family.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_') ||
            family.Trim('.') != family)
        {
            return null;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // GetFolderPath returns an empty string when the folder is unavailable.
        if (localAppData.Length == 0)
        {
            return null;
        }

        var packagesRoot = Path.Combine(localAppData, "Packages");
        var dataPath = Path.Combine(packagesRoot, family);
        return !_fileSystemManager.DirectoryExists(dataPath) ? null : dataPath;
    }

    /// <summary>
    /// Lưu thư mục dữ liệu vào kho khôi phục rồi gỡ bỏ. Nếu ứng dụng Store còn được cài đặt,
    /// phương thức giữ nguyên dữ liệu.
    /// </summary>
    public async Task<bool> RemovePackageDataAsync(StorePackageItem package)
    {
        // The list includes system packages, so data is kept while any installed package, system
        // or not, shares the family name.
        var installedFamilies = await LoadPackagesAsync(includeSystem: true);
        if (installedFamilies.Any(item => item.PackageFamilyName.Equals(package.PackageFamilyName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var data = FindPackageData(package);
        if (data is null)
        {
            // No data folder means nothing to archive, which counts as success.
            return true;
        }

        var parent = Path.GetDirectoryName(data)!;
        // OR-ing both attribute sets checks both paths in one test; if either the data folder or
        // Packages is a reparse point, the method returns false without archiving.
        if ((File.GetAttributes(data) | File.GetAttributes(parent)).HasFlag(FileAttributes.ReparsePoint))
        {
            return false;
        }

        // Archives on the thread pool under a new GUID in "N" form (32 hex digits, no hyphens);
        // exceptions from Archive reach the caller.
        await Task.Run(() => new RecoveryVault().Archive(
            Guid.NewGuid().ToString("N"), package.DisplayName, data, folder: true, 0));
        return true;
    }

    /// <summary>
    /// Đọc <c>AppxManifest.xml</c> trong thư mục cài đặt của gói Microsoft Store để lấy
    /// <c>DisplayName</c> và <c>PublisherDisplayName</c> được tác giả khai báo.
    /// Trả về null nếu tên là ms-resource.
    /// </summary>
    private static (string? DisplayName, string? PublisherDisplayName, string? LogoPath) ReadManifestInfo(string? installLocation)
    {
        if (string.IsNullOrWhiteSpace(installLocation))
        {
            return (null, null, null);
        }

        var manifestPath = Path.Combine(installLocation, "AppxManifest.xml");
        if (!File.Exists(manifestPath))
        {
            return (null, null, null);
        }

        try
        {
            // Elements are matched by local name only, so any manifest namespace works; any load
            // or parse exception yields three nulls, and the caller falls back.
            var doc = XDocument.Load(manifestPath);
            var root = doc.Root;
            var properties = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Properties");
            if (properties is null)
            {
                return (null, null, null);
            }

            var displayName = properties.Elements().FirstOrDefault(e => e.Name.LocalName == "DisplayName")?.Value?.Trim();
            var publisher = properties.Elements().FirstOrDefault(e => e.Name.LocalName == "PublisherDisplayName")?.Value?.Trim();
            var logo = properties.Elements().FirstOrDefault(e => e.Name.LocalName == "Logo")?.Value?.Trim();

            // "ms-resource:" values are resource references, not text, so they are nulled to force
            // the fallback; the logo value is not filtered.
            if (!string.IsNullOrEmpty(displayName) && displayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
            {
                displayName = null;
            }
            if (!string.IsNullOrEmpty(publisher) && publisher.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
            {
                publisher = null;
            }

            var absoluteLogo = ResolveScaledLogo(installLocation, logo);

            return (displayName, publisher, absoluteLogo);
        }
        catch
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Nếu đường dẫn logo trong manifest không tồn tại, dò tìm một file cùng mẫu trong cùng thư mục
    /// để lấy bất kỳ phiên bản nào sẵn có.
    /// </summary>
    private static string? ResolveScaledLogo(string installLocation, string? relativeLogo)
    {
        if (string.IsNullOrWhiteSpace(relativeLogo))
        {
            return null;
        }

        // Manifest paths use '/', so they are converted before combining.
        var combined = Path.Combine(installLocation, relativeLogo.Replace('/', '\\'));
        if (File.Exists(combined))
        {
            return combined;
        }

        try
        {
            var dir = Path.GetDirectoryName(combined);
            var stem = Path.GetFileNameWithoutExtension(combined);
            var ext = Path.GetExtension(combined);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                // For "Assets/Logo.png" that is missing, this searches Assets for "Logo*.png" and
                // returns the first match, such as "Logo.scale-100.png"; enumeration order is
                // unspecified.
                var alt = Directory
                    .EnumerateFiles(dir, stem + "*" + ext, SearchOption.TopDirectoryOnly)
                    .FirstOrDefault();
                if (alt is not null)
                {
                    return alt;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Tạo tên hiển thị từ tên gói khi không đọc được manifest.
    /// Nếu tên gói là GUID, thử suy tên từ tên thư mục cài đặt.
    /// </summary>
    private static string FormatPackageFriendlyName(string name, string? installLocation)
    {
        // Nếu Name là chuỗi GUID, thử tách từ InstallLocation.
        if (Guid.TryParse(name, out _))
        {
            if (!string.IsNullOrWhiteSpace(installLocation))
            {
                var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(installLocation));
                var sep = folder.IndexOf('_');
                if (sep > 0)
                {
                    name = folder[..sep];
                }
            }
        }

        return ProgramPresentation.PackageLabel(name);
    }

    private static string ExtractCnPublisher(string? rawPublisher)
    {
        if (string.IsNullOrWhiteSpace(rawPublisher))
        {
            return string.Empty;
        }

        // Returns the first CN= value; "CN=Sample Corp, O=Sample Corp" gives "Sample Corp". With
        // no CN part, the raw string is returned unchanged.
        var parts = rawPublisher.Split(',');
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[3..].Trim();
            }
        }

        return rawPublisher;
    }

    /// <summary>
    /// Mirrors the properties the list script selects; booleans missing from the JSON stay false.
    /// </summary>
    private sealed class RawAppxDto
    {
        public string? Name { get; set; }
        public string? PackageFullName { get; set; }
        public string? PackageFamilyName { get; set; }
        public string? Publisher { get; set; }
        public string? Version { get; set; }
        public string? InstallLocation { get; set; }
        public bool IsFramework { get; set; }
        public bool NonRemovable { get; set; }
        public bool IsSystemSignature { get; set; }
    }
}
