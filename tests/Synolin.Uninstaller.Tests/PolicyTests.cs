/*
 * Checks static rules for classifying an uninstaller's outcome, for deciding whether a folder may
 * be deleted and for keeping shared registry keys. Each rule is tested with accepted and refused
 * inputs.
 */
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Uninstall;

namespace Synolin.Uninstaller.Tests;

public class PolicyTests
{
    [Fact]
    public void RemovalPolicyClassifiesExitCodes()
    {
        Assert.Equal(RemovalState.Verify, RemovalPolicy.Classify(0, false, false));
        // The timeout flag overrides exit code 0; 3010 yields RestartRequired only when the third
        // argument is true, and Failed otherwise.
        Assert.Equal(RemovalState.TimedOut, RemovalPolicy.Classify(0, true, false));
        Assert.Equal(RemovalState.RestartRequired, RemovalPolicy.Classify(3010, false, true));
        Assert.Equal(RemovalState.Failed, RemovalPolicy.Classify(3010, false, false));
    }

    [Fact]
    public void PathPolicyRefusesRootsAndAcceptsAppFolders()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var app = Path.Combine(root, "Abcd Viewer");
        Assert.True(SafePathPolicy.IsSubPathOf(Path.Combine(app, "bin"), app));
        // app + "2" shares the text prefix but is not inside the folder, so the check compares
        // whole path segments.
        Assert.False(SafePathPolicy.IsSubPathOf(app + "2", app));
        Assert.True(SafePathPolicy.IsSafeToDeleteDirectory(app, "Abcd Viewer"));
        Assert.False(SafePathPolicy.IsSafeToDeleteDirectory(Path.GetPathRoot(root)));
        // A folder named Common Files is refused even when it sits inside a temp folder.
        Assert.False(SafePathPolicy.IsSafeToDeleteDirectory(Path.Combine(root, "Common Files")));
        // The executable path is taken from inside the quotes, and the trailing switch is dropped.
        Assert.Equal(Path.Combine(app, "a.exe"), SafePathPolicy.ExtractExecutablePathFromCommand($"\"{Path.Combine(app, "a.exe")}\" /S"));
    }

    [Fact]
    public void RegistryPolicyKeepsSharedKeys()
    {
        Assert.True(SafeRegistryPolicy.IsSafeToDeleteRegistryKey(@"HKCU\Software\Acme\Abcd"));
        Assert.False(SafeRegistryPolicy.IsSafeToDeleteRegistryKey(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
        Assert.False(SafeRegistryPolicy.IsSafeToDeleteRegistryKey(@"HKLM\SYSTEM\CurrentControlSet"));
    }
}
