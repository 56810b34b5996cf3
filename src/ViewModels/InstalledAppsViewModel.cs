/*
 * Keeps the installed-programs list for the main view, and drives the removal flows that run from
 * it. Items holds one item view model per registry entry, and FilteredItems is the WPF default
 * view over Items, which applies the search, the drive, publisher and architecture filters, the
 * sorting and the grouping. Every removal path follows the same order. It reloads a fresh
 * inventory, runs the uninstaller, and confirms the exit code and the registry removal through
 * VerifyExitAsync and CheckRemovalAsync. Only then does it scan for leftovers and offer cleanup.
 * IsBusy and IsLoading act as shared guards, so only one batch, forced removal or quick queue runs
 * at a time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Infrastructure;
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Uninstall;
using Synolin.Uninstaller.Domain.Models;
using System.Runtime.CompilerServices;

namespace Synolin.Uninstaller.ViewModels
{
    public partial class InstalledAppsViewModel : ObservableObject
    {
        /// <summary>
        /// Holds the repository that reads the installed-program inventory; each removal step
        /// reloads it, so decisions rest on the current registry state.
        /// </summary>
        private readonly InstalledProgramsRepository _repository;
        private readonly LeftoverScannerEngine _scannerEngine;
        private readonly LeftoverCleanerService _leftoverCleaner;
        private readonly IProcessRunner _processRunner;
        private readonly ISystemRestoreManager _restoreManager;
        private readonly IUninstallerDialogService _dialogService;
        /// <summary>
        /// Callbacks supplied by the owner: _log appends a line to the activity log, and _setStatus
        /// replaces the status text.
        /// </summary>
        private readonly Action<string> _log;
        private readonly Action<string> _setStatus;
        /// <summary>
        /// Called with the matched target when the user agrees to hand a program over to its
        /// dedicated removal tool.
        /// </summary>
        private readonly Action<TargetApp> _navigateToSpecialized;

        /// <summary>
        /// Holds every listed program; FilteredItems is the shared default view of this collection,
        /// so sorting, filtering and grouping change only the view and never this list.
        /// </summary>
        public ObservableCollection<InstalledProgramItemViewModel> Items { get; } = new();
        public ICollectionView FilteredItems { get; }

        [ObservableProperty]
        private InstalledProgramItemViewModel? _selectedItem;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private int _sortIndex;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsEmpty))]
        private bool _isLoading;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasError))]
        [NotifyPropertyChangedFor(nameof(IsEmpty))]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private bool _isBusy;

        /// <summary>
        /// These sentinel values head each option list and mean "no filter"; FilterPredicate treats
        /// them, and null, as matching every program.
        /// </summary>
        private const string AnyDrive = "Mọi ổ đĩa";
        private const string AnyPublisher = "Mọi nhà phát hành";
        private const string AnyArchitecture = "Mọi kiến trúc";
        /// <summary>
        /// Holds the folded form of SearchText; it is updated in OnSearchTextChanged before the
        /// view refreshes, so FilterPredicate never folds text per item.
        /// </summary>
        private string _query = "";

        [ObservableProperty]
        private string _driveFilter = AnyDrive;

        [ObservableProperty]
        private string _publisherFilter = AnyPublisher;

        [ObservableProperty]
        private string _architectureFilter = AnyArchitecture;

        [ObservableProperty]
        private bool _groupPublisher;

        [ObservableProperty]
        private int _layout;

        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
        /// <summary>
        /// IsLoading and ErrorMessage raise this through their attributes; filter and sort changes
        /// raise it by hand, because the view's emptiness changes without any property setter
        /// running.
        /// </summary>
        public bool IsEmpty => !IsLoading && !HasError && FilteredItems.IsEmpty;
        public int TotalCount => Items.Count;
        public int MarkedCount => Items.Count(item => item.IsMarked);
        public bool HasMarked => MarkedCount != 0;
        /// <summary>
        /// With three programs marked, this shows the count 3 in parentheses; with none marked, it
        /// shows the plain label.
        /// </summary>
        public string MarkedActionLabel => HasMarked ? $"Gỡ sâu ({MarkedCount})…" : "Gỡ sâu…";

        public string TotalSizeFormatted
        {
            get
            {
                // Sizes of zero or less count as unknown, so a list where nothing has a size
                // yields a total of 0 and shows a dash instead of "0 KB".
                var total = Items.Sum(i => i.EstimatedSizeKb);
                return total <= 0 ? "—" : InstalledProgram.FormatSizeKb(total);
            }
        }

        public InstalledAppsViewModel(InstalledProgramsRepository repository, LeftoverScannerEngine scannerEngine, LeftoverCleanerService leftoverCleaner, IProcessRunner processRunner, ISystemRestoreManager restoreManager, IUninstallerDialogService dialogService, Action<string> log, Action<string> setStatus, Action<TargetApp> navigateToSpecialized)
        {
            _repository = repository;
            _scannerEngine = scannerEngine;
            _leftoverCleaner = leftoverCleaner;
            _processRunner = processRunner;
            _restoreManager = restoreManager;
            _dialogService = dialogService;
            _log = log;
            _setStatus = setStatus;
            _navigateToSpecialized = navigateToSpecialized;
            // The default view is shared with any control bound to Items, so setting Filter here
            // applies the same predicate wherever the list is shown.
            FilteredItems = CollectionViewSource.GetDefaultView(Items);
            FilteredItems.Filter = FilterPredicate;
        }

        partial void OnSearchTextChanged(string value)
        {
            // An empty query folds to an empty string, which every SearchKey contains, so clearing
            // the search box shows all items that pass the other filters.
            _query = AppSearch.Fold(value);
            RefreshFilters();
        }

        partial void OnSortIndexChanged(int value) => ApplySorting();

        partial void OnDriveFilterChanged(string value) => RefreshFilters();

        partial void OnPublisherFilterChanged(string value) => RefreshFilters();

        partial void OnArchitectureFilterChanged(string value) => RefreshFilters();

        /// <summary>
        /// DeferRefresh batches the clear and the add into a single view refresh, so the list is
        /// not redrawn twice.
        /// </summary>
        partial void OnGroupPublisherChanged(bool value)
        {
            using (FilteredItems.DeferRefresh())
            {
                FilteredItems.GroupDescriptions.Clear();
                if (value)
                    FilteredItems.GroupDescriptions.Add(new PropertyGroupDescription(nameof(InstalledProgramItemViewModel.Publisher)));
            }
        }

        /// <summary>
        /// After the view refreshes, the selection moves to the first visible item if the current
        /// one was filtered out; otherwise the details pane would keep showing a hidden program.
        /// </summary>
        private void RefreshFilters()
        {
            FilteredItems.Refresh();
            // The selection label counts marked items that are now hidden, so it must be raised
            // whenever the filters change.
            OnPropertyChanged(nameof(SelectionLabel));
            if (SelectedItem == null || !FilteredItems.Contains(SelectedItem))
                SelectedItem = FilteredItems.OfType<InstalledProgramItemViewModel>().FirstOrDefault();
            OnPropertyChanged(nameof(IsEmpty));
        }

        private bool FilterPredicate(object? obj)
        {
            if (obj is not InstalledProgramItemViewModel program)
                return false;

            // Options removes duplicates without regard to case, so the drive and publisher
            // filters also ignore case and cover every spelling they stand for; all three filters
            // and the search text must match for an item to show.
            var matchesDrive = DriveFilter is null or AnyDrive || string.Equals(program.Drive, DriveFilter, StringComparison.OrdinalIgnoreCase);
            var matchesPublisher = PublisherFilter is null or AnyPublisher || string.Equals(program.Publisher, PublisherFilter, StringComparison.OrdinalIgnoreCase);
            var matchesArchitecture = ArchitectureFilter is null or AnyArchitecture || program.Architecture == ArchitectureFilter;
            return matchesDrive && matchesPublisher && matchesArchitecture && program.SearchKey.Contains(_query, StringComparison.Ordinal);
        }


        /// <summary>
        /// SortIndex 1 sorts by estimated size, largest first; 2 sorts by raw install date, newest
        /// first; any other value, including 0, sorts by name. The first two also add name as a
        /// secondary key, so programs with equal sizes or dates keep a stable alphabetical order.
        /// </summary>
        private void ApplySorting()
        {
            using (FilteredItems.DeferRefresh())
            {
                FilteredItems.SortDescriptions.Clear();

                switch (SortIndex)
                {
                    case 1:
                        FilteredItems.SortDescriptions.Add(new SortDescription(nameof(InstalledProgramItemViewModel.EstimatedSizeKb), ListSortDirection.Descending));
                        FilteredItems.SortDescriptions.Add(new SortDescription(nameof(InstalledProgramItemViewModel.DisplayName), ListSortDirection.Ascending));
                        break;
                    case 2:
                        FilteredItems.SortDescriptions.Add(new SortDescription(nameof(InstalledProgramItemViewModel.InstallDateRaw), ListSortDirection.Descending));
                        FilteredItems.SortDescriptions.Add(new SortDescription(nameof(InstalledProgramItemViewModel.DisplayName), ListSortDirection.Ascending));
                        break;
                    default:
                        FilteredItems.SortDescriptions.Add(new SortDescription(nameof(InstalledProgramItemViewModel.DisplayName), ListSortDirection.Ascending));
                        break;
                }
            }

            OnPropertyChanged(nameof(IsEmpty));
        }

        [RelayCommand]
        public Task LoadAsync() => !IsBusy ? ReloadInventoryAsync() : Task.CompletedTask;

        private async Task ReloadInventoryAsync()
        {
            if (IsLoading)
                return;

            IsLoading = true;
            ErrorMessage = string.Empty;
            _setStatus("Đang tải danh sách ứng dụng đã cài...");

            try
            {
                // Loads the inventory on a worker thread; every later step touches Items and the
                // view, so it runs back on the calling UI context after the await.
                var loaded = await Task.Run(() => _repository.LoadAll(false, false));
                // The selection and the marks are captured by program Id before Items is cleared.
                // The new item view models take them back, so a reload keeps what the user had
                // picked.
                var selectedId = SelectedItem?.Program.Id;
                var markedIds = Items.Where(item => item.IsMarked).Select(item => item.Program.Id).ToHashSet();
                // Handlers are detached from the old items so that discarded view models no longer
                // raise NotifyMarked.
                foreach (var old in Items)
                    old.PropertyChanged -= OnItemChanged;
                Items.Clear();

                // Only programs whose MatchedTargetApp is null or the enum's zero value are listed
                // here.
                foreach (var program in loaded.Where(program => program.MatchedTargetApp is null or 0))
                {
                    var item = new InstalledProgramItemViewModel(program) { IsMarked = markedIds.Contains(program.Id) };
                    item.PropertyChanged += OnItemChanged;
                    Items.Add(item);
                }

                // Options are rebuilt before sorting and selecting, because RefreshOptions may
                // reset a filter whose value no longer exists, and that changes which items are
                // visible.
                RefreshOptions();
                ApplySorting();
                SelectedItem = FilteredItems.OfType<InstalledProgramItemViewModel>().FirstOrDefault(item => item.Program.Id == selectedId) ?? FilteredItems.OfType<InstalledProgramItemViewModel>().FirstOrDefault();
                NotifyMarked();
                OnPropertyChanged(nameof(TotalCount));
                OnPropertyChanged(nameof(TotalSizeFormatted));
                OnPropertyChanged(nameof(IsEmpty));
                _log($"Đã tải {Items.Count} ứng dụng đã cài trên máy.");
                _setStatus("Sẵn sàng");
                // Started without awaiting, so the list shows at once while missing sizes fill in
                // later.
                _ = EstimateMissingSizesInBackgroundAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                _log($"Lỗi tải danh sách ứng dụng: {ex.Message}");
                _setStatus("Không thể tải danh sách ứng dụng");
            }
            finally
            {
                // Runs on success and on failure, so a failed load still clears the spinner and
                // lets IsEmpty or HasError take over.
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// Only IsMarked changes affect the counts and labels; other item property changes are
        /// ignored.
        /// </summary>
        private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InstalledProgramItemViewModel.IsMarked))
                NotifyMarked();
        }

        private void NotifyMarked()
        {
            OnPropertyChanged(nameof(SelectionLabel));
            OnPropertyChanged(nameof(MarkedCount));
            OnPropertyChanged(nameof(HasMarked));
            OnPropertyChanged(nameof(MarkedActionLabel));
        }

        private async Task EstimateMissingSizesInBackgroundAsync()
        {
            // The target list is taken on the UI thread before moving to a worker, so the loop
            // never reads Items while a reload might change it.
            var targets = Items.Where(i => i.EstimatedSizeKb <= 0 && !string.IsNullOrWhiteSpace(i.InstallLocation)).ToList();
            if (targets.Count == 0) return;

            await Task.Run(() =>
            {
                foreach (var item in targets)
                {
                    // Directory walking can be slow, so it runs off the UI thread; a result of
                    // zero or less leaves the item unchanged.
                    var kb = InstalledProgramsRepository.EstimateDirectorySizeKb(item.InstallLocation, 3);
                    if (kb > 0)
                    {
                        // Bound properties must change on the UI thread, so each result is posted
                        // to the dispatcher. If Application.Current is null, the update is
                        // dropped.
                        Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            item.EstimatedSizeKb = kb;
                            // The selection label sums marked sizes, so it is raised only when the
                            // updated item is marked.
                            if (item.IsMarked)
                                OnPropertyChanged(nameof(SelectionLabel));
                            OnPropertyChanged(nameof(TotalSizeFormatted));
                        });
                    }
                }
            });
        }

        [RelayCommand]
        public void MarkVisible()
        {
            if (IsBusy || IsLoading)
                return;

            foreach (var item in FilteredItems.OfType<InstalledProgramItemViewModel>())
                item.IsMarked = item.CanUninstall;
        }

        [RelayCommand]
        public void ClearMarks()
        {
            if (IsBusy || IsLoading)
                return;

            foreach (var item in Items)
                item.IsMarked = false;
        }

        [RelayCommand]
        public Task UninstallMarkedAsync() => UninstallBatchAsync(Items.Where(item => item.CanUninstall && item.IsMarked).ToArray());

        [RelayCommand]
        public async Task UninstallProgramAsync(InstalledProgramItemViewModel? item)
        {
            if (IsBusy || IsLoading || item is null || !item.CanUninstall)
            {
                return;
            }

            // Programs with a dedicated module are offered a hand-off first. If the user declines,
            // the generic batch removal runs on them as a one-item list.
            if (item.Program.MatchedTargetApp is TargetApp target)
            {
                if (_dialogService.Confirm("Phát hiện phần mềm có bộ gỡ chuyên sâu",
                    $"{item.DisplayName} có module xử lý riêng (dịch vụ ngầm, driver kernel và khôi phục hệ thống) ở tab Gỡ chuyên biệt.\n\nChuyển sang công cụ chuyên biệt để gỡ {item.DisplayName}?"))
                {
                    _navigateToSpecialized(target);
                    return;
                }
            }

            await UninstallBatchAsync([item]);
        }

        private async Task UninstallBatchAsync(IReadOnlyList<InstalledProgramItemViewModel> targets)
        {
            if (IsBusy || IsLoading || targets.Count == 0)
                return;
            // IsBusy is set before the options dialog, so list commands stay blocked while it is
            // open. A cancelled dialog returns through finally, which clears the flag.
            IsBusy = true;
            var completed = 0;
            try
            {
                var options = _dialogService.ShowDeepUninstallOptions(
                    [.. targets.Select(item => item.DisplayName)]);
                if (options is null)
                    return;
                if (options.CreateRestorePoint)
                {
                    _setStatus("Đang tạo điểm khôi phục…");
                    var restoreCreated = await _restoreManager.CreateRestorePointAsync("Synolin Uninstaller");
                    _log(restoreCreated ? "Đã tạo điểm khôi phục." : "Không thể tạo điểm khôi phục.");
                    // A failed restore point stops the batch unless the user confirms going on
                    // without it.
                    if (!restoreCreated && !_dialogService.Confirm(
                            "Không thể tạo điểm khôi phục",
                            "Tiếp tục chạy trình gỡ?",
                            true))
                    {
                        _setStatus("Sẵn sàng");
                        return;
                    }
                }

                // Runs one program at a time; each removal is verified before the next starts, and
                // completed counts only verified ones. Example: three targets with one cancelled
                // uninstaller gives 2/3 in the status.
                foreach (var item in targets)
                    if (await RunUninstallerAsync(item, options.Scope))
                        completed++;

                // The inventory is reloaded even when nothing succeeded, so the list shows the
                // current registry state.
                await ReloadInventoryAsync();
                _setStatus($"{completed}/{targets.Count} ứng dụng đã được xác minh gỡ.");
            }
            catch (Exception ex)
            {
                _log(ex.Message);
                _setStatus($"Không thể hoàn tất gỡ cài đặt: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task<bool> RunUninstallerAsync(InstalledProgramItemViewModel target, ScanScope scope)
        {
            // Re-reads the inventory just before running, so a program removed or changed since
            // the list loaded is matched by Id against live data.
            var inventory = await Task.Run(() => _repository.LoadAll(true, true));
            var program = inventory.FirstOrDefault(item => item.Id == target.Program.Id);
            if (program is null || program.IsSystemComponent)
            {
                _log($"Bỏ qua {target.DisplayName}: mục cài đặt không còn trong danh sách gỡ.");
                return false;
            }

            // The normal uninstall string is preferred, with the quiet one used only when the
            // normal one is blank. The parser also receives the Windows Installer flag and the
            // last segment of the registry subkey.
            var command = UninstallCommandParser.Parse(
                string.IsNullOrWhiteSpace(program.UninstallString) ? program.QuietUninstallString : program.UninstallString,
                program.IsWindowsInstaller,
                Path.GetFileName(program.RegistrySubKey));
            if (command is null)
            {
                _log($"Không đọc được lệnh gỡ của {target.DisplayName}.");
                return false;
            }

            target.IsBusy = true;
            try
            {
                _setStatus($"Đang chạy trình gỡ {target.DisplayName}…");
                // The process runner is awaited until the uninstaller exits, with no time limit.
                // VerifyExitAsync then decides success from the exit code and from the registry
                // entry disappearing.
                var result = await _processRunner.RunAsync(command.FileName, command.Arguments, true, -1);
                if (!await VerifyExitAsync(program, result, program.IsWindowsInstaller))
                    return false;

                // Unmarked only after verification, so a failed removal stays marked for a retry.
                target.IsMarked = false;
                // If another program's install folder equals, contains or lies inside this one,
                // leftovers there cannot be traced to this program alone, so the scan is skipped.
                if (HasSharedLocation(program, inventory))
                    _log($"Bỏ qua quét sau gỡ {target.DisplayName}: thư mục cài đặt dùng chung.");
                else
                    await ScanAndOfferLeftoverCleanupAsync(program, scope, false);
                return true;
            }
            catch (Exception ex)
            {
                _log($"Lỗi khi xử lý {target.DisplayName}: {ex.Message}");
                return false;
            }
            finally
            {
                target.IsBusy = false;
            }
        }

        /// <summary>
        /// Example: a program at C:\Apps\Suite and another at C:\Apps\Suite\Tool share a location,
        /// because one path lies under the other. Both directions are checked, along with equality,
        /// ignoring case. The program's own entry is excluded by Id, and an empty normalized path
        /// on either side never counts as shared.
        /// </summary>
        private static bool HasSharedLocation(InstalledProgram program, IEnumerable<InstalledProgram> inventory)
        {
            var path = SafePathPolicy.NormalizePath(program.InstallLocation);
            return path.Length > 0 && inventory.Any(other =>
            {
                if (other.Id == program.Id)
                    return false;
                var otherPath = SafePathPolicy.NormalizePath(other.InstallLocation);
                return otherPath.Length > 0
                    && (path.Equals(otherPath, StringComparison.OrdinalIgnoreCase)
                        || SafePathPolicy.IsSubPathOf(otherPath, path)
                        || SafePathPolicy.IsSubPathOf(path, otherPath));
            });
        }

        [RelayCommand]
        public async Task ScanLeftoversOnlyAsync(InstalledProgramItemViewModel? item)
        {
            if (IsBusy || IsLoading || item is null || !item.CanUninstall)
            {
                return;
            }

            IsBusy = true;
            item.IsBusy = true;
            try
            {
                // The program is still installed here, so the scan runs with protectInstalled set
                // to true. ScanAndOfferLeftoverCleanupAsync then skips the post-removal registry
                // check.
                var inventory = await Task.Run(() => _repository.LoadAll(true, false));
                if (HasSharedLocation(item.Program, inventory))
                {
                    _dialogService.ShowInfo("Thư mục cài đặt dùng chung", "Không thể quy tàn dư trong thư mục này cho riêng ứng dụng đã chọn.");
                    return;
                }

                await ScanAndOfferLeftoverCleanupAsync(item.Program, ScanScope.Deep, true);
                await ReloadInventoryAsync();
            }
            finally
            {
                item.IsBusy = false;
                IsBusy = false;
            }
        }

        [RelayCommand]
        public async Task OpenForcedUninstallAsync(InstalledProgramItemViewModel? item = null)
        {
            // Can be opened with no item, to target a program by hand. An item that cannot be
            // uninstalled blocks it, while a null item does not.
            if (IsBusy || IsLoading || item?.CanUninstall == false)
                return;
            var input = _dialogService.ShowForcedUninstallDialog(item?.Program);
            if (input is null)
            {
                return;
            }

            IsBusy = true;
            _setStatus($"Đang gỡ cưỡng bức {input.AppName}...");

            try
            {
                var inventory = await Task.Run(() => _repository.LoadAll(true, true));
                var path = SafePathPolicy.NormalizePath(input.TargetPath);
                // With no target path, the dialog's app name is matched case-insensitively against
                // display names; with a path, the normalized install locations are compared
                // instead.
                var matched = path.Length == 0
                    ? inventory.FirstOrDefault(program => program.DisplayName.Equals(input.AppName, StringComparison.OrdinalIgnoreCase))
                    : inventory.FirstOrDefault(program => SafePathPolicy.NormalizePath(program.InstallLocation).Equals(path, StringComparison.OrdinalIgnoreCase));
                // If nothing in the registry matches, a bare program record is built from the
                // dialog input, so the scan can still run on a name and folder alone.
                var targetProgram = matched ?? new InstalledProgram { DisplayName = input.AppName, Publisher = input.Publisher, InstallLocation = input.TargetPath };
                // Refused for system components, for a given path that fails the delete-safety
                // check for this app name, and for folders shared with another program.
                if (targetProgram.IsSystemComponent
                    || (path.Length > 0 && !SafePathPolicy.IsSafeToDeleteDirectory(path, input.AppName))
                    || HasSharedLocation(targetProgram, inventory))
                {
                    _dialogService.ShowInfo("Không thể quét cưỡng bức", "Mục đã chọn thuộc hệ thống, được bảo vệ hoặc dùng chung thư mục cài đặt.");
                    return;
                }

                var uninstallerRan = false;
                // The embedded uninstaller is treated as a non-MSI process. If its result cannot
                // be verified, the list is reloaded and cleanup is skipped entirely.
                if (input.RunEmbeddedUninstaller && !string.IsNullOrWhiteSpace(input.EmbeddedUninstallerPath))
                {
                    var result = await _processRunner.RunAsync(input.EmbeddedUninstallerPath, string.Empty, true, -1);
                    if (!await VerifyExitAsync(targetProgram, result, false))
                    {
                        await ReloadInventoryAsync();
                        _dialogService.ShowInfo("Chưa xác minh được kết quả gỡ", "Synolin đã bỏ qua bước dọn tàn dư.");
                        return;
                    }
                    uninstallerRan = true;
                }

                // Installed files are protected only when a registered program matched and no
                // uninstaller ran, because that program may still be fully installed.
                await ScanAndOfferLeftoverCleanupAsync(targetProgram, input.Scope, matched is not null && !uninstallerRan);
                await ReloadInventoryAsync();
            }
            catch (Exception ex)
            {
                _log(ex.Message);
                _dialogService.ShowInfo("Không thể gỡ cưỡng bức", ex.Message);
            }
            finally
            {
                IsBusy = false;
                _setStatus("Sẵn sàng");
            }
        }

        [RelayCommand]
        public void OpenInstallFolder(InstalledProgramItemViewModel? item)
        {
            if (item is null || !item.HasInstallLocation)
                return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{item.InstallLocation.Replace("\"", string.Empty)}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans, attaches install-trace evidence, lets the user choose items, rechecks removal
        /// when installed files are not protected, and then deletes. An empty scan or an empty
        /// choice ends the method with nothing deleted.
        /// </summary>
        private async Task ScanAndOfferLeftoverCleanupAsync(InstalledProgram program, ScanScope scope = ScanScope.Deep, bool protectInstalled = false)
        {
            _setStatus($"Đang quét sâu tàn dư của {program.DisplayName}...");
            _log($"Bắt đầu quét sâu tàn dư: {program.DisplayName}...");

            var leftovers = await Task.Run(() => _scannerEngine.Scan(program, scope, protectInstalled));
            if (leftovers.Count == 0)
            {
                _log($"Không phát hiện tệp hoặc khóa Registry sót lại của {program.DisplayName}.");
                _dialogService.ShowInfo("Quét tàn dư hoàn tất", $"Không phát hiện dữ liệu sót lại của \"{program.DisplayName}\".");
                _setStatus("Sẵn sàng");
                return;
            }

            if (!string.IsNullOrWhiteSpace(program.Id))
            {
                try
                {
                    // Install-trace evidence is added to the scan results before the dialog shows
                    // them. A read failure is logged and the scan results are still offered.
                    await Task.Run(() => InstallEvidence.Annotate(program.Id, new InstallTraceStore().Read(program.Id), leftovers));
                }
                catch (Exception ex)
                {
                    _log($"Không đọc được nhật ký cài đặt: {ex.Message}");
                }
            }

            _log($"Phát hiện {leftovers.Count} mục tàn dư của {program.DisplayName}.");

            // Mở modal chọn tàn dư
            var selectedToDelete = await _dialogService.ShowLeftoverScanDialogAsync(program.DisplayName, leftovers);
            if (selectedToDelete is null || selectedToDelete.Count == 0)
            {
                _log($"Đã giữ nguyên tàn dư của {program.DisplayName}.");
                _setStatus("Sẵn sàng");
                return;
            }

            // After an uninstall, this confirms once more that the registration is gone, that no
            // program has the same name and that the folder is not shared, before anything is
            // deleted.
            if (!protectInstalled && !await CheckRemovalAsync(program))
                return;

            _setStatus($"Đang dọn {selectedToDelete.Count} mục tàn dư...");
            // The summary counts items deleted now, items scheduled for deletion at the next
            // restart, and failures.
            var summary = await Task.Run(() => _leftoverCleaner.DeleteAsync(program.DisplayName, selectedToDelete, new Progress<string>(_log)));

            _log($"Hoàn tất dọn tàn dư {program.DisplayName}: đã xử lý {summary.DeletedCount} mục, hẹn xóa khi khởi động lại {summary.ScheduledRebootCount} mục, lỗi {summary.FailedCount} mục.");
            _setStatus("Dọn tàn dư hoàn tất");
        }

        /// <summary>
        /// Each options list is rebuilt from Items on every read, so raising its change
        /// notification is enough to refresh the dropdown.
        /// </summary>
        public string[] DriveOptions => Options(AnyDrive, item => item.Drive);
        public string[] PublisherOptions => Options(AnyPublisher, item => item.Publisher);
        public string[] ArchitectureOptions => Options(AnyArchitecture, item => item.Architecture);
        public string SelectionLabel
        {
            get
            {
                // Marked items hidden by the current filters still count. Example: three marked
                // with one filtered out adds "· 1 hidden" to the count and size.
                var chosen = Items.Where(i => i.IsMarked).ToArray();
                var hidden = chosen.Count(i => !FilterPredicate(i));
                var size = chosen.Sum(i => i.EstimatedSizeKb);
                return $"Đã chọn {chosen.Length} · {InstalledProgram.FormatSizeKb(size)}" +
                       (hidden > 0 ? $" · {hidden} đang ẩn" : "");
            }
        }

        private string[] Options(string all, Func<InstalledProgramItemViewModel, string> selector)
        {
            var values = new List<string> { all };
            // Values are deduplicated ignoring case, so "Contoso" and "contoso" give one entry,
            // which comes after the sentinel and is sorted with the default string order.
            values.AddRange(Items.Select(selector).Distinct(StringComparer.OrdinalIgnoreCase).Order());
            return values.ToArray();
        }

        [RelayCommand]
        public void ResetFilters()
        {
            // Each assignment raises its own changed handler, so the view may refresh several
            // times while these are reset.
            SearchText = "";
            DriveFilter = AnyDrive;
            PublisherFilter = AnyPublisher;
            ArchitectureFilter = AnyArchitecture;
            GroupPublisher = false;
        }

        /// <summary>
        /// Filter values are saved before the option lists change. A value that still appears in
        /// the new list is kept, and one that no longer exists falls back to its sentinel, so the
        /// view is never filtered to an empty dropdown value.
        /// </summary>
        private void RefreshOptions()
        {
            var drive = DriveFilter;
            var publisher = PublisherFilter;
            var architecture = ArchitectureFilter;
            OnPropertyChanged(nameof(DriveOptions));
            OnPropertyChanged(nameof(PublisherOptions));
            OnPropertyChanged(nameof(ArchitectureOptions));
            // Contains on the array is case-sensitive here. Setting a filter property raises
            // RefreshFilters only when its value actually changes.
            DriveFilter = drive is not null && DriveOptions.Contains(drive) ? drive : AnyDrive;
            PublisherFilter = publisher is not null && PublisherOptions.Contains(publisher) ? publisher : AnyPublisher;
            ArchitectureFilter = architecture is not null && ArchitectureOptions.Contains(architecture) ? architecture : AnyArchitecture;
        }

        [RelayCommand]
        private void ShowInstallLogs(InstalledProgramItemViewModel? item)
        {
            if (item is null)
                return;
            var window = new Views.Dialogs.InstallTraceWindow(item.Program.Id) { Owner = Application.Current.MainWindow };
            window.ShowDialog();
        }

        [RelayCommand]
        private void ShowProgramInfo(InstalledProgramItemViewModel? item)
        {
            if (item is null)
                return;
            var program = item.Program;
            _dialogService.ShowInfo(item.DisplayName, string.Join(Environment.NewLine,
                $"Nhà phát hành: {program.Publisher}", $"Phiên bản: {program.DisplayVersion}",
                $"Dung lượng: {item.SizeFormatted}", $"Ngày cài: {program.InstallDateFormatted}",
                $"Thư mục: {program.InstallLocation}", $"Registry: {program.RegistryKeyPath}"));
        }

        [RelayCommand]
        private void CopyProgramText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            try
            {
                // The clipboard can be held by another process and throw; the error is shown in a
                // dialog instead of escaping the command.
                Clipboard.SetText(value);
                _setStatus("Đã sao chép");
            }
            catch (Exception ex)
            {
                _dialogService.ShowInfo("Không thể sao chép", ex.Message);
            }
        }

        [RelayCommand]
        private async Task ExportProgramsAsync()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "Synolin-Uninstaller.json", Filter = "JSON (*.json)|*.json" };
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                // Exports what the view shows, in its current sort order and after filtering; the
                // anonymous property names become the JSON keys.
                var rows = FilteredItems.OfType<InstalledProgramItemViewModel>().Select(item => new
                {
                    item.DisplayName,
                    item.Publisher,
                    item.DisplayVersion,
                    item.EstimatedSizeKb,
                    item.InstallDateRaw,
                    item.InstallLocation
                }).ToArray();
                await File.WriteAllTextAsync(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(rows, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                _setStatus($"Đã xuất {rows.Length} ứng dụng");
            }
            catch (Exception ex)
            {
                _dialogService.ShowInfo("Không thể xuất danh sách", ex.Message);
            }
        }

        [RelayCommand]
        private async Task QuickUninstallAsync(InstalledProgramItemViewModel? single)
        {
            if (IsBusy || IsLoading)
                return;
            // With no single item, this takes marked, removable items: visible ones first, then
            // the rest of Items. Distinct drops the second copy of each visible item, so the queue
            // keeps on-screen order. With a single item, it must still be in Items and removable.
            var targets = single is null
                ? FilteredItems.OfType<InstalledProgramItemViewModel>().Concat(Items).Where(i => i.IsMarked && i.CanUninstall).Distinct().ToArray()
                : Items.Where(i => i.CanUninstall && ReferenceEquals(i, single)).ToArray();
            if (targets.Length == 0)
                return;
            IsBusy = true;
            try
            {
                // The queue receives callbacks for running a row, for creating a restore point and
                // for reviewing leftovers, so it can drive the removal loop itself.
                var queue = new QuickQueueViewModel(targets, RunQuickAsync, () => _restoreManager.CreateRestorePointAsync("Synolin Uninstaller"), ReviewQuickAsync);
                _dialogService.ShowQuickQueue(queue);
                // Read after ShowQuickQueue returns; the inventory is reloaded only if at least
                // one row completed.
                if (queue.Completed > 0)
                {
                    await ReloadInventoryAsync();
                    _setStatus(queue.Summary);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task<QueueState> RunQuickAsync(QuickRow row, bool quiet, ScanScope scope)
        {
            var original = row.Source.Program;
            // Every field that decides the uninstall command is compared with the listed copy; any
            // difference skips the row, since the command the user saw may no longer be the one
            // that would run.
            var inventory = await Task.Run(() => _repository.LoadAll(true, true));
            var app = inventory.FirstOrDefault(i => i.Id == original.Id);
            if (app is null || app.IsSystemComponent || app.DisplayName != original.DisplayName
                || app.DisplayVersion != original.DisplayVersion || app.UninstallString != original.UninstallString
                || app.QuietUninstallString != original.QuietUninstallString || app.InstallLocation != original.InstallLocation
                || app.IsWindowsInstaller != original.IsWindowsInstaller)
            {
                row.Detail = "Thông tin cài đặt đã thay đổi. Hãy tải lại danh sách.";
                return QueueState.Skipped;
            }
            var command = QuickCommand.Resolve(app, quiet);
            if (command is null)
            {
                row.Detail = "Không đọc được lệnh gỡ.";
                return QueueState.Failed;
            }
            _log($"Gỡ nhanh {app.DisplayName} · {row.Mode}");
            var result = await _processRunner.RunAsync(command.Command.FileName, command.Command.Arguments, true);
            // The exit code is classified before verification, so cancel, restart-required and
            // failure states each go to a matching queue state without polling the registry.
            var state = RemovalPolicy.Classify(result.ExitCode, result.TimedOut, command.Command.IsMsi);
            if (state != RemovalState.Verify)
            {
                row.Detail = $"Mã {result.ExitCode} · {result.Error}";
                _log($"{app.DisplayName} · {row.Detail}");
                return state == RemovalState.Cancelled ? QueueState.Cancelled : state == RemovalState.RestartRequired ? QueueState.Restart : QueueState.Failed;
            }
            row.Detail = "Đang xác minh…";
            if (!await VerifyExitAsync(app, result, command.Command.IsMsi))
            {
                row.Detail = "Chưa xác minh được việc gỡ. Đã bỏ qua quét.";
                return QueueState.Unverified;
            }
            // Unmarked once removal is verified; later scan errors only change the row's detail
            // text, and the row still counts as Verified.
            row.Source.IsMarked = false;
            row.Detail = "Đang quét tàn dư…";
            try
            {
                if (HasSharedLocation(app, inventory))
                    row.Detail = "Bỏ qua thư mục dùng chung";
                else
                {
                    // Leftovers are only scanned and stored on the row; deleting waits until
                    // ReviewQuickAsync, when the user reviews them.
                    row.Leftovers = await Task.Run(() => _scannerEngine.Scan(app, scope, false));
                    row.Detail = row.Count == 0 ? "Không có tàn dư" : $"{row.Count} mục chờ duyệt";
                }
            }
            catch (Exception ex)
            {
                row.Detail = ex.Message;
            }
            _log($"Đã gỡ {app.DisplayName} · {row.Detail}");
            return QueueState.Verified;
        }

        /// <summary>
        /// The removal check runs again before cleanup, because time may have passed since the
        /// queue ran; afterwards a fresh scan shows how many items remain.
        /// </summary>
        private async Task ReviewQuickAsync(QuickRow row)
        {
            var app = row.Source.Program;
            if (!await CheckRemovalAsync(app))
            {
                row.Detail = "Không còn đủ điều kiện dọn";
                return;
            }
            await ScanAndOfferLeftoverCleanupAsync(app, row.ScanDepth, false);
            row.Leftovers = await Task.Run(() => _scannerEngine.Scan(app, row.ScanDepth, false));
            row.Detail = $"Còn {row.Count} mục";
        }

        private async Task<bool> VerifyExitAsync(InstalledProgram program, ProcessResult result, bool msi)
        {
            var state = RemovalPolicy.Classify(result.ExitCode, result.TimedOut, msi);
            if (state == RemovalState.Verify)
            {
                // Without a registry subkey there is nothing to confirm the program disappeared,
                // so the removal counts as unverified.
                if (string.IsNullOrEmpty(program.RegistrySubKey))
                {
                    _log($"Không có mục đăng ký để xác minh kết quả gỡ {program.DisplayName}.");
                    return false;
                }
                _setStatus($"Đang kiểm tra {program.DisplayName}…");
                // Uninstallers may remove their entry after exiting, so the registry is polled up
                // to five times, 600 ms apart, about three seconds at most. CheckRemovalAsync then
                // makes the final decision, whether or not the entry was seen going away.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    if (!await Task.Run(() => _repository.RegistrationExists(program)))
                        break;
                    await Task.Delay(600);
                }
                return await CheckRemovalAsync(program);
            }
            // Any non-completed state only produces a log reason and returns false, so callers
            // skip the leftover scan.
            var reason = state switch
            {
                RemovalState.Cancelled => "Đã huỷ gỡ cài đặt.",
                RemovalState.RestartRequired => "Cần khởi động lại Windows trước khi kiểm tra.",
                RemovalState.TimedOut => "Quá thời gian chờ trình gỡ.",
                _ => $"Trình gỡ trả mã {result.ExitCode}. {result.Error}"
            };
            _log($"{program.DisplayName}: {reason}");
            return false;
        }

        private async Task<bool> CheckRemovalAsync(InstalledProgram program)
        {
            try
            {
                // The inventory load and the registry checks run on a worker thread. The answer
                // comes from RemovalPolicy.CanClean, given whether the registration exists,
                // whether any listed program has the same display name ignoring case, and whether
                // the folder is shared.
                var allowed = await Task.Run(() =>
                {
                    var loaded = _repository.LoadAll(true, true);
                    var isDuplicateName = loaded.Any(other => other.DisplayName.Equals(program.DisplayName, StringComparison.OrdinalIgnoreCase));
                    return RemovalPolicy.CanClean(
                        _repository.RegistrationExists(program),
                        isDuplicateName,
                        HasSharedLocation(program, loaded));
                });
                if (!allowed)
                    _log($"Bỏ qua dọn {program.DisplayName} vì còn mục đăng ký, ứng dụng trùng tên hoặc thư mục dùng chung.");
                return allowed;
            }
            catch (Exception ex)
            {
                // Any error during the check counts as "not allowed", so cleanup never proceeds on
                // an unverified state.
                _log($"Không thể xác minh {program.DisplayName}: {ex.Message}");
                return false;
            }
        }
    }
}
