/*
 * Reads free space for ready fixed drives, keyed by drive name, and writes report objects to disk
 * as indented JSON.
 */
using Synolin.Uninstaller.Domain.Models;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Synolin.Uninstaller.Infrastructure;

internal static class QueueReport {
    public static Dictionary<string,long> ReadFreeSpace() {
        var result=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        foreach(var drive in DriveInfo.GetDrives()) {
            // A drive that throws while being read is left out rather than failing the whole
            // snapshot.
            try {
                if(drive.DriveType!=DriveType.Fixed){continue;}
                if(!drive.IsReady){continue;}
                result[drive.Name]=drive.TotalFreeSpace;
            } catch(Exception error) when(error is IOException or UnauthorizedAccessException) {
            }
        }
        return result;
    }

    /// <summary>
    /// Relaxed escaping keeps non-ASCII text readable in the file. An existing file is overwritten.
    /// </summary>
    public static Task SaveAsync<T>(string path,T report)
        => File.WriteAllTextAsync(path,JsonSerializer.Serialize(report,
            new JsonSerializerOptions { WriteIndented=true, Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
}
