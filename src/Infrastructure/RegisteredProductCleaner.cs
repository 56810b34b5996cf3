/*
 * Detects one registered product and removes it with that product's own registered uninstaller.
 * DetectAsync and UninstallOfficialAsync both start from Inventory, which lists the product's
 * uninstall registrations. A command from InteractiveCommand is used only when exactly one
 * registration exists and WindowsFileTrust accepts the file. After a clean exit,
 * VerifyRemovalAsync polls until the original key and every matching registration are gone.
 * Residual cleanup and reinstall prevention both just return false.
 */
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Domain.Uninstall;

namespace Synolin.Uninstaller.Infrastructure;

internal class RegisteredProductCleaner(
    TargetApp type, string title, IProcessRunner runner) : IAppCleaner
{
    private readonly TargetApp _appType = type;
    private readonly string _title = title;
    private readonly IProcessRunner _runner = runner;

    public TargetApp AppType => _appType;
    public string DisplayName => _title;
    public string Description => "Gỡ bằng trình gỡ đã đăng ký với Windows";
    public bool SupportsOfficialUninstall => true;
    public bool SupportsPreventReinstall => false;

    /// <summary>
    /// Loads entries including system components and updates, then drops system components and
    /// names that map to another target. For one target, legacy registrations are
    /// appended. DistinctBy keeps the first row for each key path, ignoring case, so a legacy row
    /// that repeats a repository key is dropped.
    /// </summary>
    protected virtual InstalledProgram[] Inventory()
    {
        IEnumerable<InstalledProgram> rows = new InstalledProgramsRepository()
            .LoadAll(includeSystem: true)
            .Where(p => !p.IsSystemComponent && ProductIdentity.Registered(p.DisplayName) == _appType);
        if (_appType == TargetApp.CocCoc)
            rows = rows.Concat(CocCocInventory.LegacyRegistrations());
        return rows
            .DistinctBy(p => p.RegistryKeyPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns null unless the entry is a non-system-component under HKLM whose name maps to a
    /// known target or that was matched to one. Each later check can also reject the entry.
    /// </summary>
    internal static ParsedUninstallCommand? InteractiveCommand(InstalledProgram program)
    {
        if (program.IsSystemComponent ||
            ProductIdentity.Registered(program.DisplayName) == null && program.MatchedTargetApp == null ||
            program.RegistryHive != Microsoft.Win32.RegistryHive.LocalMachine)
            return null;
        ParsedUninstallCommand? command = UninstallCommandParser.Parse(
            program.UninstallString, program.IsWindowsInstaller,
            Path.GetFileName(program.RegistrySubKey));
        if (command == null) return null;
        // The parsed executable is replaced with msiexec.exe from the system directory. "
        // /norestart" is appended so the MSI run should not restart Windows on its own.
        if (command.IsMsi)
            return command with
            {
                FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                Arguments = command.Arguments + " /norestart"
            };

        if (!Path.IsPathFullyQualified(command.FileName) ||
            command.FileName.StartsWith(@"\\") ||
            !command.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;
        // For this target the file must be setup.exe and "--uninstall" must appear as its own
        // space-separated token. A joined form such as "--uninstall=1" does not match.
        if (ProductIdentity.Registered(program.DisplayName) == TargetApp.CocCoc)
            return Path.GetFileName(command.FileName)
                       .Equals("setup.exe", StringComparison.OrdinalIgnoreCase) &&
                   command.Arguments.Split(' ')
                       .Contains("--uninstall", StringComparer.OrdinalIgnoreCase)
                ? command : null;
        // Any file name starting with "unins" is accepted, so both "unins000.exe" and
        // "uninstall.exe" pass.
        return Path.GetFileNameWithoutExtension(command.FileName)
            .StartsWith("unins", StringComparison.OrdinalIgnoreCase) ? command : null;
    }

    /// <summary>
    /// Runs up to six checks with five delays between them. At the default 600 ms, that adds about
    /// 3 s of waiting. anyRegistration runs only when keyExists returns false. Cancellation throws
    /// instead of returning false.
    /// </summary>
    internal static async Task<bool> VerifyRemovalAsync(
        Func<bool> keyExists,
        Func<bool> anyRegistration,
        CancellationToken ct,
        int interval = 600)
    {
        for (int attempt = 0; attempt < 6;)
        {
            ct.ThrowIfCancellationRequested();
            if (!await Task.Run(keyExists, ct) && !await Task.Run(anyRegistration, ct))
                return true;
            // The last attempt skips the delay, so false comes back right after the sixth check.
            if (attempt < 5)
                await Task.Delay(interval, ct);
            attempt++;
        }

        return false;
    }

    public virtual Task<DetectionResult> DetectAsync(
        CancellationToken ct = default) => Task.Run(() =>
    {
        InstalledProgram[] rows = Inventory();
        var result = new DetectionResult { App = _appType };
        if (rows.Length == 0) return result;
        result.Status = DetectionStatus.Installed;
        result.Registrations.AddRange(
            rows.Select(a =>
                $"{a.DisplayName} · {a.DisplayVersion} · {a.RegistryHiveName}"));
        result.FoundRegistryKeys.AddRange(rows.Select(a => a.RegistryKeyPath));
        result.FoundPaths.AddRange(rows.Select(a => a.InstallLocation)
            .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase));
        // With several registrations the path stays null, which forces SettingsRequired to true.
        if (rows.Length == 1)
            result.UninstallerPath = InteractiveCommand(rows[0])?.FileName;
        result.SettingsRequired = result.UninstallerPath == null ||
                                  !WindowsFileTrust.IsTrusted(result.UninstallerPath);
        // An untrusted path is cleared, so callers never receive an uninstaller that failed the
        // trust check.
        if (result.SettingsRequired)
            result.UninstallerPath = null;
        return result;
    }, ct);

    public async Task<bool> UninstallOfficialAsync(
        IProgress<string> logger,
        CancellationToken ct = default)
    {
        InstalledProgram[] apps = await Task.Run(Inventory, ct);
        if (apps.Length == 0) return false;
        // The command and its trust are re-derived here instead of reused from detection, so the
        // file is checked as it is at run time.
        ParsedUninstallCommand? command = apps.Length == 1 ? InteractiveCommand(apps[0]) : null;
        if (command == null || !await Task.Run(() =>
                WindowsFileTrust.IsTrusted(command.FileName), ct))
        {
            logger.Report($"Không tìm thấy trình gỡ hợp lệ cho {_title}. Hãy quét lại.");
            return false;
        }

        ProcessResult result = await _runner.RunAsync(
            command.FileName, command.Arguments, true, -1, ct);
        // A nonzero exit or a timeout is classified with the installer kind and reported, and the
        // method returns false without verifying.
        if (result.ExitCode != 0 || result.TimedOut)
        {
            string status = RemovalPolicy.Classify(
                result.ExitCode, result.TimedOut, command.IsMsi) switch
            {
                RemovalState.Cancelled => "Đã huỷ gỡ cài đặt",
                RemovalState.RestartRequired => "Cần khởi động lại Windows",
                RemovalState.TimedOut => "Đã hết thời gian chờ",
                _ => $"Lỗi {result.ExitCode} · {result.Error}"
            };
            logger.Report($"{_title} · {status}");
            return false;
        }

        var repository = new InstalledProgramsRepository();
        // The first check looks at the exact key of the one registration. The second re-runs the
        // full Inventory to catch any other matching entry.
        return await VerifyRemovalAsync(
            () => repository.RegistrationExists(apps[0]),
            () => Inventory().Length > 0, ct);
    }

    public virtual Task<bool> CleanupResidualsAsync(
        IProgress<string> logger,
        CancellationToken ct = default) => Task.FromResult(false);

    public Task<bool> PreventReinstallAsync(
        bool enable, IProgress<string> logger, CancellationToken ct = default) =>
        Task.FromResult(false);
}
