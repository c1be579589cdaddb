// Test helper: plays the host once per process (the game starts, a .cfg is written, the chainloader
// loads the plug-in), then each test loads a fresh level of its own.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Lorrato.RepoUtilityDrones;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static float BootDistance, BootNoise, BootStrength;
    public static int SceneChanges;
    static bool booted;

    public static void Boot()
    {
        if (booted) return;
        booted = true;
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "utility-drone-tests-" + Environment.ProcessId, "BepInEx");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"),
            "[Link]\nMaximumDistance = 7\n\n[Silencer]\nNoiseMultiplier = 0.1\n\n[Anchor]\nStrength = 1.5\n");
        new HarmonyLib.Harmony("tests").Patch(HarmonyLib.AccessTools.Method(typeof(DroneDirector), "SceneChanged"),
            postfix: new HarmonyLib.HarmonyMethod(typeof(Host), nameof(Counted)));
        GameHost.Start();
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        BootDistance = Plugin.LinkDistance.Value; BootNoise = Plugin.SilencerFactor.Value; BootStrength = Plugin.AnchorStrength.Value;
        GameHost.LoadLevel(GameHost.ShopLevel);
        EngineLoop.Frames(3);
    }
    static void Counted() => SceneChanges++;

    /// <summary>A fresh level with the default host settings; the director refreshes on the next frames.</summary>
    public static void Level(string name = "Level")
    {
        Boot();
        Plugin.LinkDistance.Value = 6f; Plugin.SilencerFactor.Value = 0.08f; Plugin.AnchorStrength.Value = 1f;
        GameHost.LoadLevel(name);
        EngineLoop.Frames(2);
    }

    /// <summary>A drone of the kind, spawned from its template, switched on by the player.</summary>
    public static UtilityDrone Drone(DroneKind kind, Vector3 at, PlayerAvatar owner = null)
    {
        var drone = UnityEngine.Object.Instantiate(DroneAssets.Templates[kind]).GetComponent<UtilityDrone>();
        drone.transform.position = at;
        drone.GetComponent<ItemToggle>().ToggleItem(true, owner != null ? owner.photonView.ViewID : -1);
        EngineLoop.Frame();
        return drone;
    }

    /// <summary>Switches the drone on (if needed) and attaches it the way the game's drone takes a target.</summary>
    public static UtilityDrone Attached(DroneKind kind, Component target, PlayerAvatar owner = null)
    {
        var drone = Drone(kind, target.transform.position + Vector3.up, owner);
        Xunit.Assert.True(drone.Drone.Attach(target), kind + " refused " + target.name);
        EngineLoop.Frames(12);
        return drone;
    }
}
