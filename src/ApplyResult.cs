/*
 * Declares three outcome values, numbered from zero: Done, Pending, Dropped.
 */
namespace TooManyLagsStandalone;

internal enum ApplyResult
{
    Done,
    Pending,
    Dropped,
}
