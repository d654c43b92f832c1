namespace TooManyLagsStandalone;

/// <summary>
/// Option names that older settings files are migrated to; each must match the key in the
/// template.
/// </summary>
internal static class Config
{
    internal const string Enabled = "Enabled";
    internal const string HighTargetPingMs = "HighTargetPingMs";
    internal const string NearbyAlternativeOwnerRadiusMeters = "NearbyAlternativeOwnerRadiusMeters";
    internal const string OverlapOwnershipCooldownSeconds = "OverlapOwnershipCooldownSeconds";
}
