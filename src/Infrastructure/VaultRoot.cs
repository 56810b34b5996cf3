/*
 * Names the recovery store on a volume: the hidden SynolinUninstaller.Recovery folder at its root,
 * which the volume scanner skips and the disk analysis labels. Writers get the folder created.
 */
namespace Synolin.Uninstaller.Infrastructure;

internal static class VaultRoot
{
    public static string Resolve(string volume, bool create)
    {
        var store = Path.Combine(volume, "SynolinUninstaller.Recovery");
        if (create && !Directory.Exists(store))
            Directory.CreateDirectory(store).Attributes |= FileAttributes.Hidden;
        return store;
    }
}
