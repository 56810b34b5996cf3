/*
 * Checks that InstallTrace.Compare diffs two snapshots by path, that InstallTraceStore saves a
 * trace once and reads it by product, and the product-name and search-text helpers.
 */
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.Tests;

public class TraceTests
{
    [Fact]
    public void InstallTraceIsComparedSavedAndReadByProduct()
    {
        var before = new InstallSnapshot(new DateTime(2026, 1, 1), [new("Tệp", @"C:\A\old.dll", "1"), new("Tệp", @"C:\A\same.dll", "1"), new("Khoá", @"HKLM\A", "1", "abcd", "Abcd")]);
        var after = new InstallSnapshot(new DateTime(2026, 1, 2), [new("Tệp", @"C:\A\same.dll", "1"), new("Khoá", @"HKLM\A", "2", "abcd", "Abcd"), new("Tệp", @"C:\A\new.dll", "1", "efgh", "Efgh")]);
        // same.dll is unchanged and dropped; HKLM\A goes from 1 to 2, so it is modified; new.dll
        // is added and old.dll removed, listed in the order modified, added, removed.
        var trace = InstallTrace.Compare("setup.exe", @"C:\A", before, after);
        Assert.Equal(new[] { "Đã sửa HKLM\\A", "Đã thêm C:\\A\\new.dll", "Đã xoá C:\\A\\old.dll" }, trace.Changes.Select(c => $"{c.Action} {c.Path}"));

        var store = new InstallTraceStore(Directory.CreateTempSubdirectory().FullName);
        store.Save(trace);
        // A second save of the same trace throws instead of overwriting.
        Assert.Throws<IOException>(() => store.Save(trace));
        // Product lookup ignores case, so "ABCD" finds the trace, and Read with no filter returns
        // every saved trace.
        Assert.Equal(trace.Id, Assert.Single(store.Read("ABCD")).Id);
        Assert.Empty(store.Read("other"));
        Assert.Single(store.Read());
    }

    [Fact]
    public void ProductNamesAndSearchTextAreRecognised()
    {
        Assert.Equal(TargetApp.CocCoc, ProductIdentity.Registered("Coc Coc Browser 118.0.5993.130"));
        // A name that only starts like a known product, without matching one, is not recognised.
        Assert.Null(ProductIdentity.Registered("Coc Coc Helper Tools"));
        Assert.Equal(TargetApp.BluPro, ProductIdentity.Registered("BluPro Antivirus Pro"));
        // Fold trims, lowercases and strips diacritics, including đ to d.
        Assert.Equal("coc coc dong", AppSearch.Fold(" Cốc Cốc Đồng "));
        Assert.Equal(("64-bit", "ARM64", "Chưa rõ"), (AppSearch.Architecture("Abcd (64-bit)"), AppSearch.Architecture("Abcd arm64"), AppSearch.Architecture("Abcd")));
    }
}
