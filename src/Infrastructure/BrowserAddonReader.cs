/*
 * Lists browser extensions across the current user's Chrome, Edge, Cốc Cốc and Firefox profiles.
 * ReadAll walks each browser's profile folders and hands each one to Chromium or Firefox. These
 * parse JSON through Read and resolve file names through LocalFile, which confines each file to
 * its folder and rejects reparse points. Errors from all profiles collect in one list that ReadAll
 * joins into one string.
 */
using Synolin.Uninstaller.Domain.Models;
using System.IO;
using System.Text.Json;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>Chỉ đọc hồ sơ do Chromium/Firefox tạo; mọi đường dẫn phải còn trong gốc hồ sơ.</summary>
internal static class BrowserAddonReader
{
    /// <summary>
    /// A missing property or a non-object gives a default JsonElement, whose ToString is empty, so
    /// chained lookups return "" instead of throwing.
    /// </summary>
    static JsonElement Field(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) ? p : default;
    static string Text(JsonElement obj, string key) => Field(obj, key).ToString();
    static string[] Strings(JsonElement value)
        => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(x => x.ToString()).ToArray() : [];

    /// <summary>
    /// Sharing ReadWrite and Delete lets a running browser keep the file open; the caller must
    /// dispose the document.
    /// </summary>
    static JsonDocument Read(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonDocument.Parse(stream);
    }
    static string LocalFile(string root, string relative)
    {
        // A colon rules out drive-relative names such as C:x and alternate data streams.
        if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.Contains(':')) return "";
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // Example: root C:\p and ..\q\a.json resolve to C:\q\a.json, which lacks the C:\p\ prefix,
        // so the result is "".
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return "";
        // The reparse-point check climbs to the drive root, so a junction even above root rejects
        // the file.
        for (FileSystemInfo? info = new FileInfo(full); info is not null; info = info is FileInfo f ? f.Directory : ((DirectoryInfo)info).Parent)
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return "";
        return full;
    }
    static string LocalName(JsonElement manifest, string folder)
    {
        var raw = Text(manifest, "name");
        // Only placeholders such as __MSG_appName__ are localized; raw[6..^2] gives appName, and
        // the length check needs a non-empty key.
        if (!(raw.StartsWith("__MSG_", StringComparison.OrdinalIgnoreCase) && raw.EndsWith("__") && raw.Length > 8)) return raw;
        // The first existing messages.json with a case-insensitive key match supplies the name;
        // otherwise the placeholder is returned unchanged.
        foreach (var language in new[] { "vi", Text(manifest, "default_locale"), "en" })
        {
            var file = LocalFile(folder, Path.Combine("_locales", language, "messages.json"));
            if (file.Length == 0) continue;
            using var doc = Read(file);
            foreach (var item in doc.RootElement.EnumerateObject())
                if (item.Name.Equals(raw[6..^2], StringComparison.OrdinalIgnoreCase)) return Text(item.Value, "message");
        }
        return raw;
    }

    internal static IEnumerable<BrowserAddon> Chromium(string browser, string profile, List<string> errors)
    {
        var extensionsRoot = Path.Combine(profile, "Extensions");
        if (!Directory.Exists(extensionsRoot)) yield break;
        // Keyed by extension id; Secure Preferences overwrites Preferences for the same id.
        var states = new Dictionary<string, (string State, string Version)>(StringComparer.Ordinal);
        foreach (var file in new[] { "Preferences", "Secure Preferences" })
        {
            var path = LocalFile(profile, file);
            if (path == "") continue;
            try
            {
                using var doc = Read(path);
                var settings = Field(Field(doc.RootElement, "extensions"), "settings");
                if (settings.ValueKind != JsonValueKind.Object) continue;
                foreach (var item in settings.EnumerateObject())
                {
                    var value = item.Value;
                    var reasons = Field(value, "disable_reasons");
                    // A non-empty disable_reasons array wins; otherwise state 0 or 1 decides.
                    // Example: {"disable_reasons":[]} gives Không bị tắt, while neither field
                    // gives Chưa rõ.
                    var disabled = reasons.ValueKind == JsonValueKind.Array && reasons.GetArrayLength() > 0 ? "Đã tắt"
                        : Text(value, "state") switch { "0" => "Đã tắt", "1" => "Đã bật", _ when reasons.ValueKind == JsonValueKind.Array => "Không bị tắt", _ => "Chưa rõ" };
                    states[item.Name] = (disabled, Text(Field(value, "manifest"), "version"));
                }
            }
            catch (Exception ex) { errors.Add($"{browser} · {Path.GetFileName(profile)} · {ex.Message}"); }
        }
        foreach (var idPath in Directory.EnumerateDirectories(extensionsRoot))
        {
            var id = Path.GetFileName(idPath);
            if (id.Length != 32 || id.Any(c => c is < 'a' or > 'p')) continue;
            BrowserAddon? row = null;
            try
            {
                states.TryGetValue(id, out var trusted);
                // A folder such as 1.2.3_0 sorts by 1.2.3, newest first; names that don't parse
                // become null and sort last.
                foreach (var versionPath in Directory.EnumerateDirectories(idPath).OrderByDescending(p => Version.TryParse(Path.GetFileName(p).Split('_')[0], out var v) ? v : null))
                {
                    var manifestPath = LocalFile(versionPath, "manifest.json");
                    if (manifestPath == "") continue;
                    using var doc = Read(manifestPath);
                    var manifest = doc.RootElement;
                    var version = Text(manifest, "version");
                    // With a version recorded in preferences, only the matching folder is used;
                    // without one, the newest readable manifest wins.
                    if (!string.IsNullOrEmpty(trusted.Version) && version != trusted.Version) continue;
                    var icons = Field(manifest, "icons");
                    // The first size that resolves to an existing local .png is used; otherwise
                    // the icon is "".
                    var icon = new[] { "48", "32", "64", "128", "16" }
                        .Select(size => LocalFile(versionPath, Text(icons, size)))
                        .FirstOrDefault(p => p.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) ?? "";
                    var access = Strings(Field(manifest, "permissions")).Concat(Strings(Field(manifest, "host_permissions")));
                    row = new BrowserAddon(browser, Path.GetFileName(profile), id, LocalName(manifest, versionPath), version, trusted.State ?? "Chưa rõ", string.Join(", ", access), icon);
                    break;
                }
            }
            catch (Exception ex) { errors.Add($"{browser} · {id} · {ex.Message}"); }
            // Yielding happens outside the try because C# forbids yield return in a try block that
            // has a catch.
            if (row is not null) yield return row;
        }
    }
    internal static IEnumerable<BrowserAddon> Firefox(string profile)
    {
        var file = LocalFile(profile, "extensions.json");
        if (file == "") yield break;
        using var doc = Read(file);
        // A missing addons property throws here, and ReadAll's per-profile catch records it.
        foreach (var item in doc.RootElement.GetProperty("addons").EnumerateArray())
        {
            // Non-extensions and hidden entries are skipped, and active maps to enabled, disabled
            // or unknown; no icon is read.
            if (Text(item, "type") != "extension") continue;
            var hidden = Field(item, "hidden");
            if (hidden.ValueKind == JsonValueKind.True) continue;
            var permissions = Field(item, "userPermissions");
            var access = Strings(Field(permissions, "permissions")).Concat(Strings(Field(permissions, "origins")));
            yield return new("Firefox", Path.GetFileName(profile), Text(item, "id"), Text(Field(item, "defaultLocale"), "name"), Text(item, "version"), Field(item, "active").ValueKind switch { JsonValueKind.True => "Đã bật", JsonValueKind.False => "Đã tắt", _ => "Chưa rõ" }, string.Join(", ", access), "");
        }
    }
    public static (BrowserAddon[] Rows, string Errors) ReadAll()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var rows = new List<BrowserAddon>(); var errors = new List<string>();
        foreach (var browser in new[] { ("Chrome", Path.Combine(local, @"Google\Chrome\User Data")), ("Edge", Path.Combine(local, @"Microsoft\Edge\User Data")), ("Cốc Cốc", Path.Combine(local, @"CocCoc\Browser\User Data")), ("Firefox", Path.Combine(roaming, @"Mozilla\Firefox\Profiles")) })
        {
            if (!Directory.Exists(browser.Item2)) continue;
            // Every subfolder is tried as a profile, and one without Extensions yields nothing.
            // AddRange enumerates the lazy readers inside the try, so their exceptions are caught
            // per profile.
            try { foreach (var profile in Directory.EnumerateDirectories(browser.Item2)) try { rows.AddRange(browser.Item1 == "Firefox" ? Firefox(profile) : Chromium(browser.Item1, profile, errors)); } catch (Exception ex) { errors.Add(browser.Item1 + " · " + ex.Message); } }
            catch (Exception ex) { errors.Add(browser.Item1 + " · " + ex.Message); }
        }
        return (rows.OrderBy(a => a.Browser).ThenBy(a => a.Profile).ThenBy(a => a.Name).ToArray(), string.Join(Environment.NewLine, errors));
    }
}
