/*
 * Keeps a recovery store on each volume, where every backed-up file, folder or registry snapshot
 * is a pair of files named by the entry's Guid: a JSON record and a .data payload. A .data file
 * marks a backup as live. Once it is gone, a .deleted or .restored marker records how it ended.
 * Restore and DeleteBackup act only when the caller's entry equals the stored record. Registry
 * backups and the retention policy live in the store on the system volume.
 */
using System.IO;
using System.Collections.Frozen;
using Synolin.Uninstaller.Domain.Models;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Infrastructure;

public record RecoveryEntry(
    Guid Id,
    string Session,
    string App,
    string Original,
    bool Folder,
    DateTime Created,
    long Bytes,
    bool Registry = false,
    string State = "Đã lưu") {
    /// <summary>
    /// Only entries with the default state, as Archive writes them, count as live. List swaps in
    /// other states for history rows.
    /// </summary>
    public bool Available => State=="Đã lưu";
    /// <summary>
    /// A folder with zero bytes shows a dash. Files and registry entries always show a formatted
    /// size.
    /// </summary>
    public string Size => !Folder||Bytes!=0 ? DriveStorage.FormatBytes(Bytes) : "—";
}

public sealed class RecoveryVault {
    /// <summary>
    /// Maps a volume root and a flag to that volume's store directory. The flag is true on every
    /// writing path and false on reads.
    /// </summary>
    private readonly Func<string,bool,string> _resolve;
    private const string PolicyFile="retention.days";

    public RecoveryVault(): this(VaultRoot.Resolve) {
    }

    internal RecoveryVault(Func<string,bool,string> resolve) => _resolve=resolve;

    /// <summary>
    /// Checks each ancestor from the immediate parent up to and including the drive root, and
    /// throws at the first one that is a reparse point. The path itself is not checked here.
    /// </summary>
    private static void CheckParents(string path)
    {
        for(var parent=Directory.GetParent(path);parent is not null;parent=parent.Parent)
        {
            var attrs=File.GetAttributes(parent.FullName);
            if((attrs&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Đường dẫn có liên kết: "+parent.FullName);
        }
    }

    private static void Move(string from,string to,bool folder) {
        if((File.GetAttributes(from)&FileAttributes.ReparsePoint)!=0)
            throw new IOException("Không chuyển liên kết: "+from);
        if(folder) Directory.Move(from,to); else File.Move(from,to);
    }

    public RecoveryEntry Archive(string session,string app,string path,bool folder,long bytes)
    {
        if(!Path.IsPathFullyQualified(path))
            throw new IOException("Đường dẫn không đầy đủ.");
        // Example: D:\Games\X\ becomes D:\Games\X with root D:\. A bare root, or anything at or
        // inside the store directory, is refused.
        var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root=Path.GetPathRoot(full)!;
        var protectedRoot=_resolve(root,true);
        if(full.Length<=root.Length || full.Equals(protectedRoot,StringComparison.OrdinalIgnoreCase) || full.StartsWith(protectedRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Đường dẫn được bảo vệ.");
        CheckParents(full);
        // File size is read from disk, while for folders the caller's byte count is taken as
        // given.
        var entry=new RecoveryEntry(Guid.NewGuid(),session,app,full,folder,DateTime.Now,
            folder ? bytes : new FileInfo(full).Length);
        var volume=protectedRoot;
        var backup=Path.Combine(volume,entry.Id.ToString("N"));
        // CreateNew throws if a record with this id already exists, and the flush forces the
        // record to disk before any data moves.
        using(var file=new FileStream(backup+".json",FileMode.CreateNew,FileAccess.Write))
        {
            System.Text.Json.JsonSerializer.Serialize(file,entry);
            file.Flush(true);
        }
        // If the move fails, the record is removed so that no record is left without its payload.
        try { Move(full,backup+".data",folder); }
        catch { File.Delete(backup+".json"); throw; }
        return entry;
    }

    public IEnumerable<RecoveryEntry> List(string volume,bool history=false)
    {
        var root=_resolve(volume,false);
        // The method is a lazy iterator: nothing is read until enumeration, and an invalid record
        // throws partway through.
        if(!Directory.Exists(root)) yield break;
        foreach(var file in Directory.EnumerateFiles(root,"*.json"))
        {
            var active=Path.Exists(Path.ChangeExtension(file,".data"));
            if(!active && !history){continue;}
            // A record must name its own file and belong to the requested volume, so registry
            // entries appear only when the system volume is listed.
            var entry=System.Text.Json.JsonSerializer.Deserialize<RecoveryEntry>(File.ReadAllText(file)) is {} e
                && e.Id.ToString("N")==Path.GetFileNameWithoutExtension(file)
                && string.Equals(VolumeOf(e),volume,StringComparison.OrdinalIgnoreCase)
                ? e : throw new IOException("Bản ghi không hợp lệ: "+file);
            // Records with neither a payload nor a marker are skipped silently.
            if(active)
                yield return entry;
            else if(File.Exists(Path.ChangeExtension(file,".deleted")))
                yield return entry with { State="Đã xoá" };
            else if(File.Exists(Path.ChangeExtension(file,".restored")))
                yield return entry with { State="Đã khôi phục" };
        }
    }

    public void Restore(RecoveryEntry entry)
    {
        var backup=Path.Combine(_resolve(VolumeOf(entry),false),entry.Id.ToString("N"));
        var current=System.Text.Json.JsonSerializer.Deserialize<RecoveryEntry>(File.ReadAllText(backup+".json"))
            ?? throw new IOException("Bản ghi khôi phục đã thay đổi.");
        // Records compare by value, so an entry whose State a history listing has altered is
        // rejected here.
        if(current!=entry) throw new IOException("Bản ghi khôi phục đã thay đổi.");
        if(entry.Registry)
        {
            var snapshot=System.Text.Json.JsonSerializer.Deserialize<RegistrySnapshot>(File.ReadAllBytes(backup+".data"))
                ?? throw new InvalidDataException("Bản sao Registry không hợp lệ.");
            // The marker is written before the payload is removed. A run interrupted between the
            // two leaves an entry that still lists as live.
            snapshot.Restore();
            File.WriteAllText(backup+".restored","");
            File.Delete(backup+".data");
            return;
        }
        if(Path.Exists(entry.Original))
            throw new IOException("Đường dẫn đã tồn tại: "+entry.Original);
        CheckParents(entry.Original);
        Move(backup+".data",entry.Original,entry.Folder);
        File.WriteAllText(backup+".restored","");
    }

    private static string SystemVolume =>
        Path.GetPathRoot(Environment.SystemDirectory)!;

    private static string VolumeOf(RecoveryEntry entry)=>entry.Registry ? SystemVolume : Path.GetPathRoot(entry.Original)!;

    public RecoveryEntry ArchiveRegistry(string session,string app,Synolin.Uninstaller.Domain.DeepScan.LeftoverItem item)
    {
        string volume=_resolve(SystemVolume,true);
        var bytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(RegistrySnapshot.Capture(item));
        var entry=new RecoveryEntry(Guid.NewGuid(),session,app,item.PathOrKey,false,DateTime.Now,bytes.LongLength,true);
        string backup=Path.Combine(volume,entry.Id.ToString("N"));
        using(var file=new FileStream(backup+".json",FileMode.CreateNew,FileAccess.Write))
        {
            System.Text.Json.JsonSerializer.Serialize(file,entry);
            file.Flush(true);
        }
        using(var file=new FileStream(backup+".pending",FileMode.CreateNew,FileAccess.Write))
        {
            file.Write(bytes);
            file.Flush(true);
        }
        // The payload is written under .pending and then renamed, so a .data file, which List
        // treats as live, appears only once it is complete.
        File.Move(backup+".pending",backup+".data");
        return entry;
    }

    public int ReadRetention()
    {
        var file=Path.Combine(_resolve(SystemVolume,false),PolicyFile);
        // A missing, unparsable or unlisted value reads as 0, which turns expiry off.
        return File.Exists(file) && int.TryParse(File.ReadAllText(file),out var d)
            && d is 0 or 7 or 30 or 90 ? d : 0;
    }

    public void SaveRetention(int days)
    {
        // Only 0, 7, 30 or 90 days are accepted, the same set ReadRetention will read back.
        if(days is not 0 and not 7 and not 30 and not 90)
            throw new ArgumentOutOfRangeException(nameof(days));
        File.WriteAllText(Path.Combine(_resolve(SystemVolume,true),PolicyFile),days.ToString());
    }

    public void DeleteBackup(RecoveryEntry entry)
    {
        var root=_resolve(VolumeOf(entry),false);
        var backup=Path.Combine(root,entry.Id.ToString("N"));
        // The caller's entry must still be live and equal to the stored record.
        if(!entry.Available
            || System.Text.Json.JsonSerializer.Deserialize<RecoveryEntry>(File.ReadAllText(backup+".json"))!=entry)
            throw new IOException("Bản ghi đã thay đổi.");
        var data=backup+".data";
        if(File.GetAttributes(data).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Không thể xoá liên kết.");
        if(entry.Folder){Directory.Delete(data,true);} else {File.Delete(data);}
        File.WriteAllText(backup+".deleted","");
    }

    public void Expire(string volume,DateTime now)
    {
        int days=ReadRetention();
        if(days==0){return;}
        // Example: with 7 days, live entries created at or before now minus 168 hours are deleted.
        // The list is materialized first, so deletion does not run inside the directory
        // enumeration.
        foreach(var entry in List(volume).Where(e=>e.Created<=now.AddDays(-days)).ToArray())
            DeleteBackup(entry);
    }
}
