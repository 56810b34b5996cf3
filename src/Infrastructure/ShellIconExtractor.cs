/*
 * Turns an uninstall entry's icon location, or a fallback install folder or executable, into a
 * frozen WPF image. GetIcon parses the location and, when that file is missing, falls back to a
 * single qualifying executable; it then caches ExtractAndFreeze's result per path and index.
 * ExtractAndFreeze tries image files through LoadImageFile, then ExtractIconEx for a nonzero
 * index, then the file's shell icon from SHGetFileInfo. It frees every icon handle it receives.
 * All results, null included, share one case-insensitive cache, so each key is normally read once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>
/// Lấy icon thật từ đường dẫn DisplayIcon (exe/dll/icon/image) thay vì KeyName
/// (vốn là GUID/tên ngắn, không phải đường dẫn đọc được icon).
/// </summary>
public static class ShellIconExtractor
{
    private const uint SHGFI_ICON = 0x000000100;
    private const uint SHGFI_LARGEICON = 0x000000000; // 32x32

    /// <summary>
    /// Field order and fixed string sizes follow the Win32 SHFILEINFO layout, and Marshal.SizeOf of
    /// this struct is passed as the buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
        ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string lpszFile, int nIconIndex,
        IntPtr[]? phiconLarge, IntPtr[]? phiconSmall, uint nIcons);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Keys are path|index for icons and img|path for image files, so the two kinds never collide;
    /// null results are stored too, so failed paths are not retried.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? GetIcon(string? displayIconRaw, string? fallbackExeOrFolder = null)
    {
        var (path, iconIndex) = ParseIconLocation(displayIconRaw);

        // A parsed path that is blank or absent falls back to the install location, and the index
        // resets to 0 because it belonged to the other file.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            path = ResolveFallbackExecutable(fallbackExeOrFolder);
            iconIndex = 0;
        }

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        var key = $"{path}|{iconIndex}";
        return Cache.GetOrAdd(key, _ => ExtractAndFreeze(path, iconIndex));
    }

    public static ImageSource? LoadImageFile(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return null;
        }
        return Cache.GetOrAdd("img|" + imagePath, _ =>
        {
            try
            {
                BitmapImage bmp = new();
                bmp.BeginInit();
                // Dispose the stream right after decoding so the app never holds
                // a file handle on user-provided icon files (prevents the file
                // from being locked and blocking its deletion/replacement).
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(imagePath, UriKind.Absolute);
                bmp.DecodePixelWidth = 36;
                bmp.EndInit();
                // Freezing lets the image be used from threads other than the one that built it,
                // which a shared static cache needs.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        });
    }

    internal static (string? Path, int IconIndex) ParseIconLocation(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (null, 0);
        }

        string value = Environment.ExpandEnvironmentVariables(raw.Trim());
        int idxComma = value.LastIndexOf(',');
        int iconIndex = 0;
        // The last comma splits off an icon index only when it sits past position 2 and the rest
        // parses as an integer. "C:\App\app.exe",3 gives C:\App\app.exe and 3, and a negative
        // number is kept as it is. Without a numeric suffix, the text keeps its commas and the
        // index stays 0.
        if (idxComma > 2 && int.TryParse(value[(idxComma + 1)..].Trim(), out int parsedIdx))
        {
            iconIndex = parsedIdx;
            value = value[..idxComma];
        }
        // Quotes are stripped only after the index is removed, because the closing quote sits
        // before the comma.
        value = value.Trim().Trim('"');
        return (value, iconIndex);
    }

    private static string? ResolveFallbackExecutable(string? folderOrExe)
    {
        if (string.IsNullOrWhiteSpace(folderOrExe))
        {
            return null;
        }

        string trimmed = Environment.ExpandEnvironmentVariables(folderOrExe.Trim().Trim('"'));
        if (File.Exists(trimmed))
        {
            return trimmed;
        }
        if (!Directory.Exists(trimmed))
        {
            return null;
        }

        // Use the only executable at the root, skipping uninstallers,
        // updaters and crash reporters.
        try
        {
            // Take(2) is enough to tell one candidate from several. A folder with app.exe and
            // unins000.exe yields app.exe, but app.exe with helper.exe yields null because there
            // is no single choice.
            var exe = Directory.EnumerateFiles(trimmed, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(exe => !Path.GetFileName(exe).StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                              && !Path.GetFileName(exe).Contains("update", StringComparison.OrdinalIgnoreCase)
                              && !Path.GetFileName(exe).Contains("crash", StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();
            return exe.Length == 1 ? exe[0] : null;
        }
        catch
        {
            return null;
        }
    }

    private static ImageSource? ExtractAndFreeze(string filePath, int iconIndex)
    {
        // Images are loaded directly; if that fails, the file is still tried through the icon APIs
        // below.
        if (filePath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ||
            filePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            ImageSource? imageIcon = LoadImageFile(filePath);
            if (imageIcon is not null)
            {
                return imageIcon;
            }
        }

        // A nonzero index asks ExtractIconEx for that one large icon; index 0 goes straight to the
        // shell icon lookup.
        if (iconIndex != 0)
        {
            IntPtr[] large = new IntPtr[1];
            uint count = ExtractIconEx(filePath, iconIndex, large, null, 1);
            if (count > 0 && large[0] != IntPtr.Zero)
            {
                try
                {
                    BitmapSource indexed = Imaging.CreateBitmapSourceFromHIcon(
                        large[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    indexed.Freeze();
                    return indexed;
                }
                catch
                {
                    // fall through below
                }
                finally
                {
                    // The handle is released whether or not conversion succeeded; after a failure,
                    // control continues to the shell icon lookup.
                    DestroyIcon(large[0]);
                }
            }
        }

        SHFILEINFO info = new();
        nint result = SHGetFileInfo(filePath, 0, ref info,
            (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON);
        if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(
                info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
        finally
        {
            DestroyIcon(info.hIcon);
        }
    }
}
