/*
 * Stores install traces as one JSON file per trace, named by the trace id, under a per-user
 * folder, and reads them back newest first. Save writes to a ".pending" sibling and then renames
 * it, so Read, which only lists "*.json", never picks up a partly written file. Read stops with an
 * error at the first file that has no changes or whose id does not match its file name.
 */
using System.IO;
using System.Text.Json;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Infrastructure;
public sealed class InstallTraceStore
{
    private readonly string _root;
    public InstallTraceStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynolinUninstaller", "InstallLogs")) { }
    internal InstallTraceStore(string root) => _root = root;
    public void Save(InstallTrace trace)
    {
        Directory.CreateDirectory(_root);
        var final = Path.Combine(_root, trace.Id.ToString("N") + ".json");
        var pending = final + ".pending";
        // CreateNew throws if a pending file for this id already exists, for example one left by
        // an interrupted save.
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write))
        {
            JsonSerializer.Serialize(stream, trace);
            // Flushing through to disk before the rename means the final name only ever points at
            // complete data.
            stream.Flush(true);
        }
        // Move without overwrite throws if this id was already saved, so a trace is never
        // replaced.
        File.Move(pending, final);
    }
    public InstallTrace[] Read(string? productId = null)
    {
        if (!Directory.Exists(_root)) return [];
        var list = new List<InstallTrace>();
        foreach (var file in Directory.EnumerateFiles(_root, "*.json"))
        {
            using var stream = File.OpenRead(file);
            var t = JsonSerializer.Deserialize<InstallTrace>(stream);
            if (t?.Changes == null || t.Id.ToString("N") != Path.GetFileNameWithoutExtension(file))
                throw new InvalidDataException("Nhật ký không hợp lệ: " + file);
            if (productId == null || t.Matches(productId)) list.Add(t);
        }
        return list.OrderByDescending(t => t.Started).ToArray();
    }
}
