/*
 * Tests DiskAnalyzer and RecoveryVault on real temp files. The File helper writes a zero-filled
 * file of a given size and back-dates its write time, which lets the scan tell old temp files from
 * new ones. Archiving moves a file into the vault, Restore moves it back, and Expire marks entries
 * past retention as deleted.
 */
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.Tests;

public class StorageTests
{
    /// <summary>
    /// Shared by every vault in this class, because the delegate ignores its arguments.
    /// </summary>
    static readonly string Store = Directory.CreateTempSubdirectory().FullName;
    static RecoveryVault Vault() => new((_, _) => Store);

    static string File(string folder, string name, int bytes, int daysOld = 0)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        // A daysOld of 10 dates the file ten days back; the default 0 leaves it at the current
        // time.
        System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    [Fact]
    public void ScanGroupsFoldersAndArchivesOldTempFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var app = Path.Combine(root, "Abcd");
        var temp = Path.Combine(root, "Temp");
        File(app, "a.bin", 300);
        File(Path.Combine(app, "Cache"), "c.bin", 50);
        var old = File(temp, "old.tmp", 20, 10);
        File(temp, "new.tmp", 10);
        File(Path.Combine(temp, "sub"), "deep.tmp", 5, 10);
        // The rules get the app folders, a Windows path that doesn't exist, and the temp folder.
        var analyzer = new DiskAnalyzer(new DiskRules([app], Path.Combine(root, "Windows"), temp), Vault());

        var summary = analyzer.Scan(root, CancellationToken.None);

        // Temp is 20 + 10 + 5 = 35 bytes over three files; the 50-byte cache file is counted apart
        // from the app's 300; sections are ordered by size.
        Assert.Equal(new DiskSection[] { new("Ứng dụng", 300, 1), new("Tệp tạm", 35, 3), new("Bộ nhớ đệm", 50, 1) }.OrderByDescending(s => s.Bytes), summary.Sections);
        // Per folder, the app total includes its cache: 300 + 50 = 350 bytes in 2 files.
        Assert.Equal(new DiskSection[] { new(app, 350, 2), new(temp, 35, 3) }, summary.Folders);
        // Only old.tmp qualifies: new.tmp is too recent, and deep.tmp is old but sits in a
        // subfolder.
        var candidate = Assert.Single(summary.Candidates);
        Assert.Equal(old, candidate.Path);
        analyzer.Archive(candidate, "s1");
        Assert.False(System.IO.File.Exists(old));
        // Once the file has been moved, archiving the same candidate again throws.
        Assert.Throws<IOException>(() => analyzer.Archive(candidate, "s1"));
        Assert.Throws<DirectoryNotFoundException>(() => analyzer.Scan(Path.Combine(root, "none"), CancellationToken.None));
    }

    [Fact]
    public void VaultRestoresAndExpiresBackups()
    {
        var vault = Vault();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var volume = Path.GetPathRoot(folder)!;
        var path = File(folder, "kept.txt", 7);
        // Archiving removes the file from its folder and lists the entry under its volume root.
        var entry = vault.Archive("s2", "Abcd", path, false, 0);
        Assert.False(System.IO.File.Exists(path));
        Assert.Contains(entry, vault.List(volume));
        vault.Restore(entry);
        Assert.Equal(7, new FileInfo(path).Length);
        Assert.Equal("Đã khôi phục", vault.List(volume, true).Single(e => e.Id == entry.Id).State);
        // Archiving the volume root itself is refused.
        Assert.Throws<IOException>(() => vault.Archive("s2", "Abcd", volume, true, 0));

        var second = vault.Archive("s2", "Abcd", path, false, 0);
        vault.SaveRetention(7);
        Assert.Equal(7, vault.ReadRetention());
        // 7 days is accepted, while 5 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => vault.SaveRetention(5));
        // Eight days ahead is past the 7-day retention, so the entry is marked; List without the
        // flag hides it, and with the flag shows it.
        vault.Expire(volume, DateTime.Now.AddDays(8));
        Assert.Equal("Đã xoá", vault.List(volume, true).Single(e => e.Id == second.Id).State);
        Assert.DoesNotContain(vault.List(volume), e => e.Id == second.Id);
    }
}
