/*
 * Loads the mod, applies its Harmony patches and drives the ward panel and periodic timers. Awake
 * binds the config entries and then patches each Harmony class in the assembly one at a time. The
 * set of class names that patched cleanly decides whether shared storage may run and which errors
 * are logged. Update runs throttled timers on unscaled time, then keeps the ward panel open or
 * closes it. TryOpenPanel and ClosePanel share the inputBlocked flag, so every
 * GUIManager.BlockInput(true) is matched by exactly one BlockInput(false). Protection.IsProtected
 * reports whether any active ward covering a point has structure protection on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedWard
{
    internal static class Protection
    {
        internal static bool IsProtected(Vector3 position)
        {
            // The null check covers calls that arrive before Awake has bound the entry; until
            // then, and whenever the option is off, nothing counts as protected.
            if (Plugin.EnableWardProtection == null || !Plugin.EnableWardProtection.Value) return false;
            foreach (WardInfo ward in WardAccess.ActiveWardsAt(position))
                if (ward.State.protectStructures) return true;
            return false;
        }
    }

    [BepInPlugin("codex.advancedward", "Advanced Ward", "0.3.2")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibilityAttribute(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "codex.advancedward";
        public const string PluginName = "Advanced Ward";
        public const string PluginVersion = "0.3.2";

        internal static Plugin Instance;
        /// <summary>
        /// DebugLogging is bound with synced: false, while the other entries take BindConfig's
        /// default for that argument.
        /// </summary>
        internal static ConfigEntry<bool> EnableWardProtection, EnableInfiniteFire, EnableSharedStorage, DebugLogging;
        internal static ConfigEntry<float> MaxWardSize;

        /// <summary>
        /// These names are compared ordinally against the Type.Name of each patch class that
        /// applied cleanly. If any one is absent, shared storage is switched off.
        /// </summary>
        private static readonly string[] SharedStorageRequiredPatches =
        {
            "InventoryCountItemsPatch", "BuildRequirementsPatch", "RecipeRequirementsPatch",
            "ConsumeResourcesPatch", "PlacementScopePatch", "CraftingGatePatch",
            "ContainerAwakePatch", "RoutedRpcRegistrationPatch", "PrivateAreaAwakePatch"
        };

        private Harmony harmony;
        private readonly WardPanel panel = new WardPanel();
        private bool inputBlocked;
        /// <summary>
        /// Each field holds the unscaled time at which its task is next due. They start at zero, so
        /// every task runs on the first Update.
        /// </summary>
        private float nextFuelTick, nextOwnershipTick, nextRemoteScan;

        private void Awake()
        {
            Instance = this;
            EnableWardProtection = Config.BindConfig("General", "WardProtection", true,
                "Enable Advanced Ward structure protection (blocks all damage inside protecting wards).");
            EnableInfiniteFire = Config.BindConfig("General", "InfiniteFire", true,
                "Allow wards to configure infinite fuel per structure type.");
            EnableSharedStorage = Config.BindConfig("General", "SharedStorage", true,
                "Enable the Ward shared-storage feature.");
            DebugLogging = Config.BindConfig("General", "DebugLogging", false,
                "Write detailed Advanced Ward diagnostics to the BepInEx log.", synced: false);
            // The range clamps values to 10–100. At 100, a circular ward reaches 100 m from its
            // centre and a square ward is 200 m across.
            MaxWardSize = Config.BindConfig("Area", "MaxWardSize", 100f,
                "Largest distance in metres from a Ward to the edge of its area (circle radius, half side of a square, half length of each rectangle axis).",
                acceptableValues: new AcceptableValueRange<float>(10f, 100f));

            harmony = new Harmony(PluginGuid);
            ApplyPatches();
            Logger.LogInfo($"Advanced Ward {PluginVersion} loaded for Valheim {Version.GetVersionString()}.");
        }

        private void ApplyPatches()
        {
            var applied = new HashSet<string>(StringComparer.Ordinal);
            // Only attributes declared on the class itself count, because inherit is false. Nested
            // or helper types without [HarmonyPatch] are not patched.
            var types = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            foreach (Type t in types)
            {
                // Each class is patched inside its own try, so one failing target is logged and
                // the rest still apply.
                try
                {
                    harmony.CreateClassProcessor(t).Patch();
                    applied.Add(t.Name);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Patch {t.Name} could not be applied: {ex.GetBaseException().Message}");
                }
            }
            foreach (string missing in AreaMarker.MissingMembers())
                Logger.LogWarning($"Ward marker falls back to circles; missing member {missing}");
            // nameof keeps this check tied to the class name if the class is renamed.
            if (!applied.Contains(nameof(PrivateAreaShapePatch)))
                Logger.LogError("PrivateArea.IsInside patch failed: vanilla checks will keep the circular 32 m area.");

            // This joins unapplied required patch classes with the game members GameAccess could
            // not find, the latter prefixed with "member ".
            string[] missingCritical = SharedStorageRequiredPatches.Where(n => !applied.Contains(n))
                .Concat(GameAccess.MissingMembers().Select(m => "member " + m)).ToArray();
            bool storageReady = missingCritical.Length == 0;
            // PatchesReady is assigned in both cases, so a failed load leaves it false instead of
            // keeping an earlier value.
            SharedStorage.PatchesReady = storageReady;
            if (!storageReady)
                Logger.LogError("Shared Ward storage is DISABLED for safety because these patches/members are missing: " + string.Join(", ", missingCritical));
            if (!applied.Contains(nameof(RoutedRpcSenderPatch)) || !applied.Contains(nameof(RoutedRpcConnectionPatch)))
                Logger.LogError("Routed RPC sender verification is not active: on a server, peers could impersonate others.");
            Logger.LogInfo($"Applied {applied.Count} of {types.Count} patch classes.");
        }

        /// <summary>
        /// The panel is closed first so any input block is released before the panel is destroyed.
        /// UnpatchAll with this GUID removes only this plugin's patches.
        /// </summary>
        private void OnDestroy()
        {
            ClosePanel();
            panel.Destroy();
            harmony?.UnpatchAll(PluginGuid);
        }

        private void Update()
        {
            // Unscaled time keeps the timers running whatever Time.timeScale is.
            float now = Time.unscaledTime;
            // The fuel tick comes before the local-player check, so it runs every 2 s even when
            // there is no local player.
            if (now >= nextFuelTick)
            {
                nextFuelTick = now + 2f;
                try { FuelKeeper.Tick(); }
                catch (Exception ex) { LogWarning("Infinite fuel tick failed: " + ex.GetBaseException().Message); }
            }
            Player player = Player.m_localPlayer;
            // Closing here also releases the input block if the player disappears while the panel
            // is open.
            if (player == null) { ClosePanel(); return; }
            if (now >= nextRemoteScan) { nextRemoteScan = now + 2f; try { WardAccess.RefreshRemote(player.transform.position); } catch (Exception ex) { LogWarning("Ward scan failed: " + ex.GetBaseException().Message); } }
            if (now >= nextOwnershipTick)
            {
                nextOwnershipTick = now + 1f;
                // Ownership of nearby storage is requested at most once a second, and only while
                // the panel, build placement or the inventory is showing.
                if (panel.IsOpen || player.InPlaceMode() || InventoryGui.IsVisible())
                    try { SharedStorage.RequestNearbyOwnership(player); }
                    catch (Exception ex) { LogWarning("Ownership request failed: " + ex.GetBaseException().Message); }
            }
            if (!panel.IsOpen)
            {
                // If the panel is no longer open but input is still blocked, this releases the
                // block.
                if (inputBlocked) ClosePanel();
                return;
            }
            PrivateArea ward = panel.Ward;
            // The panel also closes on Escape, when the ward is no longer known, or when the
            // player is more than BoundingRadius + 10 m from it. A ward with a 32 m bounding
            // radius, for example, closes the panel at 42 m.
            WardInfo live = WardAccess.Get(ward);
            // Permission is re-read against the current permitted list every frame,
            // so an open panel closes as soon as the player loses access.
            if (Input.GetKeyDown(KeyCode.Escape) || live == null || Vector3.Distance(player.transform.position, ward.transform.position) > live.BoundingRadius + 10f || !WardAccess.CanOpenPanel(live, player.GetPlayerID()))
                ClosePanel();
            else
                try { panel.EveryFrame(); panel.Update(); }
                catch (Exception ex)
                {
                    // Any exception from the panel closes it, so a failing update is not retried
                    // every frame.
                    LogWarning("Panel update failed: " + ex.GetBaseException()?.ToString());
                    ClosePanel();
                }
        }

        internal bool TryOpenPanel(PrivateArea ward)
        {
            Player player = Player.m_localPlayer;
            WardInfo target = WardAccess.Get(ward);
            // A missing player or a refused permission returns false without touching the panel or
            // the input state.
            if (player == null || !WardAccess.CanOpenPanel(target, player.GetPlayerID())) return false;
            SharedStorage.Invalidate(); // never carry over a plan conceived for another Ward/player
            bool opened;
            // The second argument tells the panel whether the viewer is the ward's creator.
            try { opened = panel.Open(ward, WardAccess.IsCreator(target, player.GetPlayerID())); }
            catch (Exception ex) { LogWarning("Could not open the Ward panel: " + ex.GetBaseException()?.ToString()); opened = false; }
            // The flag stops a second open from calling BlockInput(true) again, which would leave
            // a block unbalanced.
            if (opened && !inputBlocked) { inputBlocked = true; GUIManager.BlockInput(true); }
            return opened;
        }

        internal void ClosePanel()
        {
            panel.Close();
            if (inputBlocked) { inputBlocked = false; GUIManager.BlockInput(false); }
        }

        internal static void LogDebug(string message)
        {
            // Messages are written only when the entry is bound and enabled and a plugin instance
            // exists.
            if (DebugLogging != null && DebugLogging.Value) Instance?.Logger.LogInfo("[AdvancedWard] " + message);
        }

        internal static void LogWarning(string message) => Instance?.Logger.LogWarning("[AdvancedWard] " + message);
    }
}
