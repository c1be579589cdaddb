/*
 * Tests the Link drones. Buying LinkAName adds two owned instances whose pairing waits as pending
 * keys in PairStore. The pair binds to one token in the next level and survives a save and load.
 * Two paired drones hold a ConfigurableJoint cable that the director reels in and releases when
 * stretched too far. An unpaired drone tethers alone to a nearby partner. Each scenario reads
 * DroneDirector.Links and SoloLinks after enough EngineLoop frames for the director to build or
 * remove links. The token, pending-assignment, cable and reel rules of DroneRules are checked
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Lorrato.RepoUtilityDrones;
using UnityEngine;
using Xunit;

public class LinkTests
{
    /// <summary>
    /// Harmony reference to ItemAttributes.instanceName, the name that PairStore keys are matched
    /// against.
    /// </summary>
    static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName = AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");
    /// <summary>
    /// StatsManager's private table of tables. Its "item" table lists the owned item instances.
    /// </summary>
    static readonly AccessTools.FieldRef<StatsManager, SortedDictionary<string, Dictionary<string, int>>> Stats = AccessTools.FieldRefAccess<StatsManager, SortedDictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries");
    static DroneDirector Director => DroneDirector.Instance!;

    // Link A on x and Link B on y, named as owned instances already bound to one new token; then 0.2 s.
    internal static (UtilityDrone, UtilityDrone) Pair(Component x, Component y)
    {
        // NextToken issues the next token from the store's counter. A store with no counter gives
        // 1, then 2.
        int token = DroneRules.NextToken(PairStore.Data!);
        var drones = new[] { (DroneKind.LinkA, x, DroneRules.LinkAName), (DroneKind.LinkB, y, DroneRules.LinkBName) }.Select(p =>
        {
            var drone = Host.Drone(p.Item1, p.Item2.transform.position + Vector3.up);
            // The token is added to 900 to build the instance name, so token 1 gives
            // "<LinkAName>/901". This keeps the name in step with the PairStore entry below.
            InstanceName(drone.GetComponent<ItemAttributes>()) = p.Item3 + "/" + (900 + token);
            PairStore.Data![p.Item3 + "/" + (900 + token)] = token;
            Assert.True(drone.Drone.Attach(p.Item2));
            return drone;
        }).ToArray();
        // Waits 10 frames so that the director can build the cable between the two attached
        // drones.
        EngineLoop.Frames(10);
        return (drones[0], drones[1]);
    }

    [Fact]
    public void LinkKitBuysBothDronesThatBindOnePairSavedWithTheRun()
    {
        Host.Level(GameHost.ShopLevel);
        StatsManager stats = StatsManager.instance;
        Dictionary<string, int> owned = Stats(stats)["item"], pairs = PairStore.Data!;
        var before = owned.Keys.ToList();
        stats.ItemPurchase(DroneRules.LinkAName);
        // Sorting by ordinal order puts the A instance first. The check below requires exactly one
        // A and one B, each named "<name>/<serial>".
        string[] bought = owned.Keys.Except(before).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        try
        {
            Assert.Equal(new[] { DroneRules.LinkAName, DroneRules.LinkBName }, bought.Select(n => n.Substring(0, n.LastIndexOf('/'))));
            // The "__next" counter holds the token issued last, and the purchase leaves
            // "pendingA/<token>" and "pendingB/<token>" waiting for it.
            int token = pairs["__next"];
            Assert.True(pairs.ContainsKey("pendingA/" + token) && pairs.ContainsKey("pendingB/" + token));
            var inShop = Host.Drone(DroneKind.LinkA, Vector3.zero);
            InstanceName(inShop.GetComponent<ItemAttributes>()) = bought[0];
            EngineLoop.Frames(12);
            // In the shop level the drone does not claim the pending token: it keeps token 0 and
            // gets no entry under its name.
            Assert.Equal(0, inShop.PairToken);
            Assert.False(pairs.ContainsKey(bought[0]));

            Host.Level();
            EngineLoop.Frames(10);
            var a = UtilityDrone.Active.Single(d => d.InstanceName == bought[0]);
            var b = UtilityDrone.Active.Single(d => d.InstanceName == bought[1]);
            Assert.Equal((token, token), (a.PairToken, b.PairToken));
            // In a normal level both bought drones bind to the pending token, and both pending
            // keys are used up.
            Assert.False(pairs.ContainsKey("pendingA/" + token) || pairs.ContainsKey("pendingB/" + token));

            string run = "link-tests-" + Environment.ProcessId;
            stats.SaveGame(run);
            // These entries are tampered with after saving: a wrong token and a stray name.
            // Loading must restore the saved token and drop the stray entry.
            pairs[bought[0]] = token + 50; pairs[DroneRules.LinkAName + "/77"] = 5;
            stats.LoadGame(run);
            EngineLoop.Frames(12);
            Assert.Equal((token, token), (pairs[bought[0]], pairs[bought[1]]));
            Assert.False(pairs.ContainsKey(DroneRules.LinkAName + "/77"));
            Assert.Equal((token, token), (a.PairToken, b.PairToken));

            stats.ItemRemove(bought[0]);
            // Removing one instance drops only that instance's pair entry.
            Assert.Equal((false, true), (pairs.ContainsKey(bought[0]), pairs.ContainsKey(bought[1])));
        }
        finally { foreach (string name in bought) stats.ItemRemove(name); }
    }

    [Fact]
    public void PairedLinkDronesHoldAReelingCableThatReleasesWhenOverStretched()
    {
        Host.Level();
        var cart = GameHost.SpawnCart(Vector3.zero);
        var valuable = GameHost.SpawnValuable(new Vector3(3f, 0.3f, 0f), 100f);
        PhysGrabObject cartBody = cart.GetComponent<PhysGrabObject>(), load = valuable.GetComponent<PhysGrabObject>();
        var (a, b) = Pair(cart, valuable);
        int token = a.PairToken;
        var link = Assert.Single(Director.Links).Value;
        Assert.Empty(Director.SoloLinks);
        Assert.Equal((cart.gameObject, load.rb), (link.Joint.gameObject, link.Joint.connectedBody));
        // The drones are about 3 m apart, and the limit of 3.2 matches what CableLength gives for
        // a 3 m separation.
        Assert.Equal(3.2f, link.Joint.linearLimit.limit, 3);
        Assert.Equal((24, 24), (cartBody.rb.solverIterations, load.rb.solverIterations));
        var line = link.GetComponentInChildren<LineRenderer>();
        // The cable line has 9 points and takes its colour from the pair's token.
        Assert.Equal((true, 9, DroneVisuals.PairColor(token)), (line.enabled, line.positionCount, line.startColor));

        var player = GameHost.SpawnPlayer(new Vector3(0f, 0f, 6f));
        // Counts how far the cable reeled over the given frames. It also checks that the cable
        // never grows, shrinks by at most 0.03 per frame and stays at 0.9 m or more.
        float Run(int frames) // how much the cable reeled in; at most 0.03 a step, never below 0.9 m
        {
            float start = link.CableLength;
            for (int i = 0; i < frames; i++)
            {
                float was = link.CableLength; EngineLoop.Frame();
                Assert.InRange(was - link.CableLength, 0f, 0.0301f); Assert.InRange(link.CableLength, 0.8999f, 9f);
            }
            return start - link.CableLength;
        }
        load.GrabStarted(player);
        // Holding only the load reels the cable in, while holding both ends or neither end does
        // not. Holding only the cart reels it down to the 0.9 floor.
        Assert.True(Run(40) > 0.5f);
        cartBody.GrabStarted(player);
        Assert.Equal(0f, Run(20));
        load.GrabEnded(player); cartBody.GrabEnded(player);
        Assert.Equal(0f, Run(20));
        cartBody.GrabStarted(player);
        Run(120);
        Assert.Equal(0.9f, link.CableLength, 4);
        cartBody.GrabEnded(player);

        load.rb.linearVelocity = load.rb.angularVelocity = cartBody.rb.linearVelocity = cartBody.rb.angularVelocity = Vector3.zero;
        // Putting the load 3.5 m beyond the cable length breaks the joint in one frame. After that
        // the link stays registered with no joint for at least 25 frames, and both bodies go back
        // to 6 solver iterations.
        valuable.transform.position = a.Anchor + Vector3.right * (link.CableLength + 3.5f);
        EngineLoop.Frame();
        Assert.Null(link.Joint);
        EngineLoop.Frames(25);
        Assert.Equal((link, null), (Director.Links[token], link.Joint));
        Assert.Equal((6, 6), (cartBody.rb.solverIterations, load.rb.solverIterations));

        // Turning either drone off removes the link. Turning B on and attaching it again rebuilds
        // a link that has a joint.
        b.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(12);
        Assert.Empty(Director.Links);
        valuable.transform.position = new Vector3(3f, 0.3f, 0f);
        b.GetComponent<ItemToggle>().ToggleItem(true);
        EngineLoop.Frame();
        Assert.True(b.Drone.Attach(valuable));
        EngineLoop.Frames(12);
        Assert.NotNull(Assert.Single(Director.Links).Value.Joint);
        a.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(12);
        Assert.Empty(Director.Links);

        Host.Level();
        var (onEnemy, onLoad) = Pair(GameHost.SpawnEnemy(Vector3.zero, 1).GetComponentInChildren<EnemyRigidbody>(), GameHost.SpawnValuable(new Vector3(3f, 1f, 0f), 100f));
        Assert.NotNull(Assert.Single(Director.Links).Value.Joint);
        float enemyBattery = onEnemy.Battery.batteryLife, loadBattery = onLoad.Battery.batteryLife;
        EngineLoop.Frames(50);
        // Over 50 frames the drone on the enemy drains more than 0.5 battery beyond what its
        // partner on the load drains.
        Assert.True(enemyBattery - onEnemy.Battery.batteryLife > loadBattery - onLoad.Battery.batteryLife + 0.5f);

        Host.Level();
        // With LinkDistance set to 2, targets 3 m apart get no link.
        Plugin.LinkDistance.Value = 2f;
        Pair(GameHost.SpawnCart(Vector3.zero), GameHost.SpawnValuable(new Vector3(3f, 0.3f, 0f), 100f));
        Assert.Empty(Director.Links);
    }

    [Fact]
    public void AnUnpairedLinkDroneTethersToTheBestPartnerWithinFourMetres()
    {
        Host.Level();
        var valuable = GameHost.SpawnValuable(new Vector3(0f, 0.25f, 0f), 100f);
        var cart = GameHost.SpawnCart(new Vector3(3f, 0f, 0f));
        GameHost.SpawnValuable(new Vector3(1f, 0.25f, 0f), 50f);
        var drone = Host.Attached(DroneKind.LinkA, valuable);
        // Scoring picks the C.A.R.T. 3 m away over the valuable 1 m away.
        var solo = Assert.Single(Director.SoloLinks); // the C.A.R.T. 3 m away beats the valuable 1 m away
        Assert.Equal((drone.Id, cart.GetComponent<PhysGrabObject>(), true), (solo.Key, solo.Value.Partner, solo.Value.Joint != null));

        Host.Level(); // nothing within 4 m of the valuable; a drone on an enemy 2 m from the C.A.R.T.
        GameHost.SpawnCart(new Vector3(6f, 0f, 0f));
        Host.Attached(DroneKind.LinkA, GameHost.SpawnValuable(new Vector3(0f, 0.25f, 0f), 100f));
        // In this setup no solo link forms: the C.A.R.T. is 6 m from the valuable, and the second
        // drone is on an enemy near it.
        Host.Attached(DroneKind.LinkA, GameHost.SpawnEnemy(new Vector3(8f, -1f, 0f), 0).GetComponentInChildren<EnemyRigidbody>());
        EngineLoop.Frames(10);
        Assert.Empty(Director.SoloLinks);
    }

    /// <summary>
    /// Under AssignPending, a LinkA instance takes the lowest waiting "pendingA/&lt;n&gt;" token.
    /// The same name again gets the same token. Once no numeric key is left, the result is 0, and a
    /// non-Link name always gets 0. Keys it cannot parse and B keys are left in place.
    /// </summary>
    [Fact]
    public void PairTokensComeFromTheLowestWaitingSerialAndNeverWrap()
    {
        var store = new Dictionary<string, int> { ["pendingA/7"] = 1, ["pendingA/3"] = 1, ["pendingA/x"] = 1, ["pendingB/2"] = 1 };
        string a = DroneRules.LinkAName + "/";
        Assert.Equal(new[] { 3, 3, 7, 0, 0 }, new[] { a + 1, a + 1, a + 2, a + 3, "Item Flashlight/1" }.Select(n => DroneRules.AssignPending(store, n, true)));
        Assert.True(store.ContainsKey("pendingB/2") && store.ContainsKey("pendingA/x"));
        Assert.Equal((1, 2), (DroneRules.NextToken(store), DroneRules.NextToken(store)));
        // If the counter is at int.MaxValue or below zero, NextToken throws instead of wrapping.
        foreach (int next in new[] { int.MaxValue, -4 })
            Assert.Throws<InvalidOperationException>(() => DroneRules.NextToken(new() { ["__next"] = next }));
    }

    [Fact]
    public void CableAndReelLengthsStayWithinTheirBounds()
    {
        // CableLength(separation, maximum): 3 gives 3.2, 0 rises to 0.65, 20 is capped at the
        // maximum of 6, and NaN gives 12 when the maximum is 50. A maximum of 0.2 still gives 1.
        foreach (var (separation, maximum, length) in new[] { (3f, 6f, 3.2f), (0f, 6f, 0.65f), (20f, 6f, 6f), (float.NaN, 50f, 12f), (3f, 0.2f, 1f) })
            Assert.Equal(length, DroneRules.CableLength(separation, maximum), 4);
        // ReelLength moves from 3 to 2.925 over 1 s, stops at the 0.9 floor, and leaves a length
        // already below 0.9 (such as 0.7) unchanged.
        foreach (var (current, dt, length) in new[] { (3f, 1f, 2.925f), (0.92f, 0.02f, 0.9f), (0.7f, 0.02f, 0.7f) })
            Assert.Equal(length, DroneRules.ReelLength(current, 0.5f, dt, true, false), 4);
        // The length stays at 3 when the separation exceeds it, nobody holds the load, the target
        // is an enemy, dt is 0 or the separation is NaN.
        foreach (var (separation, dt, held, enemy) in new[] { (3.1f, 0.02f, true, false), (2f, 0.02f, false, false), (2f, 0.02f, true, true), (2f, 0f, true, false), (float.NaN, 0.02f, true, false) })
            Assert.Equal(3f, DroneRules.ReelLength(3f, separation, dt, held, enemy));
    }
}
