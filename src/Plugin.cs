using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.RepoUtilityDrones;

/// <summary>
/// Plugin entry point. It needs REPOLib 4.2.0 or newer.
/// </summary>
[BepInPlugin(Guid, "Repo Utility Drones", Version)]
[BepInDependency("REPOLib", "4.2.0")]
public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "com.lorrato.repoutilitydrones";
    public const string Version = "0.1.3";
    internal static ManualLogSource Log = null!;
    public static ConfigEntry<float> LinkDistance = null!;
    public static ConfigEntry<float> SilencerFactor = null!;
    public static ConfigEntry<float> AnchorStrength = null!;
    private Harmony? patches;
    private void Awake() {
        Log = Logger;
        // Only the host's values are used, since clients read the range through the director.
        LinkDistance = Config.Bind("Link", "MaximumDistance", 6f, "Host setting: connection range in metres (1-12). Cable fits attachment distance, then slowly reels cargo while one endpoint is grabbed. Existing values are preserved. No target teleporting.");
        SilencerFactor = Config.Bind("Silencer", "NoiseMultiplier", 0.08f, "Host setting: attached valuable/item/weapon/player/enemy emitted audio, in-game voice and investigation radius multiplier (0.01-0.35). Does not deafen the target or change damage, mass, price or durability.");
        AnchorStrength = Config.Bind("Anchor", "Strength", 1f, "Host setting: Anchor drone hold, gyro and enemy slow strength (0.25-2.5); 1 halves an enemy's speed.");
        patches = new(Guid); patches.PatchAll(typeof(Plugin).Assembly);
        // The scene hook stays subscribed for the whole application, so the director is created
        // once and told about every scene load.
        DroneNetwork.Initialize(); SceneManager.sceneLoaded += Loaded;
        Logger.LogInfo("Utility Drones loaded; three drone kits, no screen-text overlay.");
    }
    private static void Loaded(Scene scene, LoadSceneMode mode) {
        // The director is kept across scenes and created on the first load that finds none.
        if (DroneDirector.Instance == null) { var o = new GameObject("Utility Drone Director"); DontDestroyOnLoad(o); o.AddComponent<DroneDirector>(); }
        DroneDirector.Instance!.SceneChanged();
    }
    private void OnDestroy() => Log.LogInfo("Utility Drone loader component destroyed; application-lifetime hooks retained.");
}

public static class PairStore {
    public const string Key = "com.lorrato.repoutilitydrones.linkPairs.v1";
    public static Dictionary<string, int>? Data {
        get {
            if (StatsManager.instance == null) return null;
            var all = NativeAccess.Dictionaries(StatsManager.instance);
            // The pair table is created inside the game's saved stats dictionaries, so it is saved
            // and loaded with the run.
            if (!all.TryGetValue(Key, out var d)) { d = new(); all.Add(Key, d); }
            return d;
        }
    }
    public static void AwardPartner(StatsManager stats) {
        // Buying kit A also grants kit B, and a pending token is recorded for each side so the
        // next two drones that bind share that token.
        var data = Data ?? throw new InvalidOperationException("Stats not ready"); int token = DroneRules.NextToken(data); data.Add("pendingA/" + token, 1); data.Add("pendingB/" + token, 1); stats.ItemPurchase(DroneRules.LinkBName);
    }
    public static void Bind(UtilityDrone drone) {
        // Only the host binds, only link kinds are bound, nothing is bound in the shop, and drones
        // without an instance name are skipped.
        if (!NativeAccess.Host || !DroneRules.Link(drone.Kind) || SemiFunc.RunIsShop() || string.IsNullOrEmpty(drone.InstanceName)) return;
        if (Data is { } data) drone.PairToken = DroneRules.AssignPending(data, drone.InstanceName, drone.Kind == DroneKind.LinkA);
    }
    public static void Remove(string name) { if (NativeAccess.Host && DroneRules.NativeName(name)) Data?.Remove(name); }
    /// <summary>
    /// Pairs are cleared before a save loads, so the loaded stats replace them instead of being
    /// merged.
    /// </summary>
    public static void ClearForLoad() { Data?.Clear(); DroneDirector.Instance?.SceneChanged(); }
}
[HarmonyPatch(typeof(StatsManager), "Start")] internal static class PairDictionaryInit { private static void Postfix() => _ = PairStore.Data; }
[HarmonyPatch(typeof(StatsManager), "LoadGame")] internal static class PairLoad { private static void Prefix() { DroneAssets.TryRegister(); PairStore.ClearForLoad(); } }
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ItemPurchase))] internal static class LinkKitPurchase { private static void Postfix(StatsManager __instance,string itemName) { if (itemName == DroneRules.LinkAName && NativeAccess.Host && DroneAssets.Ready) PairStore.AwardPartner(__instance); } }
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ItemRemove))] internal static class PairLost { private static void Postfix(string instanceName) => PairStore.Remove(instanceName); }
