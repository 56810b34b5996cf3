/*
 * Keeps the installed-programs table layout (column order, width and visibility) in a per-user
 * JSON file. Load returns no settings when the file does not exist yet.
 */
using System.Text.Json;

namespace Synolin.Uninstaller.Infrastructure;

public sealed record TableColumnSetting(int Order, double Width, bool Visible);

public static class TablePreferences
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynolinUninstaller", "table.json");

    public static TableColumnSetting[] Load()
        => File.Exists(FilePath) ? JsonSerializer.Deserialize<TableColumnSetting[]>(File.ReadAllText(FilePath)) ?? [] : [];

    public static void Save(TableColumnSetting[] columns)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(columns));
    }
}
