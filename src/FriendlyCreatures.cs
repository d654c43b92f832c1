/*
 * Friendly means a non-player character of the Players faction; null or destroyed actors are not.
 */
namespace TooManyLagsStandalone
{
    internal static class FriendlyCreatures
    {
        internal static bool IsFriendly(Character actor)
        {
            return actor && !actor.IsPlayer() && actor.GetFaction() == Character.Faction.Players;
        }
    }
}
