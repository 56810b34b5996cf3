/*
 * Binds a RecoveryViewModel that loads its entries once the window is shown and keeps the window
 * open while the model is busy. Every button handler returns early while Busy is true. Retention
 * saves a day count read from the combo box. Delete and restore hand an array of entries to
 * ApplyAsync, with true meaning permanent deletion and false meaning restore.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Synolin.Uninstaller.Infrastructure;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.Views.Dialogs
{
    public partial class RecoveryWindow : Window
    {
        private readonly RecoveryViewModel _model = new RecoveryViewModel();
        public RecoveryWindow()
        {
            InitializeComponent();
            DataContext = _model;
            Loaded += async (_, _) => await _model.RefreshAsync();
            Closing += (_, args) => args.Cancel = _model.Busy;
        }

        private async void SaveRetention(object sender, RoutedEventArgs args)
        {
            // SelectedValuePath reads the Tag of the chosen ComboBoxItem, so "30" parses to 30.
            // With no selection the value is null, TryParse fails and the handler returns.
            if (_model.Busy || !int.TryParse(Retention.SelectedValue?.ToString(), out var days))
                return;
            // Zero means no automatic deletion, so it is saved without a prompt. Any positive
            // value needs an explicit Yes, and No is the default button.
            if (days > 0 && MessageBox.Show(this,
                $"Xoá vĩnh viễn các bản sao từ {days} ngày tuổi trên mọi ổ đĩa ngay bây giờ và mỗi khi mở hoặc làm mới kho?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            await _model.ChangeRetentionAsync(days);
        }

        private async void DeleteBackup(object sender, RoutedEventArgs args)
        {
            // Only an entry marked Available can be deleted. With no selection, or with an
            // unavailable entry, nothing happens.
            if (_model.Busy || _model.Selected is not { Available: true } selected) return;
            if (MessageBox.Show(this, "Xoá vĩnh viễn bản sao của " + selected.Original + "?", Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                await _model.ApplyAsync(new[] { selected }, true);
        }
        private async void RestoreOne(object sender, RoutedEventArgs args) => await RestoreAsync(false);
        private async void RestoreSession(object sender, RoutedEventArgs args) => await RestoreAsync(true);

        private async Task RestoreAsync(bool session)
        {
            if (_model.Busy || _model.Selected is not { } selected) return;
            // In session mode, selecting an entry from session S gathers every available entry in
            // S. Otherwise only entries with the selected Id are gathered. Unavailable entries are
            // dropped, so the count shown can be 0.
            var entries = _model.Entries.Where(e =>
                e.Available && (session ? e.Session == selected.Session : e.Id == selected.Id)).ToArray();
            if (MessageBox.Show(this, $"Khôi phục {entries.Length} mục của {selected.App} về vị trí ban đầu?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                await _model.ApplyAsync(entries, false);
        }
    }
}
