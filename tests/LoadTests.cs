/*
 * Tests, run against a simulated game host, that booting loads the plug-in with its config values,
 * Harmony patches, network events and a single director. They also check that loading the shop
 * registers one item and one template per drone kind with fixed kit prices and recovers from a
 * lost template, that item names follow the locale code, and that powered drones float with drag.
 * Each test sets up a level through Host first, and any test that changes shared state (locale,
 * console output, templates) puts it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Lorrato.RepoUtilityDrones;
using UnityEngine;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// Boot must run first: the tuple check reads the config values it records (distance 7, noise
    /// 0.1, strength 1.5), and only methods whose Harmony owners include the plug-in's Guid go into
    /// the patched set.
    /// </summary>
    [Fact]
    public void ChainloaderLoadsThePluginWithItsConfigPatchesEventsAndDirector()
    {
        Host.Boot();
        Assert.Equal((7f, 0.1f, 1.5f), (Host.BootDistance, Host.BootNoise, Host.BootStrength));
        // Names are keyed as DeclaringType.Name plus method name, so overloads collapse into one
        // entry and each target needs at least one patched overload.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
            .Select(m => m.DeclaringType!.Name + "." + m.Name).ToHashSet();
        foreach (var target in new[] { "Resources.Load", "StatsManager.LoadItemsFromFolder", "ItemManager.ItemsInitialize",
            "ShopManager.GetAllItemsFromStatsManager", "ItemManager.GetPurchasedItems", "ItemAttributes.RefreshLocalizations",
            "ItemAttributes.StartSetup", "StatsManager.Start", "StatsManager.LoadGame", "StatsManager.ItemPurchase",
            "StatsManager.ItemRemove", "PlayerCollisionGrounded.GroundedCheck", "RoundDirector.HaulCheck",
            "ExtractionPoint.DestroyAllPhysObjectsInHaulList", "EnemyDirector.SetInvestigate", "Sound.Play", "Sound.PlayLoop" })
            Assert.Contains(target, patched);
        // Reflection reads DroneNetwork's private static request and state fields; a null value
        // means that networked event was not created during boot.
        foreach (var name in new[] { "request", "state" })
            Assert.NotNull(typeof(DroneNetwork).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
        var director = DroneDirector.Instance;
        Assert.NotNull(director);
        // Loading a level must raise the scene-change counter by exactly one and keep the same
        // DroneDirector instance, so the director outlives scene loads.
        int before = Host.SceneChanges;
        Host.Level();
        Assert.Same(director, DroneDirector.Instance);
        Assert.Equal(before + 1, Host.SceneChanges);
    }

    [Fact]
    public void CatalogClonesSixTemplatesAndStocksFiveKits()
    {
        // The shop level builds the catalogue; Status is passed as the failure message so a failed
        // load shows its reason.
        Host.Level(GameHost.ShopLevel);
        Assert.True(DroneAssets.Ready, DroneAssets.Status);
        var templates = DroneAssets.Templates.Values.ToList();
        // For every DroneKind, the registered item, its template and the item dictionary entry
        // must agree: the template is not in Active, has no zero-gravity component, has exactly
        // one targeting condition and a 128 by 128 icon, and Resources.Load on the item's prefab
        // path returns that same template object.
        foreach (DroneKind kind in Enum.GetValues(typeof(DroneKind)))
        {
            Item item = DroneAssets.Registered[kind];
            GameObject template = DroneAssets.Templates[kind];
            Assert.Same(item, StatsManager.instance.itemDictionary[item.name]);
            Assert.Equal(kind, template.GetComponent<UtilityDrone>().Kind);
            Assert.DoesNotContain(template.GetComponent<UtilityDrone>(), UtilityDrone.Active);
            Assert.Null(template.GetComponent<ItemDroneZeroGravity>());
            Assert.Single(template.GetComponents<ITargetingCondition>());
            Texture2D icon = template.GetComponent<ItemDrone>().droneIcon;
            Assert.Equal((128, 128), (icon.width, icon.height));
            Assert.Equal(DroneAssets.Color(kind), item.colorPreset.colorMain);
            Assert.Same(template, Resources.Load<GameObject>(item.prefab.ResourcePath));
        }
        ShopManager.instance.GetAllItemsFromStatsManager();
        // Six kinds but five kits are expected, with prices read from valueMax as int; LinkB has
        // no kit of its own, matching the Link A item's name as a set of A and B.
        var kits = ShopManager.instance.shopItems.Where(i => i.name.StartsWith("Item Utility")).ToDictionary(i => i.name, i => (int)i.value.valueMax);
        Assert.Equal(new Dictionary<string, int> { ["Item Utility Link A"] = 3000, ["Item Utility GhostValue"] = 2000,
            ["Item Utility Silencer"] = 2500, ["Item Utility Anchor"] = 3200, ["Item Utility Escort"] = 6000 }, kits);
        // A template gone missing is cloned again; when that registration fails, it is logged and the shop still fills.
        DroneAssets.Templates.Remove(DroneKind.Escort, out var escort);
        ShopManager.instance.shopItems.Clear();
        var console = Console.Out; var log = new System.IO.StringWriter();
        try { Console.SetOut(log); ShopManager.instance.GetAllItemsFromStatsManager(); }
        finally { Console.SetOut(console); DroneAssets.Templates[DroneKind.Escort] = escort!; }
        Assert.Contains("Drone registration failed", log.ToString());
        // Despite the failed registration all five kits must appear, and reloading the shop must
        // leave the template list identical in order and identity to the saved one; Unity's
        // overloaded != null also rejects destroyed templates.
        Assert.Equal(5, ShopManager.instance.shopItems.Count(i => i.name.StartsWith("Item Utility")));
        Host.Level(GameHost.ShopLevel);
        Assert.Equal(templates, DroneAssets.Templates.Values.ToList());
        Assert.All(templates, t => Assert.True(t != null));
    }

    [Fact]
    public void NamesAndDescriptionsFollowTheLanguageCode()
    {
        Host.Level();
        // FieldRefAccess reads the private itemName field directly, so the check sees the stored
        // name.
        var field = AccessTools.FieldRefAccess<ItemAttributes, string>("itemName");
        try
        {
            // With ja set before spawning, the drone takes its Japanese name at setup and
            // RefreshLocalizations keeps it; switching to en and refreshing must replace it, and
            // the finally resets the locale and forces a refresh so the registered items return to
            // English.
            SemiFunc.localeCode = "ja";
            var drone = Host.Drone(DroneKind.GhostValue, Vector3.zero);
            var attributes = drone.GetComponent<ItemAttributes>();
            Assert.Equal("ゴーストドローン", field(attributes));
            Assert.StartsWith("プレイヤーに付けると", DroneAssets.Registered[DroneKind.GhostValue].description);
            attributes.RefreshLocalizations();
            Assert.Equal("ゴーストドローン", field(attributes));
            SemiFunc.localeCode = "en";
            attributes.RefreshLocalizations();
            Assert.Equal("Ghost Drone", field(attributes));
            Assert.Equal("Link Drone Set (A + B)", DroneAssets.Registered[DroneKind.LinkA].itemName);
        }
        finally { SemiFunc.localeCode = "en"; DroneAssets.RefreshLocalization(true); }
    }

    [Fact]
    public void HostKeepsPoweredDronesInZeroGravityWithDrag()
    {
        // One frame after spawning, the Silencer must be powered with a running zero-gravity timer
        // and drag overrides of 1 and 10; ten frames after toggling it off the timer must be
        // exactly zero.
        Host.Level();
        var drone = Host.Drone(DroneKind.Silencer, new Vector3(0f, 1f, 0f));
        EngineLoop.Frame();
        Assert.True(drone.Powered);
        Assert.True(drone.Physics.zeroGravityTimer > 0f);
        Assert.Equal((1f, 10f), (drone.Physics.dragOverride, drone.Physics.angularDragOverride));
        drone.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(10);
        Assert.Equal(0f, drone.Physics.zeroGravityTimer);
    }
}
