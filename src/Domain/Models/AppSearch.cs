/*
 * Helps match program names: Fold makes text case- and accent-insensitive, and Architecture reads
 * a platform marker out of a name.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Synolin.Uninstaller.Domain.Models;

public static partial class AppSearch
{
    public static string Fold(string text)
    {
        var builder = new StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, which are then
        // dropped; đ has no decomposition and is mapped to d by hand, e.g. "Đồng" folds to "dong".
        foreach (var ch in text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) builder.Append(ch == 'đ' ? 'd' : ch);
        return builder.ToString();
    }

    [GeneratedRegex(@"\b(arm64|x64|x86|32[- ]?bit|64[- ]?bit)\b", RegexOptions.IgnoreCase)] private static partial Regex Platform();
    public static string Architecture(string name)
    {
        var marker = Platform().Match(name).Value.ToLowerInvariant();
        // Only the first marker counts; the 32-bit and 64-bit spellings collapse to one label
        // each, and no match returns the fixed fallback label.
        return marker is "arm64" ? "ARM64" : marker is "x86" ? "x86" : marker is "x64" ? "x64" : marker is "" ? "Chưa rõ" : marker.StartsWith("32") ? "32-bit" : "64-bit";
    }
}
