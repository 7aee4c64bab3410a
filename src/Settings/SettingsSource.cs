/*
 * Where a settings value came from: Shared, Cache or Default.
 */
namespace MeasPoints.Settings
{
    public enum SettingsSource { Shared, Cache, Default }
}
