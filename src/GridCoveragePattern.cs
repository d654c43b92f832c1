/*
 * Names three grid coverage shapes: a 3x3 square and rounded 5x5, 7x7.
 */
namespace TooManyLagsStandalone;

internal enum GridCoveragePattern
{
    Square3x3,
    Rounded5x5,
    Rounded7x7,
}
