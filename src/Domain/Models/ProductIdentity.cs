/*
 * Maps a folder name or a registry display name to a known TargetApp. Folder names are looked up
 * whole, ignoring case, in one table. Display names are tried against a short list of titles for
 * each product, where a title may be followed only by an edition in brackets, a hyphenated label
 * or a bare version. BluPro has its own looser rule.
 */
namespace Synolin.Uninstaller.Domain.Models;

/// <summary>
/// Tells a product apart by the names it is known under: the name of a folder it wrote, or the name it registered itself as.
/// </summary>
public static class ProductIdentity
{
	/// <summary>
	/// Lookup ignores case, so each spelling here differs from the others by more than letter case;
	/// only Folder reads this table.
	/// </summary>
	static readonly Dictionary<string, TargetApp> Names = new(StringComparer.OrdinalIgnoreCase)
	{
		["CocCoc"] = TargetApp.CocCoc,
		["Cốc Cốc"] = TargetApp.CocCoc,
		["CocCoc Browser"] = TargetApp.CocCoc,
		["Coc Coc"] = TargetApp.CocCoc,
		["Cốc Cốc Browser"] = TargetApp.CocCoc,
		["McAfee"] = TargetApp.McAfee,
		["McAfee Security"] = TargetApp.McAfee,
		["AVG"] = TargetApp.Avg,
		["AVG Antivirus"] = TargetApp.Avg,
		["AVG Technologies"] = TargetApp.Avg,
		["360 Total Security"] = TargetApp.Qihoo360,
		["360TotalSecurity"] = TargetApp.Qihoo360,
		["Qihoo 360"] = TargetApp.Qihoo360,
		["360 Security"] = TargetApp.Qihoo360,
		["Trend Micro"] = TargetApp.TrendMicro,
		["TrendMicro"] = TargetApp.TrendMicro,
		["Bkav"] = TargetApp.Bkav,
		["Bkav Home"] = TargetApp.Bkav,
		["Bkav Pro"] = TargetApp.Bkav,
		["BkavPro"] = TargetApp.Bkav,
		["BkavHome"] = TargetApp.Bkav,
		["BluPro"] = TargetApp.BluPro,
		["Avast"] = TargetApp.Avast,
		["Avast Software"] = TargetApp.Avast,
		["Avast Antivirus"] = TargetApp.Avast,
		["Avira"] = TargetApp.Avira,
		["Avira Security"] = TargetApp.Avira,
		["Avira Spotlight"] = TargetApp.Avira,
		["ESET"] = TargetApp.Eset,
		["ESET Security"] = TargetApp.Eset,
		["ESET NOD32 Antivirus"] = TargetApp.Eset,
		["Huorong"] = TargetApp.Huorong,
		["Huorong Security"] = TargetApp.Huorong,
		["火绒安全"] = TargetApp.Huorong,
		["火绒互联网安全软件"] = TargetApp.Huorong,
		["RAV Endpoint Protection"] = TargetApp.Rav,
		["RAV Antivirus"] = TargetApp.Rav,
		["ReasonLabs"] = TargetApp.Rav,
		["Reason Labs"] = TargetApp.Rav,
	};

	/// <summary>
	/// The product that wrote this folder, found by its exact name. Unlike <see cref="Registered"/>, nothing
	/// that merely starts with a known name is matched.
	/// </summary>
	public static TargetApp? Folder(string name) => Names.TryGetValue(name, out var app) ? app : null;

	/// <summary>
	/// The product a registry DisplayName is unmistakably, and nothing else. Matching is not exact - suites
	/// append their edition and build to the name - so what follows the known part has to be something a
	/// suite would say: an edition in brackets, a hyphenated label such as "- Maintenance Tool", or a bare
	/// version of the product's own. An unrelated program sharing a prefix is none of those, so it is not matched.
	/// </summary>
	public static TargetApp? Registered(string name)
	{
		var n = name.Trim();

		// For BluPro, anything that starts with "BluPro Antivirus" counts, whatever follows it.
		if (n.Equals("BluPro", StringComparison.OrdinalIgnoreCase)
			|| n.StartsWith("BluPro Antivirus", StringComparison.OrdinalIgnoreCase))
			return TargetApp.BluPro;

		foreach (var title in new[] { "RAV Endpoint Protection", "RAV Antivirus", "RAV AntiVirus Free" })
			if (MatchesTitle(n, title)) return TargetApp.Rav;

		// Spellings with and without diacritics are both listed, because OrdinalIgnoreCase does
		// not treat "Cốc" and "Coc" as equal.
		foreach (var title in new[] { "Cốc Cốc", "Cốc Cốc Browser", "CocCoc", "CocCoc Browser", "Coc Coc", "Coc Coc Browser" })
			if (MatchesTitle(n, title)) return TargetApp.CocCoc;

		return null;
	}

	/// <summary>
	/// Every title is tried, so their order does not matter: "Coc Coc Browser 118.0.5993.130" fails
	/// for "Coc Coc", because " Browser 118..." is not an allowed suffix, but it passes for "Coc
	/// Coc Browser", because " 118.0.5993.130" parses as a Version.
	/// </summary>
	static bool MatchesTitle(string name, string title)
	{
		if (!name.StartsWith(title, StringComparison.OrdinalIgnoreCase)) return false;
		var rest = name[title.Length..];
		// Version.TryParse needs two to four numeric parts, so a bare suffix such as " 5" is
		// rejected, while " 5.1" is accepted.
		return rest.Length == 0 || rest.StartsWith(" (") || rest.StartsWith(" - ")
			|| rest.StartsWith(' ') && Version.TryParse(rest.Trim(), out _);
	}
}
