/*
 * Stand-in for the maker's shared UI library (Synolin.UI), which is not available here.
 * It keeps only what this app calls: the theme keys, ThemeService.Apply, and the
 * navigation view-model namespace that SpecializedCleanersViewModel imports.
 * Apply puts the key's palette into the application resources, where the views read it as
 * ThemeBackground, ThemePanel, ThemeText and ThemeAccent; it does not animate.
 */
using System.Windows;
using System.Windows.Media;

namespace Synolin.UI.Services
{
    public enum ThemeKey
    {
        Default,
        DarkAuto
    }

    public static class ThemeService
    {
        public static ThemeKey Current { get; private set; } = ThemeKey.Default;

        public static void Apply(ThemeKey key, bool animate)
        {
            Current = key;
            if (Application.Current is null) return;
            var dark = key == ThemeKey.DarkAuto;
            SetBrush("ThemeBackground", dark ? "#121816" : "#F3F5F4");
            SetBrush("ThemePanel", dark ? "#1C2421" : "#FFFFFF");
            SetBrush("ThemeText", dark ? "#E4EAE7" : "#1B1F1D");
            SetBrush("ThemeAccent", dark ? "#3DC985" : "#0F7B5F");
        }

        private static void SetBrush(string name, string color)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
            brush.Freeze();
            Application.Current.Resources[name] = brush;
        }
    }
}

namespace Synolin.UI.ViewModels.Navigation
{
}
