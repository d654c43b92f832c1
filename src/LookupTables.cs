/*
 * Holds two shared static string-to-int maps, null until something assigns them.
 */
using BepInEx.Configuration;
using System.Collections.Generic;

internal class LookupTables
{
    internal static Dictionary<string, int> Primary, Secondary;
}
