/*
 * Code-behind for the browser add-ons tab; it only loads its markup.
 */
using System.Windows.Controls;

namespace Synolin.Uninstaller.Views.Tabs;

public partial class BrowserAddonsTabView : UserControl
{
    public BrowserAddonsTabView()
    {
        InitializeComponent();
    }
}
