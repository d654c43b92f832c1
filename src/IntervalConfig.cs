/*
 * Pairs a setting key string with its float default value, 0.05f.
 */
namespace TooManyLagsStandalone;

internal static class IntervalConfig
{
    internal const string Key = "MovementRotationCheckIntervalSeconds";
    internal const float Default = 0.05f;
}
