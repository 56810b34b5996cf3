/*
 * Runs a batch of uninstalls over the selected programs and tracks each row's outcome and the
 * queue's progress for the view. StartAsync measures free disk space, can wait for a restore point
 * through the prepare delegate, then hands each pending row to the execute delegate in turn. Pause
 * and Stop only take effect between rows: the loop waits on a pending task, or marks the remaining
 * rows Stopped. A Restart result stops the queue and keeps it blocked. Reviewing a row and the
 * final report both reuse the free-space reading taken at the first start.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Infrastructure;
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Uninstall;

namespace Synolin.Uninstaller.ViewModels;

public partial class QuickQueueViewModel : ObservableObject
{
    /// <summary>
    /// Called once per row with the quiet flag and scan scope, and returns that row's final state;
    /// if it throws, the row is marked Failed with the exception message.
    /// </summary>
    private readonly Func<QuickRow, bool, ScanScope, Task<QueueState>> _execute;
    private readonly Func<Task<bool>> _prepare;
    private readonly Func<QuickRow, Task> _review;

    /// <summary>
    /// Non-null means paused; the loop awaits its task before starting the next row. Continuations
    /// run asynchronously, so Resume never runs the loop inline.
    /// </summary>
    private TaskCompletionSource? _pause;
    private bool _stop;

    /// <summary>
    /// Taken once on the first start and kept through retries and reviews, so the disk change
    /// always counts from that first reading.
    /// </summary>
    private Dictionary<string, long>? _before;

    [ObservableProperty] private bool _reviewing;

    [ObservableProperty] private string _diskChange = "";

    [ObservableProperty] private bool _quiet = true;
    [ObservableProperty] private bool _restore = true;
    [ObservableProperty] private int _depth = 1;

    [ObservableProperty] private bool _running;
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _pauseText = "Tạm dừng";

    [ObservableProperty]
    private QuickRow? _selected;

    public QuickRow[] Rows { get; }

    /// <summary>
    /// Số mục đã xử lý xong (không tính mục đang chờ, đang chạy hoặc đã dừng).
    /// </summary>
    public int Completed => Rows.Count(r => r.State is not (QueueState.Waiting or QueueState.Running or QueueState.Stopped));

    public string Summary
        => $"{Completed}/{Rows.Length} đã xử lý   ·   {Rows.Count(r => r.State == QueueState.Verified)} đã gỡ   ·   {Rows.Sum(r => r.Count)} tàn dư";

    public string StartLabel
        => Rows.Any(r => r.Retryable) ? "Thử lại mục lỗi hoặc đã dừng" : "Bắt đầu gỡ";

    /// <summary>
    /// Any row in Restart blocks every further run of this queue.
    /// </summary>
    public bool CanRun
        => !Running && !Reviewing && !Rows.Any(r => r.State == QueueState.Restart) && Rows.Any(r => r.State == QueueState.Waiting || r.Retryable);

    public bool CanReview
        => !Running && !Reviewing && Selected?.Count > 0;

    public bool CanConfigure
        => !Running && !Reviewing;

    public QuickQueueViewModel(
        IEnumerable<InstalledProgramItemViewModel> targets,
        Func<QuickRow, bool, ScanScope, Task<QueueState>> execute,
        Func<Task<bool>> prepare,
        Func<QuickRow, Task> review)
    {
        _execute = execute;
        _prepare = prepare;
        _review = review;
        // Only programs that can be uninstalled are kept, and a program listed twice keeps just
        // its first entry.
        Rows = targets.Where(t => t.CanUninstall).DistinctBy(t => t.Program.Id).Select(t => new QuickRow(t)).ToArray();
        Selected = Rows.FirstOrDefault();
        UpdateModes();
    }

    partial void OnQuietChanged(bool value) => UpdateModes();

    partial void OnSelectedChanged(QuickRow? value)
        => OnPropertyChanged(nameof(CanReview));

    private void MeasureChange()
    {
        if (_before is null) return;
        Dictionary<string, long> after;
        try { after = QueueReport.ReadFreeSpace(); }
        catch (Exception ex) { DiskChange = ex.Message; return; }
        // Drives that appear in only one reading are ignored. Example: before C=10 GB, D=5 GB;
        // after C=12 GB, E=3 GB; only C is common, so the change is +2 GB on 1 drive.
        var common = _before.Keys.Intersect(after.Keys).ToArray();
        if (common.Length == 0) return;
        var delta = common.Sum(drive => after[drive] - _before[drive]);
        DiskChange = $"Thay đổi dung lượng trống trên {common.Length} ổ · {(delta < 0 ? "−" : "+")}{DiskSection.Format(Math.Abs(delta))}";
    }

    private void UpdateModes()
    {
        // Finished rows keep the mode they actually ran with.
        foreach (var row in Rows.Where(r => r.State == QueueState.Waiting || r.Retryable))
        {
            var command = QuickCommand.Resolve(row.Source.Program, Quiet);
            row.Mode = command is null ? "Không có lệnh"
                : command.Quiet ? "Yên lặng" : "Tương tác";
        }
    }

    private void Refresh()
    {
        // These properties are computed from row states with no backing field, so each change has
        // to be raised by hand.
        foreach (var name in new[] { nameof(Completed), nameof(Summary), nameof(CanRun), nameof(CanReview), nameof(CanConfigure), nameof(StartLabel) })
            OnPropertyChanged(name);
    }

    [RelayCommand]
    public void Pause()
    {
        // Ignored when idle or once a stop is pending; a second call while paused resumes.
        if (!Running || _stop) return;
        if (_pause is null)
        {
            _pause = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            PauseText = "Tiếp tục";
            Message = "Tạm dừng trước mục tiếp theo";
            return;
        }
        Resume();
    }

    private void Resume()
    {
        _pause?.TrySetResult();
        _pause = null;
        PauseText = "Tạm dừng";
        Message = "";
    }

    [RelayCommand]
    public void Stop()
    {
        _stop = true;
        // Resuming wakes a paused loop so it can see the stop flag and mark the rest Stopped.
        Resume();
        Message = "Dừng trước mục tiếp theo";
    }

    [RelayCommand]
    public async Task StartAsync()
    {
        if (!CanRun) return;
        Running = true;
        _stop = false;
        Resume();
        // Snapshot taken before states are reset, because retryable rows stop looking retryable
        // once they are set back to Waiting.
        var pending = Rows.Where(r => r.State == QueueState.Waiting || r.Retryable).ToArray();
        foreach (var row in pending)
        {
            row.State = QueueState.Waiting;
            row.Detail = "";
        }
        Refresh();
        try
        {
            // If this read throws, the outer catch shows the error and MeasureChange finds no
            // baseline.
            _before ??= QueueReport.ReadFreeSpace();
            if (Restore)
            {
                Message = "Đang tạo điểm khôi phục…";
                if (!await _prepare())
                {
                    Message = "Chưa tạo được điểm khôi phục";
                    // The finally block still runs, and the rows stay Waiting.
                    return;
                }
                // A message set by Pause or Stop during restore-point creation is kept.
                if (!_stop && _pause is null) Message = "";
            }
            foreach (var row in pending)
            {
                // A loop rather than a single await, because Pause may set a new task before this
                // continuation runs.
                while (_pause is not null)
                    await _pause.Task;
                if (_stop) { row.State = QueueState.Stopped; continue; }
                Selected = row;
                row.State = QueueState.Running;
                row.ScanDepth = (ScanScope)Depth;
                try { row.State = await _execute(row, Quiet, row.ScanDepth); }
                catch (Exception ex) { row.State = QueueState.Failed; row.Detail = ex.Message; }
                Refresh();
                // Stopping here turns every later row into Stopped.
                if (row.State == QueueState.Restart) Stop();
            }
            Message = Rows.Any(r => r.State == QueueState.Restart) ? "Hãy khởi động lại Windows trước khi gỡ tiếp." : _stop ? "Hàng đợi đã dừng" : "Đã xử lý hết hàng đợi";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally
        {
            MeasureChange();
            // Resume clears Message, so the final text is saved and put back.
            var shownMessage = Message;
            Resume();
            Message = shownMessage;
            Running = false;
            Refresh();
        }
    }

    [RelayCommand]
    public async Task ReviewAsync()
    {
        if (!CanReview || Selected is null)
            return;
        var row = Selected;
        Reviewing = true;
        Refresh();
        try
        {
            await _review(row);
            // Reviewing can remove leftovers, so the disk change is refreshed; it is skipped if no
            // run has taken a baseline.
            MeasureChange();
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally
        {
            Reviewing = false;
            Refresh();
        }
    }

    /// <summary>
    /// Each row's Count is exported as its pending leftovers, next to the summary and disk change
    /// shown on screen.
    /// </summary>
    public Task SaveReportAsync(string path)
        => QueueReport.SaveAsync(path, new
        {
            ExportedAt = DateTimeOffset.Now,
            Summary,
            DiskChange,
            Applications = Rows.Select(r => new { r.Source.DisplayName, r.Source.DisplayVersion, r.Mode, Result = r.Label, r.Detail, PendingLeftovers = r.Count }).ToArray()
        });
}
