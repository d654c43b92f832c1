/*
 * Handles the tml_config console command over a BepInEx ConfigFile: it lists settings, shows one,
 * or parses, validates, saves and applies a new value. Settings are split by scope, with
 * EnableLogs local and every other key host/server. They are also split by timing. Keys in Live go
 * to the apply callback at once. The rest are compared with the values snapshotted at
 * construction, to report a pending restart. A failed change restores the previous value and saves
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;

namespace TooManyLagsStandalone;

internal sealed class ConfigCommands
{
    private readonly ConfigFile config;
    private readonly Action<string> apply;
    private readonly Dictionary<string, object> active = new(StringComparer.Ordinal);
    private const string RestartNotice = " Takes effect after restarting the host/server; the current session is unchanged. Clients receive the new mode when reconnecting.";

    internal ConfigCommands(ConfigFile config, Action<string> apply)
    {
        this.config = config;
        this.apply = apply;
        foreach (var pair in config)
            if (!Live(pair.Key.Key)) active.Add(pair.Key.Key, pair.Value.BoxedValue);
    }

    internal static bool Local(string key) => string.Equals(key, "EnableLogs", StringComparison.OrdinalIgnoreCase);

    internal static bool Live(string key)
    {
        switch (key)
        {
            case "EnableLogs":
            case "CameraHeadingCheckIntervalSeconds":
            case "CameraDirectionOverlapDegrees":
            case "CameraRotationPredictionSeconds":
            case "MovementRotationCheckIntervalSeconds":
            case "InnerTransitionDelaySeconds":
            case "ForwardTransitionDelaySeconds":
            case "OuterTransitionDelaySeconds":
            case "TransitionDelaySeconds":
            case "OverlapOwnershipCooldownSeconds":
            case "HighTargetPingMs":
            case "NearbyAlternativeOwnerRadiusMeters":
                return true;
            default:
                return false;
        }
    }

    internal string Execute(string command, bool server)
    {
        // Text longer than 256 characters is refused before it is split.
        if (command == null || command.Length > 256) return "Invalid config command.";
        var args = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 1 && string.Equals(args[0], "list", StringComparison.OrdinalIgnoreCase))
        {
            var listing = new StringBuilder(server ? "HOST/SERVER settings (live/restart):" : "LOCAL settings (live/restart):");
            foreach (var pair in config)
                if (server != Local(pair.Key.Key)) listing.Append('\n').Append(Display(pair.Value));
            return listing.ToString();
        }
        if (args.Length < 1 || args.Length > 2) return "Usage: tml_config list | <Key> [value].";
        ConfigEntryBase entry = null;
        foreach (var pair in config)
            if (string.Equals(pair.Key.Key, args[0], StringComparison.OrdinalIgnoreCase)) { entry = pair.Value; break; }
        if (entry == null) return "Unknown setting. Use tml_config list.";
        var key = entry.Definition.Key;
        // Example: a client setting TransitionDelaySeconds, or a server setting EnableLogs, is
        // rejected here.
        if (server == Local(key)) return "Wrong setting scope. Only EnableLogs is local; all gameplay and camera settings belong on the host/server.";
        if (args.Length == 1) return Display(entry) + "\n" + entry.Description.Description;
        // Parse returns false for setting types it does not handle, which also leads to this
        // error.
        if (!Parse(entry.SettingType, args[1], out var value) || (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value)))
            return "Invalid value for " + key + ".\n" + entry.Description.Description + "\n" + (entry.Description.AcceptableValues == null ? "" : entry.Description.AcceptableValues.ToDescriptionString());
        if (InvalidGrid(key, value)) return "Invalid grid combination: 4-metre cells require Rounded5x5 or Rounded7x7. Change the other setting first.";
        var live = Live(key);
        // An unchanged value writes nothing, but the reply still reports an earlier change that
        // awaits a restart.
        if (object.Equals(entry.BoxedValue, value)) return key + " is already " + Value(value) + "." + (Pending(entry) ? RestartNotice : "");
        var previous = entry.BoxedValue;
        var autosave = config.SaveOnConfigSet;
        // Suppress nested file writes while the value is set; config.Save() persists it once.
        config.SaveOnConfigSet = false;
        try
        {
            entry.BoxedValue = value;
            config.Save();
            if (live) apply(key);
            var normal = (server ? "HOST/SERVER: " : "LOCAL: ") + key + " = " + Value(value);
            return live ? normal + " (saved and applied; existing handoffs remain protected)." :
                normal + (Pending(entry) ? " (saved)." + RestartNotice : " (saved; matches the current session, no restart pending).");
        }
        catch (Exception failure)
        {
            // Rollback restores and saves the old value. Errors during rollback are ignored so
            // that the original failure message is returned.
            entry.BoxedValue = previous;
            try
            { if (live) apply(key); config.Save(); }
            catch (Exception) { }
            return "Change failed: " + failure.GetBaseException().Message;
        }
        finally { config.SaveOnConfigSet = autosave; }
    }

    /// <summary>
    /// Keys missing from the startup snapshot, which includes every live key, never count as
    /// pending.
    /// </summary>
    private bool Pending(ConfigEntryBase entry) => active.TryGetValue(entry.Definition.Key, out var boxed) && !object.Equals(boxed, entry.BoxedValue);
    private string Display(ConfigEntryBase entry)
    {
        var key = entry.Definition.Key;
        var line = key + " = " + Value(entry.BoxedValue);
        if (!Pending(entry)) return line + (Live(key) ? " [live]" : " [restart]");
        return line + " [restart pending; active: " + Value(active[key]) + "]";
    }
    private bool InvalidGrid(string key, object value)
    {
        if (key != "GridCellSizeMeters" && key != "GridCoveragePattern") return false;
        float size = 0; string pattern = null;
        foreach (var pair in config)
        {
            // Uses the proposed value for the key being set and the stored value for the other, so
            // the pair is checked as it will be after the change. Example: pattern Square3x3 plus
            // a new size of 4 returns true.
            if (pair.Key.Key == "GridCellSizeMeters") size = Convert.ToSingle(key == pair.Key.Key ? value : pair.Value.BoxedValue, CultureInfo.InvariantCulture);
            else if (pair.Key.Key == "GridCoveragePattern") pattern = (string)(key == pair.Key.Key ? value : pair.Value.BoxedValue);
        }
        return size == 4f && pattern == "Square3x3";
    }
    private static string Value(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// A float accepts a comma as decimal separator, so 2,5 parses as 2.5; NaN and infinity are
    /// rejected. Any unhandled type leaves value null, and the parse fails.
    /// </summary>
    private static bool Parse(Type type, string text, out object value)
    {
        value = null;
        if (type == typeof(bool) && bool.TryParse(text, out var boolean)) value = boolean;
        else if (type == typeof(string)) value = text;
        else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) value = integer;
        else if (type == typeof(float) && float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var single) && !float.IsNaN(single) && !float.IsInfinity(single)) value = single;
        return value != null;
    }
}
