/*
 * Stand-in for the maker's shared UI library (Synolin.UI), which is not available here.
 * It keeps only what this app calls: the theme keys, ThemeService.Apply, and the
 * navigation view-model namespace that SpecializedCleanersViewModel imports.
 */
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
        }
    }
}

namespace Synolin.UI.ViewModels.Navigation
{
}
