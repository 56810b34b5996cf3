/*
 * Only loads its XAML-defined content and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
namespace Synolin.Uninstaller.Views.Tabs;

public partial class StartupManagerTabView : UserControl
{
    public StartupManagerTabView()
    {
        InitializeComponent();
    }
}
