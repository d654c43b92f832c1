/*
 * Value type grouping a peer id, character ZDO, reference position and locality flag.
 */
using UnityEngine;

namespace TooManyLagsStandalone;

internal struct PlayerPeer
{
    internal long Uid;
    internal ZDO Character;
    internal Vector3 Reference;
    internal bool Local;
}
