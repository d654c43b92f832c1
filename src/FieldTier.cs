/*
 * Declares three tiers stored as a single byte, Outer through Forward.
 */
namespace TooManyLagsStandalone;

internal enum FieldTier : byte
{
    Outer,
    Inner,
    Forward,
}
