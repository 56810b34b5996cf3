/*
 * Makes a button open the context menu of its nearest ancestor that has one, placed just under the
 * button. The placement is cleared when the menu closes, so later right-click openings use the
 * menu's normal placement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Synolin.Uninstaller.Views;

public static class RowMenu
{
    public static readonly DependencyProperty OpenOnClickProperty =
        DependencyProperty.RegisterAttached("OpenOnClick", typeof(bool), typeof(RowMenu), new PropertyMetadata(false, OnOpenOnClickChanged));

    public static bool GetOpenOnClick(DependencyObject element) => (bool)element.GetValue(OpenOnClickProperty);
    public static void SetOpenOnClick(DependencyObject element, bool value) => element.SetValue(OpenOnClickProperty, value);

    private static void OnOpenOnClickChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not ButtonBase button) return;
        if ((bool)args.NewValue) button.Click += Open; else button.Click -= Open;
    }

    private static void Open(object sender, RoutedEventArgs e)
    {
        if (sender is not ButtonBase button) return;
        // Walks up the visual tree and stops at the first element that carries a ContextMenu. If
        // none is found, the click does nothing.
        for (var parent = VisualTreeHelper.GetParent(button); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is not FrameworkElement host || host.ContextMenu is not ContextMenu menu) continue;
            menu.PlacementTarget = host;
            menu.Placement = PlacementMode.RelativePoint;
            // This is the button's bottom-left corner in host coordinates: a 24-high button at
            // (120, 8) in the host gives an offset of (120, 32).
            var offset = button.TranslatePoint(new Point(0, button.ActualHeight), host);
            menu.HorizontalOffset = offset.X;
            menu.VerticalOffset = offset.Y;
            menu.Closed += ResetPlacement;
            menu.IsOpen = true;
            return;
        }
    }

    private static void ResetPlacement(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        // Unsubscribes itself, so each opening through the button attaches exactly one reset.
        menu.Closed -= ResetPlacement;
        menu.ClearValue(ContextMenu.PlacementTargetProperty);
        menu.ClearValue(ContextMenu.PlacementProperty);
        menu.ClearValue(ContextMenu.HorizontalOffsetProperty);
        menu.ClearValue(ContextMenu.VerticalOffsetProperty);
    }
}
