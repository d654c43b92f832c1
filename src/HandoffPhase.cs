/*
 * Lists six phase values, Prepare through Obsolete, with implicit values zero to five.
 */
namespace TooManyLagsStandalone;

internal enum HandoffPhase
{
    Prepare,
    Commit,
    Reconciling,
    Blocked,
    Complete,
    Obsolete,
}
