/*
 * Supplies icons for known target apps. Bundled loads an image packed into the application's
 * resources. Installed builds a map from the display icons that installed programs register,
 * keeping the first usable icon per app. It ignores icons on non-fixed drives and icons taken from
 * uninstaller or msiexec executables.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Infrastructure;

internal static class ProductIcons
{
    public static BitmapSource Bundled(TargetApp app)
    {
        // Three apps use fixed file names. Any other app uses its enum name in lower case plus
        // ".png", so a member named Foo loads "foo.png".
        string file = app switch
        {
            TargetApp.WpsOffice => "wps.ico",
            TargetApp.Qihoo360 => "360.png",
            TargetApp.BluPro => "bkav.png",
            _ => app.ToString().ToLowerInvariant() + ".png"
        };
        var b = BitmapFrame.Create(new Uri($"pack://application:,,,/Synolin Uninstaller;component/Resources/Icons/{file}"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // OnLoad decodes the image at once, and freezing makes it usable from threads other than
        // the one that created it.
        b.Freeze();
        return b;
    }

    public static Dictionary<TargetApp, ImageSource> Installed()
    {
        var result = new Dictionary<TargetApp, ImageSource>();
        foreach (var program in new InstalledProgramsRepository().LoadAll(includeSystem: false))
        {
            TargetApp? app = ProductIdentity.Registered(program.DisplayName) ?? ProductIdentity.Folder(program.DisplayName);
            // An app that already has an icon is skipped, so the first installed program that
            // matches wins.
            if (app == null || result.ContainsKey(app.Value)) continue;
            try
            {
                string? src = ShellIconExtractor.ParseIconLocation(program.DisplayIconRaw).Path;
                // src[1] != ':' rules out UNC paths, which are fully qualified but have no drive
                // letter. For "C:\App\a.exe", src[..3] is "C:\".
                if (src is null || !Path.IsPathFullyQualified(src) || src[1] != ':') continue;
                if (new DriveInfo(src[..3]).DriveType != DriveType.Fixed) continue;
                string name = Path.GetFileNameWithoutExtension(src);
                if (name.Contains("unins", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("remov", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("msiexec", StringComparison.OrdinalIgnoreCase)) continue;
                var icon = ShellIconExtractor.GetIcon(program.DisplayIconRaw);
                if (icon is not null) result[app.Value] = icon;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
            { }
        }
        return result;
    }
}
