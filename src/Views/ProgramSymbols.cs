/*
 * Produces fallback program icons as vector images. For asks ProgramPresentation for a symbol key
 * and, when there is one, returns a drawing that is built once per key and cached for later calls.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Views;

internal static class ProgramSymbols
{
    /// <summary>
    /// Keyed by symbol, so every program that shares a key reuses the same frozen image.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DrawingImage> Icons = new();

    public static ImageSource? For(string name, bool system, bool msi)
    {
        var key = ProgramPresentation.FallbackSymbol(name, system, msi);
        return key is null ? null : Icons.GetOrAdd(key, Draw);
    }

    private static DrawingImage Draw(string key)
    {
        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            var color = key switch
            {
                ".NET" => Color.FromRgb(88, 51, 190),
                "C++" => Color.FromRgb(22, 86, 155),
                "windows" => Color.FromRgb(0, 108, 193),
                "chip" => Color.FromRgb(17, 115, 96),
                _ => Color.FromRgb(82, 96, 121)
            };
            // Each key gets a 32 by 32 rounded tile in its own colour. Unknown keys fall back to
            // the last colour and glyph.
            context.DrawRoundedRectangle(new SolidColorBrush(color), null, new Rect(0, 0, 32, 32), 6, 6);
            if (key is ".NET" or "C++")
            {
                var text = new FormattedText(key, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), key == ".NET" ? 12 : 14, Brushes.White, 1);
                // The text is centred by its measured size: a label 20 wide and 16 high starts at
                // (6, 8).
                context.DrawGeometry(Brushes.White, null, text.BuildGeometry(new Point((32 - text.Width) / 2, (32 - text.Height) / 2)));
            }
            else
            {
                var iconPath = key switch
                {
                    "windows" => "M7,7H14V14H7Z M18,7H25V14H18Z M7,18H14V25H7Z M18,18H25V25H18Z",
                    "chip" => "M9,9H23V23H9Z M13,13H19V19H13Z M13,5V9 M19,5V9 M13,23V27 M19,23V27 M5,13H9 M5,19H9 M23,13H27 M23,19H27",
                    _ => "M6,11L16,6 26,11V21L16,26 6,21Z M6,11L16,16 26,11 M16,16V26"
                };
                // Only the windows glyph is filled; the others are drawn as white strokes 1.6
                // wide.
                context.DrawGeometry(key == "windows" ? Brushes.White : null, new Pen(Brushes.White, 1.6), Geometry.Parse(iconPath));
            }
        }
        var image = new DrawingImage(group);
        // Frozen so the cached image is read-only and usable from any thread.
        image.Freeze();
        return image;
    }
}
