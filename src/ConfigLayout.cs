/*
 * Keeps the plugin's config file in one fixed layout. Prepare reads any existing file, backs it up
 * once if it lacks the layout marker, writes the template filled with recovered values, and
 * reloads the ConfigFile with SaveOnConfigSet switched off. After binding, Finish saves once and
 * restores that flag, and BeforeSave, shaped like a Harmony prefix that returns false to skip the
 * original, routes later saves of the same ConfigFile through Save. Each save re-reads the file,
 * overlays every bound entry's serialised value and replaces the file through a temporary copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;

namespace TooManyLagsStandalone
{
    // BepInEx binds ConfigEntry in source order, but ConfigFile persists the whole dictionary
    // alphabetically. Bind once, then rewrite that snapshot in the readable section order below.
    // Initial generation removes duplicate keys left by older releases. Normal saves serialise
    // the current in-memory snapshot; bound keys outside the layout go to an additional section.
    internal static class ConfigLayout
    {
        /// <summary>
        /// Written as the first line of every rendered file; a non-empty file without it sets
        /// Migrated and is backed up before it is rewritten.
        /// </summary>
        private const string Marker = "## Configuration layout: 2";
        private const string Template = "## Settings file was created by plugin TooManyLags - Standalone v@VERSION@\n## Plugin GUID: examplemodder.toomanylags.standalone\n\n[00 - General]\n\n## Host/server settings control gameplay, camera and mobs. Only EnableLogs is local. Clients are optional with reduced features. Restart unless marked live.\n## Enable TooManyLags for this session. Clients follow the host/server.\nEnabled = true\n\n\n[01 - Simulation Settings]\n\n## Simulation stays on players; there is no server simulation mode.\n## true: retain vacated fields. Only inner fields update automatically when one of several players leaves; outer fields wait for movement/rotation.\n## false: keep the full directional footprint with a red 3x3 centre. Native region ownership release remains active in both modes.\nKeepOwnershipOnCellExit = true\n\n\n[02 - Latency Selection]\n\n## Host/server; restart required. Smoothed ping sampling interval in seconds. Unmodded clients use native connection telemetry without an extra request.\n# Acceptable value range: From 0.5 to 10\nPingMeasurementIntervalSeconds = 2\n\n## Host/server; restart required. Required ping improvement in milliseconds before replacing a candidate; avoids jitter-driven switches.\n# Acceptable value range: From 0 to 500\nOwnershipPingMarginMs = 30\n\n\n[03 - AI Mob Ownership]\n\n## Host/server; restart required. Target-based Hostile Mob ownership requires compatible source/target clients. Friendly player summons and bosses stay vanilla; idle tamed animals use the grid.\nEnableAIOwnership = true\n\n## Live console supported. Above this target ping in milliseconds, prefer a better-connected eligible player close to the Hostile Mob. Does not change its attack target.\n# Acceptable value range: From 50 to 2000\nHighTargetPingMs = 200\n\n## Live console supported. Maximum distance in metres from the mob for a better-ping alternative owner.\n# Acceptable value range: From 1 to 20\nNearbyAlternativeOwnerRadiusMeters = 6\n\n\n[04 - Grid Settings]\n## Defaults should work well. Larger grids prepare ownership earlier for poor connections.\n\n## Cell size in metres: 4, 6.4, 8 or 16. 6.4 divides each vanilla zone into 10x10 cells. 4 requires a rounded grid. Does not change loading distances.\n# Acceptable values: 4, 6.4, 8, 16\nGridCellSizeMeters = 4\n\n## Square3x3 is square; Rounded5x5/Rounded7x7 are rounded. Directional mode omits rear fields with KeepOwnershipOnCellExit=true; false keeps the complete shape. Overlaps prefer the best eligible player ping.\n# Acceptable values: Square3x3, Rounded5x5, Rounded7x7\nGridCoveragePattern = Rounded7x7\n\n## Live console supported. Movement/fallback-heading check interval in seconds. Only changed coverage creates requests; received camera changes wake the next server pass directly. Existing handoffs progress while standing.\n# Acceptable value range: From 0.05 to 5\nMovementRotationCheckIntervalSeconds = 0.1\n\n\n[05 - Directional Grid Mode]\n\n## Recommended: leave enabled. Camera-directed grid with the timers below and camera settings in section 07. Missing camera data uses character heading. false uses the full grid from section 06. Stationary players still count.\nDirectionalGridMode = true\n\n## Live console supported. Red: six inner cells; full 3x3 with KeepOwnershipOnCellExit=false. Delay in seconds; 0 allowed. Safe handoffs can still wait.\n# Acceptable value range: From 0 to 30\nInnerTransitionDelaySeconds = 0\n\n## Live console supported. Orange: one extra three-cell row ahead of red, with 4-metre cells and rounded coverage. Delay in seconds; 0 allowed.\n# Acceptable value range: From 0 to 30\nForwardTransitionDelaySeconds = 0.2\n\n## Live console supported. Yellow: remaining active cells. Delay in seconds. Avoids unnecessary edge handoffs; lower delays can help fast movement on poor connections.\n# Acceptable value range: From 0 to 30\nOuterTransitionDelaySeconds = 3\n\n## Live console supported. Hold an overlap ownership decision for this many seconds. Exclusive fields have no hold; expiry alone causes no transfer. 0 disables.\n# Acceptable value range: From 0 to 30\nOverlapOwnershipCooldownSeconds = 1\n\n\n[06 - Full Grid Mode]\n\n## Live console supported. Only with DirectionalGridMode=false: uniform delay in seconds for new full-grid requests.\n# Acceptable value range: From 0 to 30\nTransitionDelaySeconds = 2\n\n\n[07 - Camera Heading]\n\n## Live console supported; sent to clients. Camera sample interval in seconds. 0.05 allows up to 20 checks per second; only changed coverage is published. Without a client mod, character heading is used.\n# Acceptable value range: From 0.05 to 5\nCameraHeadingCheckIntervalSeconds = 0.05\n\n## Live console supported; sent to clients. Angular overlap between adjacent directions. 30 is recommended; 0 disables base overlap. Prediction can add one further direction.\n# Acceptable value range: From 0 to 45\nCameraDirectionOverlapDegrees = 30\n\n## Live console supported; sent to clients. Predict camera rotation this many seconds ahead. At most one extra direction uses the inner/red delay. 0 disables. Requires a compatible client.\n# Acceptable value range: From 0 to 0.5\nCameraRotationPredictionSeconds = 0.1\n\n\n[09 - Logs]\n\n## Local only; live console supported. Extra diagnostics. Startup errors are always reported.\nEnableLogs = false\n\n\n[10 - Object Categories]\n\n## All categories below: host/server; restart required. true: managed by TooManyLags; false: vanilla. Active use and safe handoffs remain protected. Without compatible clients, only native-safe categories transfer.\n\n## Doors and gates.\nDoors = true\n\n## Seats and barber stations.\nSeats = true\n\n## Beds.\nBeds = true\n\n## Crafting stations and upgrades.\nWorkstations = true\n\n## Smelters, kilns, windmills and similar refill stations. Each observed insert renews a one-second hold.\nSmelters = true\n\n## Cooking stations.\nCookingStations = true\n\n## Fireplaces and refillable light sources.\nFireplaces = true\n\n## Beehives.\nBeehives = true\n\n## Sap collectors.\nSapCollectors = true\n\n## Wards.\nWards = true\n\n## Cartography tables.\nMapTables = true\n\n## Wisp fountains.\nWisplights = true\n\n## Idle tamed animals; riding, following and friendly player summons retain native control.\nTamedAnimals = true\n\n## Chests and inventories; open inventories and pending requests block transfers.\nContainers = true\n\n## Item and armour stands.\nItemStands = true\n\n## Signs; native editing retains ownership until player movement.\nSigns = true\n\n## Portals and dungeon entrances; native portal-name editing retains ownership until movement.\nPortals = true\n\n## Fermenters.\nFermenters = true\n\n## Incinerators; open inventories, pending requests and burning block transfers.\nIncinerators = true\n\n## Traps and turrets.\nDefenses = true\n\n## Shield generators.\nShieldGenerators = true\n\n## Pickable objects and feasts; excludes loose item drops.\nPickables = true\n\n## Offering altars.\nOfferings = true\n\n## Carts, boats and vehicle controls; active drivers retain control.\nVehicles = true\n\n## Other compatible modded interactables; custom local actions cannot be inferred.\nOtherInteractables = true";
        /// <summary>
        /// Only this ConfigFile has its saves redirected; BeforeSave and Finish leave any other
        /// instance alone.
        /// </summary>
        private static ConfigFile managed;
        private static string version;
        /// <summary>
        /// The caller's SaveOnConfigSet value, put back by Finish or Reset after Prepare turns it
        /// off.
        /// </summary>
        private static bool autoSave;
        internal static bool Migrated { get; private set; }

        internal static void Prepare(ConfigFile config, string pluginVersion)
        {
            managed = config; version = pluginVersion;
            autoSave = config.SaveOnConfigSet;
            // A missing file reads as empty text, so Migrated stays false and every setting starts
            // from its template default.
            string text = File.Exists(config.ConfigFilePath) ? File.ReadAllText(config.ConfigFilePath) : "";
            var schema = Schema(); var old = ReadValues(text, schema);
            Migrated = text.Length != 0 && !text.Contains(Marker);
            if (Migrated)
            {
                string backup = config.ConfigFilePath + ".pre-layout.bak";
                // Only the first backup is kept; a later migration does not overwrite it.
                if (!File.Exists(backup)) File.WriteAllText(backup, text, new UTF8Encoding(false));
            }
            // Turned off so that binding entries or setting values does not save the file on its
            // own until Finish restores it.
            config.SaveOnConfigSet = false;
            // With no extra list only template keys are written: values recovered from the old
            // file replace defaults, and any other old keys are dropped.
            Write(config.ConfigFilePath, Render(old, null));
            // Reload makes the ConfigFile read the rewritten file, so entries bound next see the
            // recovered values.
            config.Reload();
        }

        internal static void Finish(ConfigFile config)
        {
            if (!ReferenceEquals(managed, config)) return;
            // One save after binding writes every bound entry, including keys outside the
            // template, before normal saving resumes.
            Save(config);
            config.SaveOnConfigSet = autoSave;
        }

        internal static bool BeforeSave(ConfigFile __instance)
        {
            // Returning true lets other ConfigFile instances save normally; false for the managed
            // file means Save has already written it.
            if (!ReferenceEquals(managed, __instance)) return true;
            Save(__instance);
            return false;
        }

        internal static void Save(ConfigFile config)
        {
            var extra = new List<Option>();
            var schema = Schema();
            // Starting from the values on disk keeps template keys that are not bound in memory
            // instead of resetting them to defaults.
            var values = ReadValues(File.Exists(config.ConfigFilePath) ? File.ReadAllText(config.ConfigFilePath) : "", schema);
            foreach (var item in config)
            {
                string key = item.Key.Key, value = item.Value.GetSerializedValue();
                // Template keys take the in-memory value; other bound keys are collected and
                // written under one additional heading, and Render ignores their own section name.
                if (schema.ContainsKey(key)) values[key] = value;
                else extra.Add(new Option { Section = item.Key.Section, Key = key, Value = value });
            }
            Write(config.ConfigFilePath, Render(values, extra));
        }

        internal static void Reset()
        {
            // Restores the flag only if Prepare ran, then clears the state so a later Prepare
            // starts fresh.
            if (managed != null) managed.SaveOnConfigSet = autoSave;
            managed = null; version = null; Migrated = false;
        }

        private sealed class Option
        {
            internal string Section, Key, Value;
        }
        /// <summary>
        /// Maps each template key to its section and default value; a key appearing twice in the
        /// template would make Add throw.
        /// </summary>
        private static Dictionary<string, Option> Schema()
        {
            var result = new Dictionary<string, Option>(StringComparer.Ordinal);
            string section = "";
            foreach (string raw in Lines(Template))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    section = line.Substring(1, line.Length - 2);
                else if (Setting(line, out string key, out string value))
                    result.Add(key, new Option { Section = section, Key = key, Value = value });
            }
            return result;
        }

        /// <summary>
        /// Parses setting lines from a config file's text and keeps one value per template key,
        /// choosing among duplicates by where each copy appears; unknown keys are skipped.
        /// </summary>
        private static Dictionary<string, string> ReadValues(string text, Dictionary<string, Option> schema)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var scores = new Dictionary<string, int>(StringComparer.Ordinal);
            string section = "";
            foreach (string raw in Lines(text))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                if (!Setting(line, out string key, out string value)) continue;
                string legacy = key;
                if (key == "ServerOwnedStaticBuildings") key = "ServerOwnedStaticBuildingsByDefault";
                if (!schema.ContainsKey(key))
                {
                    // Renamed keys map to current names only when the old name is not itself a
                    // template key.
                    if (key == "ServerFallbackPingMs") key = nameof(Config.HighTargetPingMs);
                    else if (key == "ServerFallbackRadius") key = nameof(Config.NearbyAlternativeOwnerRadiusMeters);
                    else if (key == "ServerOverlapCooldownSeconds") key = nameof(Config.OverlapOwnershipCooldownSeconds);
                }
                if (!schema.TryGetValue(key, out Option expected)) continue;
                // Score 20 in the template's section, 30 for Enabled before any section header,
                // otherwise 10, plus 1 for a current name: Doors under [10 - Object Categories]
                // scores 21 and beats a stray Doors elsewhere at 11, and an old
                // ServerFallbackPingMs in the AI section scores 20 and loses to HighTargetPingMs
                // there at 21.
                int score = (section == expected.Section ? 20 : section.Length == 0 && key == nameof(Config.Enabled) ? 30 : 10) + (key == legacy ? 1 : 0);
                // The <= lets a later copy with an equal score replace an earlier one, so the last
                // of equally scored duplicates wins.
                if (!scores.TryGetValue(key, out int existing) || existing <= score)
                {
                    scores[key] = score;
                    result[key] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Produces the full file: the marker, then every template line, with a stored value
        /// replacing a key's default line; bound keys outside the template go in a block inserted
        /// just before the object categories heading.
        /// </summary>
        private static string Render(Dictionary<string,string> values, List<Option> extra)
        {
            var builder = new StringBuilder();
            builder.AppendLine(Marker);
            bool appended = false;
            foreach (string raw in Lines(Template))
            {
                string line = raw.Replace("@VERSION@", version ?? "");
                // The appended flag makes the additional block appear at most once; the heading is
                // matched after trimming.
                if (!appended && line.Trim() == "[10 - Object Categories]")
                {
                    if (extra != null && extra.Count > 0)
                    {
                        builder.AppendLine("[09 - Additional Settings]");
                        foreach (Option item in extra)
                            builder.AppendLine(item.Key + " = " + item.Value);
                        builder.AppendLine();
                    }
                    appended = true;
                }
                // Keys with no stored value keep the template line, and so its default, unchanged.
                if (Setting(line.Trim(), out string key, out string ignored) && values.TryGetValue(key, out string value))
                    line = key + " = " + value;
                builder.AppendLine(line);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Splits a key = value line at the first equals sign, so "a = b=c" gives key a and value
        /// b=c. Blank lines, comments (# or ;), section lines, lines starting with = and lines with
        /// no = are not settings; an empty value is allowed.
        /// </summary>
        private static bool Setting(string line, out string key, out string value)
        {
            key = value = null;
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[') return false;
            int split = line.IndexOf('=');
            if (split <= 0) return false;
            key = line.Substring(0, split).Trim(); value = line.Substring(split + 1).Trim();
            return key.Length != 0;
        }
        /// <summary>
        /// ReadLine splits on \n, \r\n or \r, so files with any of these line endings parse the
        /// same.
        /// </summary>
        private static IEnumerable<string> Lines(string text) { using (var reader = new StringReader(text)) { for (string line; (line = reader.ReadLine()) != null;) yield return line; } }
        private static void Write(string path, string text)
        {
            // Skips writing when the file already holds this exact text, so an unchanged file is
            // left untouched.
            if (File.Exists(path) && File.ReadAllText(path) == text) return;
            string directory = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Unique staging avoids cross-process File.Replace exceptions and collisions in one server folder.
            string temp = path + ".layout-" + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace swaps the finished temp file into place without keeping a backup copy;
            // finally removes the temp file if writing or replacing failed.
            try { File.WriteAllText(temp, text, new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
