/*
 * Runs a drive scan on a background thread, turns the summary into status and error text, and
 * moves selected temporary-file candidates into a recovery store. Busy keeps the two operations
 * apart: a scan or archive started while either runs is ignored, and archiving also needs a
 * finished scan's Summary. After archiving, the shown candidate list is edited in place rather
 * than rescanned.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.ViewModels;

public partial class DiskAnalysisViewModel : ObservableObject
{
    private readonly DriveStorage _drive;
    private readonly DiskAnalyzer _analyzer;

    [ObservableProperty]
    public partial DiskSummary? Summary { get; set; }

    [ObservableProperty]
    public partial string Status { get; set; }

    [ObservableProperty]
    public partial string Error { get; set; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    public DiskAnalysisViewModel(DriveStorage drive)
    {
        _drive = drive;
        // The analyzer gets the install paths of the drive's apps, the Windows folder and the
        // user's local Temp folder, plus the recovery store that archived files go into.
        _analyzer = new(new(
            drive.Apps.Select(app => app.Path),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")),
            new RecoveryVault());
        Status = "";
        Error = "";
    }

    /// <summary>
    /// IncludeCancelCommand also generates a cancel command that signals this token, so a stopped
    /// scan ends in the OperationCanceledException branch.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    public async Task ScanAsync(CancellationToken token)
    {
        if (Busy) return;
        Busy = true;
        // Clearing Summary first means a cancelled or failed scan leaves no stale results, and the
        // progress handler checks it.
        Summary = null;
        Status = $"Đang quét {_drive.Name}";
        Error = "";
        try
        {
            var progress = new Progress<int>(count =>
            {
                // Progress reports are posted to the UI thread and can land after the scan has
                // finished; this guard keeps them from overwriting the final totals.
                if (Busy && Summary is null)
                    Status = $"Đã quét {count:N0} tệp";
            });
            Summary = await Task.Run(() => _analyzer.Scan(_drive.Name, token, progress), token)
                .ConfigureAwait(true);
            // For example, 1,200 files across all sections, their summed bytes and 3 skipped items
            // become a single line.
            Status = $"{Summary.Sections.Sum(s => s.Files):N0} tệp · {DiskSection.Format(Summary.Sections.Sum(s => s.Bytes))} · Bỏ qua {Summary.Skipped:N0} mục";
            Error = Summary.FirstError ?? "";
        }
        catch (OperationCanceledException)
        {
            Status = "Đã dừng quét";
        }
        catch (Exception e)
        {
            Error = e.Message;
            Status = "";
        }
        finally
        {
            Busy = false;
        }
    }

    public async Task ArchiveAsync(TempCandidate[] selection)
    {
        if (Busy || Summary is null) return;
        Busy = true;
        try
        {
            // One id, 32 hex digits without hyphens, is shared by every file archived in this
            // call.
            var session = Guid.NewGuid().ToString("N");
            List<string> errors = [];
            HashSet<TempCandidate> moved = [];
            await Task.Run(() =>
            {
                foreach (var candidate in selection)
                {
                    // Each file is tried on its own, so one failure is recorded and the remaining
                    // files still move.
                    try
                    {
                        _analyzer.Archive(candidate, session);
                        moved.Add(candidate);
                    }
                    catch (Exception e)
                    {
                        errors.Add(e.Message);
                    }
                }
            });
            // Giữ bảng kết quả tại chỗ — gỡ đúng những mục đã chuyển, không quét lại
            Summary = Summary with
            {
                Candidates = Summary.Candidates.Except(moved).ToArray(),
            };
            // With 5 selected and 1 failing, this reads 4/5 and Error holds that one message; with
            // no failures Error becomes empty.
            Status = $"Đã chuyển {moved.Count}/{selection.Length} tệp vào kho khôi phục";
            Error = string.Join(Environment.NewLine, errors);
        }
        finally
        {
            Busy = false;
        }
    }
}
