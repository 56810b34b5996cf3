/*
 * Holds the fixed list of known product profiles. Find returns the first profile whose Matches
 * accepts a program, and that profile's caches are offered for sweeping. The scanner also walks
 * the whole list so that the protected folders of every listed product are kept, whichever program
 * is being scanned.
 */
using System.Collections.Generic;
using System.Linq;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Domain.DeepScan;

/// <summary>
/// Curated per-product paths for runtimes whose user data does not live under the install
/// folder.
/// </summary>
public static class ProductCatalog
{
    /// <summary>
    /// Returns null when no profile matches. If more than one profile matched, the earlier entry in
    /// the list would win.
    /// </summary>
    public static ProductProfile? Find(InstalledProgram program) =>
        Profiles.FirstOrDefault(p => p.Matches(program));

    /// <summary>
    /// Each entry gives, in order: Name, Publisher, local caches, roaming caches, protected local
    /// paths and protected roaming paths, all relative to the matching AppData root. Entries with
    /// empty cache lists contribute only protection, so nothing is swept for them. Publisher is
    /// matched by substring, so "Microsoft" also accepts "Microsoft Corporation".
    /// </summary>
    public static IReadOnlyList<ProductProfile> Profiles { get; } =
    [
        // Caches may be swept; profile data (history, logins, bookmarks) is always kept.
        new("Google Chrome",
            "Google",
            [],
            [],
            ["Google\\Chrome\\User Data"],
            []),
        new("Microsoft Edge",
            "Microsoft",
            [],
            [],
            ["Microsoft\\Edge\\User Data"],
            []),
        new("Cốc Cốc",
            "Cốc Cốc",
            [],
            [],
            ["CocCoc\\Browser\\User Data"],
            []),
        new("Mozilla Firefox",
            "Mozilla",
            [],
            [],
            ["Mozilla\\Firefox\\Profiles"],
            ["Mozilla\\Firefox\\Profiles"]),
        new("Discord",
            "Discord",
            [],
            ["discord\\Cache", "discord\\Code Cache", "discord\\GPUCache"],
            [],
            ["discord\\Local Storage", "discord\\IndexedDB"]),
        new("Microsoft Visual Studio Code",
            "Microsoft",
            [],
            ["Code\\Cache", "Code\\CachedData", "Code\\GPUCache"],
            [],
            ["Code\\User"]),
        new("Telegram Desktop",
            "Telegram",
            [],
            [],
            [],
            ["Telegram Desktop\\tdata"]),
        new("Zalo",
            "VNG",
            [],
            [],
            ["ZaloPC"],
            ["ZaloData"]),
        new("Steam",
            "Valve",
            ["Steam\\htmlcache"],
            [],
            ["Steam\\userdata"],
            []),
        new("Spotify",
            "Spotify",
            ["Spotify\\Browser\\Cache"],
            [],
            [],
            ["Spotify\\Users"]),
        new("Slack",
            "Slack",
            [],
            ["Slack\\Cache", "Slack\\Code Cache", "Slack\\GPUCache"],
            [],
            ["Slack\\Local Storage"]),
        new("Git",
            "Git",
            [],
            [],
            [],
            ["Git\\config"]),
    ];
}
