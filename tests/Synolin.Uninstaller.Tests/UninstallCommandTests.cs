/*
 * Covers uninstall-string parsing, the choice of a quick silent command, the binary
 * startup-approval format, and toggling a 32-bit Run entry through StartupRepository over
 * FakeRegistry.
 */
using Microsoft.Win32;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Domain.Startup;
using Synolin.Uninstaller.Domain.Uninstall;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.Tests;

public class UninstallCommandTests
{
    const string Guid = "{12345678-ABCD-ABCD-ABCD-1234567890AB}";

    [Fact]
    public void ParserSplitsQuotedExeAndMsiStrings()
    {
        // A quoted path that contains a space is kept whole, and the rest becomes the arguments.
        Assert.Equal(new ParsedUninstallCommand(@"C:\Program Files\Abcd\un ins.exe", "/S", false, null),
            UninstallCommandParser.Parse("\"C:\\Program Files\\Abcd\\un ins.exe\" /S"));
        // An unquoted path with spaces still resolves to the full exe path, so parsing does not
        // split at the first space.
        Assert.Equal(new ParsedUninstallCommand(@"C:\Program Files\Abcd\uninst.exe", "/quiet", false, null),
            UninstallCommandParser.Parse(@"C:\Program Files\Abcd\uninst.exe /quiet"));
        // The msiexec spelling is normalised, /I becomes /X followed by a space, and the product
        // code is extracted.
        Assert.Equal(new ParsedUninstallCommand("msiexec.exe", $"/X {Guid}", true, Guid),
            UninstallCommandParser.Parse($"MsiExec.exe /I{Guid}"));
        // An empty string still yields a command when the installer flag and a product code are
        // supplied, while blank input without them yields null.
        Assert.Equal(Guid, UninstallCommandParser.Parse("", true, Guid)?.ProductCode);
        Assert.Null(UninstallCommandParser.Parse("  "));
    }

    [Fact]
    public void QuickCommandPrefersSilentForms()
    {
        var msi = new InstalledProgram { UninstallString = $"MsiExec.exe /X{Guid}", IsWindowsInstaller = true };
        // For the installer path, silent mode adds /qn /norestart to the /X command.
        Assert.Equal(($"/X {Guid} /qn /norestart", true), Unpack(QuickCommand.Resolve(msi, true)));
        var file = Path.Combine(Path.GetTempPath(), "uninst.exe");
        var exe = new InstalledProgram { UninstallString = file, QuietUninstallString = $"\"{file}\" /S" };
        // With silent preferred, QuietUninstallString is used; without it, the plain
        // UninstallString is used with no arguments and is not quiet.
        Assert.Equal(("/S", true), Unpack(QuickCommand.Resolve(exe, true)));
        Assert.Equal(("", false), Unpack(QuickCommand.Resolve(exe, false)));
        Assert.Null(QuickCommand.Resolve(new InstalledProgram { UninstallString = "x.exe", IsSystemComponent = true }, true));
    }

    /// <summary>
    /// The null-forgiving operator means this is only called on results expected to be non-null.
    /// </summary>
    static (string, bool) Unpack(QuickCommand? command) => (command!.Command.Arguments, command.Quiet);

    [Fact]
    public void StartupApprovalRoundTrips()
    {
        // A missing approval value counts as enabled.
        Assert.True(StartupApprovalParser.IsEnabled(null));
        Assert.True(StartupApprovalParser.IsEnabled(StartupApprovalParser.BuildApprovalBytes(true, DateTime.UtcNow)));
        var off = StartupApprovalParser.BuildApprovalBytes(false, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        Assert.False(StartupApprovalParser.IsEnabled(off));
        // The disable time is stored as a UTC FILETIME in the 8 bytes starting at offset 4.
        Assert.Equal(new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc(), BitConverter.ToInt64(off, 4));
    }

    [Fact]
    public void StartupToggleUsesTheNativeApprovalKeyFor32BitEntries()
    {
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32";
        var registry = new FakeRegistry();
        // The Run value is seeded directly in the 32-bit view through the At key format.
        registry.Values[FakeRegistry.At(RegistryHive.LocalMachine, run, RegistryView.Registry32) + "Updater"] = @"""C:\Abcd\upd.exe"" /bg";
        // The disabled approval sits under Run32 in the 64-bit view, where the repository must
        // look for 32-bit entries.
        registry.SetBinaryValue(RegistryHive.LocalMachine, approved, "Updater", StartupApprovalParser.BuildApprovalBytes(false, DateTime.UtcNow), RegistryView.Registry64);
        var repository = new StartupRepository(registry, new FakeFiles());

        var entry = Assert.Single(repository.LoadAll());
        Assert.Equal((StartupSourceKind.RegistryLocalMachine32, false), (entry.SourceKind, entry.IsEnabled));
        // Among the fake's writes only SetBinaryValue persists, so the reload showing the entry
        // enabled means the approval bytes were rewritten.
        Assert.True(repository.SetEnabled(entry, true));
        Assert.True(Assert.Single(repository.LoadAll()).IsEnabled);
    }
}
