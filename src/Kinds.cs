/*
 * Defines a bit-flag set of object kinds that can be combined and tested as masks.
 */
using System;

namespace TooManyLagsStandalone;

/// <summary>
/// Each member owns one bit, 1 &lt;&lt; 0 to 1 &lt;&lt; 24, so Doors | Beds is 5; HasFlag(None) is
/// always true.
/// </summary>
[Flags]
internal enum Kinds
{
    None = 0,
    Doors = 1 << 0,
    Seats = 1 << 1,
    Beds = 1 << 2,
    Workstations = 1 << 3,
    Smelters = 1 << 4,
    CookingStations = 1 << 5,
    Fireplaces = 1 << 6,
    Beehives = 1 << 7,
    SapCollectors = 1 << 8,
    Wards = 1 << 9,
    MapTables = 1 << 10,
    Wisplights = 1 << 11,
    TamedAnimals = 1 << 12,
    Containers = 1 << 13,
    ItemStands = 1 << 14,
    Signs = 1 << 15,
    Portals = 1 << 16,
    Fermenters = 1 << 17,
    Incinerators = 1 << 18,
    Defenses = 1 << 19,
    ShieldGenerators = 1 << 20,
    Pickables = 1 << 21,
    Offerings = 1 << 22,
    Vehicles = 1 << 23,
    OtherInteractables = 1 << 24,
}
