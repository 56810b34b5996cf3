/*
 * Filter choices for three lists; All comes first in each, so it is every enum's default value.
 */
namespace Synolin.Uninstaller.ViewModels;

public enum StoreFilterMode { All, ThirdParty, Microsoft }

public enum OverviewFilter { All, NeedsAction, Clean }

public enum StartupFilterMode { All, Enabled, Disabled }
