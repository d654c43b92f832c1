/*
 * Checks the plug-in's settings in three ways. It loads the plug-in in-process to see whether it
 * patches and reports ready or refuses a bad grid. It drives the example host's tml_config console
 * as a child process. It calls ConfigLayout, ConfigCommands and Settings directly on temporary
 * ConfigFile instances. The helpers at the end do the shared parsing: Pairs and Keys compare a
 * file's shape with ConfigTemplate.Text, and Values reads a key's text by regex. Each file-backed
 * test works in its own directory from Game.NewDir, so tests never share a settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TooManyLagsStandalone.Tests;

// Jobs 1-3 on the host, then the settings rules they rest on.
public class ConfigTests
{
    /// <summary>
    /// The settings file name that both Load and the example host write in their config directory.
    /// </summary>
    private const string FileName = "botanic.toomanylags.standalone.cfg";

    [Fact]
    public void StartPatchesAndRegistersOrRefusesTheBadGrid()
    {
        // A null file leaves no settings file, so the plug-in starts from its defaults.
        Load(null, output =>
        {
            Assert.Contains("[Info   :TooManyLags - Standalone] TooManyLags - Standalone 1.1.2 ready.", output);
            var patched = Patched();
            Assert.Contains(AccessTools.Method(typeof(ZDO), "SetOwnerInternal"), patched);
            Assert.Contains(AccessTools.Method(typeof(ZDOMan), "ReleaseZDOS"), patched);
            Assert.True(Plugin.TargetSupport);
            // The number of MonsterAI patches must equal TargetEvents.PatchedMethods, so adding or
            // removing such a patch means keeping that count in step.
            Assert.Equal(TargetEvents.PatchedMethods, patched.Count(m => m.DeclaringType == typeof(MonsterAI)));
            Assert.StartsWith("HighTargetPingMs = 200 [live]", Plugin.ConfigCommand("HighTargetPingMs", true));
        });
        // Load has destroyed the plug-in's object by now, and the test expects no patches left
        // under its id.
        Assert.Empty(Patched());
        // Square3x3 with a 4 m cell is a combination Settings refuses, so the plug-in must stay
        // inactive.
        Load("[04 - Grid Settings]\nGridCellSizeMeters = 4\nGridCoveragePattern = Square3x3\n", output =>
        {
            Assert.Contains("[Warning:TooManyLags - Standalone] Standalone ownership inactive; native ownership retained.", output);
            Assert.DoesNotContain("ready.", output);
            Assert.Empty(Patched());
            Assert.Equal("Standalone configuration is unavailable.", Plugin.ConfigCommand("list", true));
        });
    }

    [Fact]
    public void SettingsFileIsWrittenInLayoutMigratedAndKeptOnSave()
    {
        using (var fresh = Game.Server())
        {
            string text = File.ReadAllText(Path.Combine(fresh.Dir, FileName));
            Assert.StartsWith("## Configuration layout: 2\n", text);
            // Comparing Pairs, values included, requires a fresh file to match the template's
            // sections, keys, order and defaults exactly.
            Assert.Equal(Pairs(ConfigTemplate.Text), Pairs(text));
        }
        string dir = Game.NewDir(), path = Path.Combine(dir, FileName);
        // A legacy file: a version header, sections out of order, the renamed
        // ServerFallbackPingMs, and a repeated section that gives
        // NearbyAlternativeOwnerRadiusMeters a second value.
        const string old = "## v1.0.4\n[05 - Directional Grid Mode]\nOuterTransitionDelaySeconds = 5\n\n[03 - AI Mob Ownership]\nServerFallbackPingMs = 350\nNearbyAlternativeOwnerRadiusMeters = 8\n\n[00 - General]\nEnabled = true\n\n[03 - AI Mob Ownership]\nNearbyAlternativeOwnerRadiusMeters = 9\n";
        File.WriteAllText(path, old);
        using var server = Game.Server(dir: dir);
        // The untouched legacy text must be kept as a .pre-layout.bak backup.
        Assert.Equal(old, File.ReadAllText(path + ".pre-layout.bak"));
        string migrated = File.ReadAllText(path);
        Assert.StartsWith("## Configuration layout: 2\n", migrated);
        Assert.Equal(Keys(ConfigTemplate.Text), Keys(migrated));
        // Expected: the outer delay carries over, ServerFallbackPingMs's 350 reaches
        // HighTargetPingMs, and the later radius of 9 wins over 8.
        Assert.Equal(new[] { "5", "350", "9" }, Values(migrated, "OuterTransitionDelaySeconds", "HighTargetPingMs", "NearbyAlternativeOwnerRadiusMeters"));
        server.Send("tml_config HighTargetPingMs");
        server.Expect(@"^HighTargetPingMs = 350 \[live\]$");
        // A save through the console must keep the template key order and leave the migrated 350
        // in place.
        server.Send("tml_config OuterTransitionDelaySeconds 6");
        server.Expect(@"^HOST/SERVER: OuterTransitionDelaySeconds = 6 \(saved and applied");
        string saved = File.ReadAllText(path);
        Assert.Equal(Keys(ConfigTemplate.Text), Keys(saved));
        Assert.Equal(new[] { "6", "350" }, Values(saved, "OuterTransitionDelaySeconds", "HighTargetPingMs"));
    }

    [Fact]
    public void HostConsoleListsShowsAndSetsSettings()
    {
        using var server = Game.Server();
        // Sends one command and waits for each reply pattern in turn; Expect skips any lines in
        // between.
        void Ask(string line, params string[] replies) { server.Send("tml_config " + line); foreach (string reply in replies) server.Expect(reply); }
        Ask("list", @"^HOST/SERVER settings \(live/restart\):$", @"^PingMeasurementIntervalSeconds = 2 \[restart\]$");
        Ask("HighTargetPingMs", @"^HighTargetPingMs = 200 \[live\]$", @"^Host/server; live\. Above this ping");
        Ask("HighTargetPingMs 300", @"^HOST/SERVER: HighTargetPingMs = 300 \(saved and applied");
        // A restart-only key is saved but reports that it applies after a restart.
        Ask("PingMeasurementIntervalSeconds 5", @"^HOST/SERVER: PingMeasurementIntervalSeconds = 5 \(saved\)\. Takes effect after restarting");
        // The shown value is the saved 5, while the session keeps running with 2.
        Ask("PingMeasurementIntervalSeconds", @"^PingMeasurementIntervalSeconds = 5 \[restart pending; active: 2\]$");
        Ask("HighTargetPingMs 300", @"^HighTargetPingMs is already 300\.$");
        // An out-of-range value is refused, and the key's acceptable range is printed.
        Ask("HighTargetPingMs 10", @"^Invalid value for HighTargetPingMs\.$", @"^# Acceptable value range: From 50 to 2000$");
        Ask("Bogus 1", @"^Unknown setting\. Use tml_config list\.$");
        // EnableLogs is a local setting, so the host's console saves it under LOCAL.
        Ask("EnableLogs true", @"^LOCAL: EnableLogs = True \(saved and applied");
        Ask("GridCoveragePattern Square3x3", @"^Invalid grid combination: ");
        string text = File.ReadAllText(Path.Combine(server.Dir, FileName));
        Assert.Equal(new[] { "300", "5", "true", "Rounded7x7" }, Values(text, "HighTargetPingMs", "PingMeasurementIntervalSeconds", "EnableLogs", "GridCoveragePattern"));
    }

    [Fact]
    public void LayoutScoresDuplicatesMigratesRenamesAndKeepsExtraKeys()
    {
        string path = Path.Combine(Game.NewDir(), "layout.cfg");
        File.WriteAllText(path + ".pre-layout.bak", "oldest");
        File.WriteAllText(path,
            "Enabled = false\n[00 - General]\nEnabled = true\n" + // 31 beats 21
            "[03 - AI Mob Ownership]\nHighTargetPingMs = 300\nServerFallbackPingMs = 500\n" + // 21 beats a later 20
            "ServerFallbackRadius = 8\nServerOwnedStaticBuildings = false\n" + // renamed to a key outside the template: dropped
            "[Old]\nNearbyAlternativeOwnerRadiusMeters = 7\nTransitionDelaySeconds = 9\nCustom = 1\n" + // 11 loses to an earlier 20; a lone 10 is kept
            "[05 - Directional Grid Mode]\nServerOverlapCooldownSeconds = 4\nOuterTransitionDelaySeconds = 4\nOuterTransitionDelaySeconds = 5\n");
        // The false argument stops BepInEx from saving on creation, so Prepare reads the
        // hand-written text as it stands.
        var config = new ConfigFile(path, false);
        try
        {
            ConfigLayout.Prepare(config, "9.9");
            Assert.True(ConfigLayout.Migrated);
            Assert.Equal("oldest", File.ReadAllText(path + ".pre-layout.bak"));
            string text = File.ReadAllText(path);
            // The expected values show the renames at work: ServerOverlapCooldownSeconds's 4
            // reaches OverlapOwnershipCooldownSeconds, and the later OuterTransitionDelaySeconds
            // of 5 wins over 4.
            Assert.Equal(new[] { "false", "300", "8", "9", "4", "5" }, Values(text, "Enabled", "HighTargetPingMs", "NearbyAlternativeOwnerRadiusMeters", "TransitionDelaySeconds", "OverlapOwnershipCooldownSeconds", "OuterTransitionDelaySeconds"));
            Assert.Equal(Keys(ConfigTemplate.Text), Keys(text));
            // A key bound after Prepare is not in the template, so Finish must place it in the
            // additional section.
            config.Bind("Mine", "Extra", 5);
            ConfigLayout.Finish(config);
            text = File.ReadAllText(path);
            Assert.Contains("[09 - Additional Settings]\nExtra = 5\n\n[10 - Object Categories]", text);
            Assert.Equal("5", Values(text, "OuterTransitionDelaySeconds")[0]);
            // Finish must leave SaveOnConfigSet on, so later command changes are written to disk.
            Assert.True(config.SaveOnConfigSet);
            ConfigLayout.Reset();
            // After Reset, preparing a file that is already laid out must not count as a
            // migration.
            ConfigLayout.Prepare(config, "9.9");
            Assert.False(ConfigLayout.Migrated);
        }
        finally { ConfigLayout.Reset(); }
    }

    [Fact]
    public void CommandsParseEachTypeAndApplyOnlyLiveKeys()
    {
        // Settings binds the template keys; Free is bound afterwards with no range, so only the
        // parser guards it.
        var config = Config(null, c => new Settings(c));
        config.Bind("Mine", "Free", 1f);
        var applied = new List<string>();
        var commands = new ConfigCommands(config, applied.Add);
        string Run(string command) => commands.Execute(command, true);
        Assert.StartsWith("HOST/SERVER: Enabled = False (saved). Takes effect", Run("Enabled false"));
        // The integer key rejects a fractional value.
        Assert.StartsWith("Invalid value for HighTargetPingMs.", Run("HighTargetPingMs 300.5"));
        Assert.StartsWith("HOST/SERVER: HighTargetPingMs = 2000 (saved and applied", Run("HighTargetPingMs 2000"));
        // A comma is accepted as the decimal separator, so 2,5 is read as 2.5.
        Assert.StartsWith("HOST/SERVER: OuterTransitionDelaySeconds = 2.5 (saved and applied", Run("OuterTransitionDelaySeconds 2,5"));
        // Not-a-number and infinite values are refused even for a key with no range.
        Assert.StartsWith("Invalid value for Free.", Run("Free NaN"));
        Assert.StartsWith("Invalid value for Free.", Run("Free -Infinity"));
        // Enum names must match in case, and a mismatch lists the allowed names.
        Assert.EndsWith("\n# Acceptable values: Square3x3, Rounded5x5, Rounded7x7", Run("GridCoveragePattern rounded5x5"));
        // The grid check pairs the proposed value with the other key's current one.
        Assert.StartsWith("HOST/SERVER: GridCellSizeMeters = 8 (saved)", Run("GridCellSizeMeters 8"));
        Assert.StartsWith("HOST/SERVER: GridCoveragePattern = Square3x3 (saved)", Run("GridCoveragePattern Square3x3"));
        // Square3x3 is now the saved pattern, so a 4 m cell makes the refused combination.
        Assert.StartsWith("Invalid grid combination", Run("GridCellSizeMeters 4"));
        Assert.Equal(new[] { "HighTargetPingMs", "OuterTransitionDelaySeconds" }, applied);
        // A failing apply restores the old value, reapplies it and saves it.
        bool failed = false;
        // The callback throws only the first time, so reapplying the restored value succeeds.
        var failing = new ConfigCommands(config, _ => { if (!failed) { failed = true; throw new InvalidOperationException("boom"); } });
        Assert.Equal("Change failed: boom", failing.Execute("HighTargetPingMs 300", true));
        Assert.Equal(2000, config.First(p => p.Key.Key == "HighTargetPingMs").Value.BoxedValue);
        // The restored 2000 must also be written back to the file, not only to the entry.
        Assert.Equal("2000", Values(File.ReadAllText(config.ConfigFilePath), "HighTargetPingMs")[0]);
    }

    [Fact]
    public void CommandsCheckLengthUsageScopeAndRestartState()
    {
        // The second argument of Execute selects host scope when true and local scope when false.
        var commands = new ConfigCommands(Config(null, c => new Settings(c)), _ => { });
        string Run(string command) => commands.Execute(command, true);
        string key = "HighTargetPingMs ";
        // A 256-character command is still parsed, and only its value is rejected.
        Assert.StartsWith("Invalid value for HighTargetPingMs.", Run(key + new string('9', 256 - key.Length)));
        // One character more, and the whole command is refused before parsing.
        Assert.Equal("Invalid config command.", Run(key + new string('9', 257 - key.Length)));
        Assert.Equal("Usage: tml_config list | <Key> [value].", Run("HighTargetPingMs 300 400"));
        // The list keyword is matched regardless of case.
        string host = Run("LIST");
        Assert.StartsWith("HOST/SERVER settings (live/restart):\nEnabled = True [restart]\n", host);
        Assert.DoesNotContain("EnableLogs", host);
        Assert.Equal("LOCAL settings (live/restart):\nEnableLogs = False [live]", commands.Execute("list", false));
        Assert.StartsWith("Wrong setting scope.", commands.Execute("HighTargetPingMs 300", false));
        Assert.StartsWith("Wrong setting scope.", Run("EnableLogs true"));
        Run("PingMeasurementIntervalSeconds 5");
        // Setting a pending value again reports it as unchanged but still waiting for a restart.
        Assert.StartsWith("PingMeasurementIntervalSeconds is already 5. Takes effect after restarting", Run("PingMeasurementIntervalSeconds 5"));
        // Going back to the active value clears the pending restart.
        Assert.Equal("HOST/SERVER: PingMeasurementIntervalSeconds = 2 (saved; matches the current session, no restart pending).", Run("PingMeasurementIntervalSeconds 2"));
        Assert.StartsWith("PingMeasurementIntervalSeconds = 2 [restart]\n", Run("PingMeasurementIntervalSeconds"));
    }

    [Fact]
    public void SettingsClampBoundValuesAndRefuseSmallSquareGrid()
    {
        // Entries bound earlier without a range reach Float unchecked.
        var settings = new Settings(Config(null, config =>
        {
            // These are bound before Settings, with no range, so out-of-range values reach it
            // unclamped.
            config.Bind("05 - Directional Grid Mode", "OuterTransitionDelaySeconds", 40f);
            config.Bind("05 - Directional Grid Mode", "InnerTransitionDelaySeconds", -1f);
            config.Bind("06 - Full Grid Mode", "TransitionDelaySeconds", float.NaN);
            config.Bind("03 - AI Mob Ownership", "NearbyAlternativeOwnerRadiusMeters", float.PositiveInfinity);
        }));
        // Expected: 40 clamps to 30, -1 clamps to 0, and NaN and infinity become 2 and 6.
        Assert.Equal((30f, 0f, 2f, 6f), (settings.Outer, settings.Inner, settings.Full, settings.MobRadius));
        settings = new Settings(Config("[04 - Grid Settings]\nGridCellSizeMeters = 6.4\nGridCoveragePattern = Square3x3\n"));
        Assert.Equal((6.4f, GridCoveragePattern.Square3x3), (settings.CellSize, settings.Pattern));
        // Square3x3 is accepted with a 6.4 m cell but refused with the default size.
        Assert.Throws<NotSupportedException>(() => new Settings(Config("[04 - Grid Settings]\nGridCoveragePattern = Square3x3\n")));
    }

    // Loads the plug-in in-process as the example's loader does, runs the check on its start output,
    // then destroys it, which unpatches.
    private static void Load(string file, Action<string> check)
    {
        // InitializeMainThread replaces the current context, so the caller's context is saved and
        // put back in the finally block.
        SynchronizationContext previous = SynchronizationContext.Current;
        string configPath = BepInEx.Paths.ConfigPath, dir = Game.NewDir();
        if (file != null) File.WriteAllText(Path.Combine(dir, FileName), file);
        GameObject manager = null;
        try
        {
            UnitySynchronizationContext.InitializeMainThread();
            // Points BepInEx at the temporary directory, so the plug-in reads the file written
            // above.
            BepInEx.Paths.ConfigPath = dir;
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Captures the console so the plug-in's start log can be checked; the inner finally
            // restores it even if AddComponent throws.
            Console.SetOut(output);
            try { manager = new GameObject("BepInEx_Manager"); manager.AddComponent(typeof(Plugin)); }
            finally { Console.SetOut(console); }
            check(output.ToString());
        }
        finally
        {
            // Unity's bool conversion is false when the object is null, so a failed creation is
            // not destroyed.
            if (manager) UnityEngine.Object.Destroy(manager);
            BepInEx.Paths.ConfigPath = configPath;
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Keeps only the methods whose patch owners include this plug-in's Harmony id.
    /// </summary>
    private static List<MethodBase> Patched() =>
        Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)).ToList();

    private static ConfigFile Config(string text, Action<ConfigFile> bind = null)
    {
        // A fresh directory per call, so no ConfigFile ever reads another test's file.
        string path = Path.Combine(Game.NewDir(), "rules.cfg");
        if (text != null) File.WriteAllText(path, text);
        var config = new ConfigFile(path, false);
        bind?.Invoke(config);
        return config;
    }

    // Section headers and "Key = value" lines in file order; Keys drops the values.
    private static string[] Pairs(string text) => text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('[') || l.Length > 0 && l[0] != '#' && l.Contains('=')).ToArray();

    /// <summary>
    /// Splits at the first '=' and keeps the trimmed key.
    /// </summary>
    private static string[] Keys(string text) => Pairs(text).Select(l => l.Split('=')[0].Trim()).ToArray();

    /// <summary>
    /// A key with no match gives an empty string; the multiline anchors make the pattern match
    /// whole lines, and the first match wins.
    /// </summary>
    private static string[] Values(string text, params string[] keys) => keys.Select(k => Regex.Match(text, "(?m)^" + k + " = (.*)$").Groups[1].Value).ToArray();
}
