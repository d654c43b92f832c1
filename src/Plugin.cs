/*
 * BepInEx entry point that sets up configuration, patches, networking and camera publishing, then
 * follows the game's ZNet and ZDOMan instances every frame. When either instance changes, all
 * world state is torn down. On a server the session settings are then applied, and an
 * AuthorityController is created if ownership is enabled. Static fields expose the controller,
 * network, local agent and settings to the rest of the plugin, and ResetWorld clears them. A
 * failure in Awake unpatches everything and leaves native ownership in place, while a failure in
 * the mob target hooks disables only mob support.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace TooManyLagsStandalone {
    [BepInPlugin(Id, "TooManyLags - Standalone", Version)]
    [BepInIncompatibility("com.Fire.FiresGhettoNetworkMod")]
    [BepInIncompatibility("botanic.toomanylags.fgnaddon")]
    [BepInIncompatibility("botanic.server.authority")]
    [BepInIncompatibility("botanic.server.buildings")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Created only on a server with ownership enabled; null otherwise.
        /// </summary>
        internal static AuthorityController Controller;
        internal static Plugin Instance;
        internal static Network Network;
        internal static LocalAgent Local;
        internal static Settings Options;
        /// <summary>
        /// Hooks treat a non-null local agent as the sign that a session is enabled.
        /// </summary>
        internal static bool HooksActive { get { return Local != null; } }
        internal static bool TargetSupport { get { return Instance && Instance.targetSupport; } }
        private Harmony harmony;
        private Harmony layoutHarmony;
        private CameraPublisher camera; private ConfigCommands commands;
        private bool targetSupport;
        private ZNet network; private ZDOMan world;
        /// <summary>
        /// Next unscaled time at which Network.Poll runs; polls are spaced 0.1 seconds apart.
        /// </summary>
        private float nextNetwork;
        private void Awake() {
            Instance = this;
            try {
                ConfigLayout.Prepare(Config, Version);
                // The layout patch uses its own Harmony instance, so Stop removes only the main
                // patches and OnDestroy alone removes this one.
                layoutHarmony = new Harmony("botanic.toomanylags.standalone.configlayout");
                layoutHarmony.Patch(AccessTools.Method(typeof(BepInEx.Configuration.ConfigFile), "Save"),
                    new HarmonyMethod(typeof(ConfigLayout), "BeforeSave"));
                Options = new Settings(Config);
                commands = new ConfigCommands(Config, Configure);
                CameraHeading.Configure(Options.CameraOverlap, Options.CameraPrediction);
                camera = new CameraPublisher(Options.CameraInterval);
                Network = new Network();
                NativeContracts.Validate();
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Target events install inside their own try, so a failure here disables mob
                // support through MobFault instead of the whole plugin.
                try {
                    TargetEvents.Install(harmony, ai => Local != null && Local.Watched(ai),
                        ai => { if (Local != null) Local.TargetChanged(ai); }, MobFault);
                    targetSupport = true;
                } catch (Exception error) { MobFault(error); }
                ConfigConsole.Register();
                Logger.LogInfo("TooManyLags - Standalone " + Version + " ready. Host-controlled settings; optional client camera and safeguards; player-owned simulation.");
            } catch (Exception error) {
                // Any other setup failure removes the patches and drops Network, which makes
                // Update return at once from then on.
                Stop();
                Logger.LogWarning("Standalone ownership inactive; native ownership retained. " + error.GetBaseException());
            }
        }
        private void Update() {
            // Outside a multiplayer world, leftover state from an earlier world is reset once, and
            // nothing else runs.
            if (Network == null) return; if (!ZNet.instance || ZDOMan.instance == null || ZNet.IsSinglePlayer) {
                if (network || world != null) ResetWorld(); return;
            }
            float now = Time.unscaledTime;
            // Reference comparison detects a new world or reconnect. The reset must come before
            // the new instances are stored, because ResetWorld clears these fields.
            if (!ReferenceEquals(network, ZNet.instance) || !ReferenceEquals(world, ZDOMan.instance)) {
                ResetWorld(); network = ZNet.instance; world = ZDOMan.instance;
                if (network.IsServer()) {
                    ApplySession(Options.Enabled, Options.Mobs, Options.CameraInterval, Options.CameraOverlap, Options.CameraPrediction);
                    if (Options.Enabled) Controller = new AuthorityController(Options);
                }
                // Setting nextNetwork to now makes the first poll in a new world run this same
                // frame.
                nextNetwork = now;
            }
            if (now >= nextNetwork) { nextNetwork = now + 0.1f; Network.Poll(now); }
            if (TextEditingProtection.HasWork) TextEditingProtection.Poll();
            if (Local != null && Local.HasWork) Local.Tick(now);
        }
        /// <summary>
        /// Disabling tears down the local agent and the protections, then returns. Enabling creates
        /// the local agent once and registers the mob key hashes as session hashes with
        /// ZDOExtraData.
        /// </summary>
        internal static void ApplySession(bool enabled, bool mobs, float interval, float overlap, float prediction) {
            if (Options == null) return;
            Options.Session(enabled, mobs, interval, overlap, prediction);
            ApplyCameraSettings(interval, overlap, prediction);
            if (!enabled) {
                TextEditingProtection.Reset(); if (Local != null) Local.Reset(); Local = null;
                IncineratorProtection.Active = false; TargetEvents.Reset(); return;
            }
            if (Local == null) {
                Local = new LocalAgent();
                int[] keys = { MobPolicy.TargetKey.Key, MobPolicy.TargetKey.Value,
                               MobPolicy.WriterKey, MobPolicy.RevisionKey };
                foreach (int key in keys) ZDOExtraData.AddSessionHash(key);
            }
            // Mob ownership needs both the setting and working target hooks.
            Local.MobsEnabled = mobs && TargetSupport; IncineratorProtection.Active = true;
        }
        /// <summary>
        /// Receives each changed key from the config commands. A logging change needs nothing more,
        /// camera keys are reapplied and broadcast to peers, and every other key goes on to the
        /// controller.
        /// </summary>
        private void Configure(string key) {
            Options.ApplyLive(key);
            if (key == "EnableLogs") return;
            bool cameraSetting = key == "CameraHeadingCheckIntervalSeconds"
                || key == "CameraDirectionOverlapDegrees" || key == "CameraRotationPredictionSeconds";
            if (cameraSetting) { ApplyCameraSettings(Options.CameraInterval, Options.CameraOverlap,
                Options.CameraPrediction); if (Network != null) Network.BroadcastSettings(); }
            if (Controller != null) Controller.Configure(key);
        }
        internal static string ConfigCommand(string command, bool server) {
            return Instance && Instance.commands != null
                ? Instance.commands.Execute(command, server)
                : "Standalone configuration is unavailable.";
        }
        internal static void SampleCamera() {
            if (HooksActive && Instance && Instance.camera != null) Instance.camera.Sample(Time.unscaledTime);
        }
        internal static void InvalidateCamera() {
            if (HooksActive && Instance && Instance.camera != null) Instance.camera.Reset(true);
        }
        internal static void ApplyCameraSettings(float interval, float overlap, float prediction) {
            CameraHeading.Configure(overlap, prediction);
            if (Instance && Instance.camera != null) Instance.camera.Configure(interval);
        }
        internal static void ApplyCameraOverlap(float degrees, float prediction = 0f) {
            CameraHeading.Configure(degrees, prediction);
        }
        internal static void Warn(string message) {
            if (Instance && Options != null && Options.Logs) Instance.Logger.LogWarning(message);
        }
        private void MobFault(Exception error) {
            targetSupport = false; if (Local != null) Local.MobsEnabled = false;
            Logger.LogWarning("Standalone mob ownership inactive: " + error.GetBaseException().Message);
        }
        internal static void Fault(Exception error) {
            // The controller is stopped but stays assigned, so Controller is non-null until
            // ResetWorld runs.
            if (Instance) Instance.Logger.LogWarning("Standalone ownership stopped; native ownership retained. " + error.GetBaseException());
            if (Controller != null) Controller.Stop();
        }
        private void Stop() {
            ResetWorld(); if (harmony != null) harmony.UnpatchSelf(); Network = null; targetSupport = false;
        }
        private void OnDestroy() {
            Stop(); if (layoutHarmony != null) layoutHarmony.UnpatchSelf();
            ConfigLayout.Reset(); if (Instance == this) Instance = null;
        }
        internal static void ResetWorld() {
            TextEditingProtection.Reset();
            if (Controller != null) Controller.Stop(); Controller = null;
            if (Local != null) Local.Reset(); Local = null;
            IncineratorProtection.Active = false;
            if (Network != null) Network.Reset();TargetEvents.Reset();NativeEvents.Reset();ConfigConsole.Reset();
            // Camera settings are reapplied after RestoreSession, so they reflect the restored
            // options.
            if (Options != null) Options.RestoreSession();
            if (Instance) {
                if (Instance.camera != null) Instance.camera.Reset(false);
                // Clearing these makes the next Update treat the current ZNet as new and rebuild
                // state.
                Instance.network = null; Instance.world = null;
                if (Options != null) ApplyCameraSettings(Options.CameraInterval, Options.CameraOverlap, Options.CameraPrediction);
            }
        }
        internal const string Id = "botanic.toomanylags.standalone";
        internal const string Version = "1.1.2";
    }
}
