/*
 * Three scan depths, ordered from Basic to Deep.
 */
namespace Synolin.Uninstaller.Domain.DeepScan
{
    public enum ScanScope
    {
        Basic,
        Extended,
        Deep
    }
}
