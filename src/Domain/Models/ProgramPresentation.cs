/*
 * Chooses how a program is shown from names alone: a fallback glyph from the program's name and
 * flags, the architecture field of a package full name, and a readable label for a package
 * identity.
 */
namespace Synolin.Uninstaller.Domain.Models;

/// <summary>
/// How a program is shown in the list: which glyph it gets, and what to call it. These choices depend on
/// nothing but a name, which is why they live here instead of inside the list.
/// </summary>
public static class ProgramPresentation
{
	/// <summary>The glyph used when there is no icon for a program.</summary>
	public static string? FallbackSymbol(string name, bool system, bool msi)
	{
		// The name checks run before the flags, so a system or MSI entry whose name mentions .NET,
		// Visual C++ or a driver still gets that glyph; null means no glyph.
		var n = name.ToUpperInvariant();
		if (n.Contains(".NET ") || n == ".NET") return ".NET";
		if (n.Contains("VISUAL C++")) return "C++";
		if (n.Contains(" DRIVER")) return "chip";
		if (system) return "windows";
		return msi ? "package" : null;
	}

	/// <summary>The architecture carried in a package's full name: name_version_arch_resourceid_publisherid.</summary>
	public static string PackageArchitecture(string fullName)
	{
		var parts = fullName.Split('_');
		// Any other number of parts, or an architecture not listed below such as "neutral", gives
		// an empty string.
		if (parts.Length != 5) return "";

		return parts[2].ToLowerInvariant() switch
		{
			"arm64" => "ARM64",
			"arm" => "ARM",
			"x86" => "x86",
			"x64" => "x64",
			_ => ""
		};
	}

	/// <summary>
	/// Exact names are checked first, then "Microsoft.NET." before the shorter "Microsoft." prefix
	/// would catch it. The slice drops the 10-character "Microsoft." or the 17-character
	/// "MicrosoftWindows." prefix. For example, "Microsoft.NET.Native.Runtime.2.2" becomes ".NET
	/// Native Runtime 2 2".
	/// </summary>
	public static string PackageLabel(string identity) => identity.ToUpperInvariant() switch
	{
		"MICROSOFT.WINDOWS.FILEPICKER" => "Bộ chọn tệp Windows",
		"MICROSOFT.WINDOWS.SHELLEXPERIENCEHOST" => "Giao diện Windows",
		"MICROSOFT.WINDOWS.STARTMENUEXPERIENCEHOST" => "Menu Bắt đầu",
		"MICROSOFT.WINDOWS.SEARCH" => "Tìm kiếm Windows",
		"MICROSOFT.WINDOWS.SECHEALTHUI" or "MICROSOFT.SECHEALTHUI" => "Bảo mật Windows",
		"MICROSOFT.WINDOWSNOTEPAD" => "Windows Notepad",
		"MICROSOFT.WINDOWSCALCULATOR" => "Máy tính Windows",
		"MICROSOFT.WINDOWSTERMINAL" => "Windows Terminal",
		_ when identity.StartsWith("Microsoft.NET.", StringComparison.OrdinalIgnoreCase)
			=> "." + identity[10..].Replace('.', ' '),
		_ when identity.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
			=> identity[10..].Replace('.', ' '),
		_ when identity.StartsWith("MicrosoftWindows.", StringComparison.OrdinalIgnoreCase)
			=> identity[17..].Replace('.', ' '),
		_ => identity.Replace('.', ' ')
	};
}
