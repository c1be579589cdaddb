/*
 * Tests the GhostValue drone. On a valuable, it turns off collisions between the valuable and
 * player colliders, swaps in a translucent material, keeps the valuable out of the extraction haul
 * and leaves out the valuable when it finds ground under a player's feet. It puts everything back
 * only once no player overlaps the valuable. On a player, it holds the player's enemy vision
 * freeze timer up and costs battery every host frame. Each check reads collision and haul state
 * after a set number of EngineLoop frames, because GhostPhase updates the ignored collider pairs
 * over several frames rather than at once.
 */
using System.Linq;
using HarmonyLib;
using Lorrato.RepoUtilityDrones;
using UnityEngine;
using Xunit;

public class GhostTests
{
    /// <summary>
    /// A Harmony field reference to PlayerAvatar's private enemyVisionFreezeTimer, so the test can
    /// read the timer directly.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerAvatar, float> Freeze = AccessTools.FieldRefAccess<PlayerAvatar, float>("enemyVisionFreezeTimer");

    static Collider[] Solid(Component c) => c.GetComponentsInChildren<Collider>().Where(x => !x.isTrigger).ToArray();
    /// <summary>
    /// Returns true only when every pair of non-trigger colliders, one from each object, has the
    /// given ignore state.
    /// </summary>
    static bool AllIgnored(Component cargo, Component player, bool ignored) =>
        Solid(cargo).All(a => Solid(player).All(b => Physics.GetIgnoreCollision(a, b) == ignored));
    /// <summary>
    /// Moves the object and then runs 6 frames, so that phasing can catch up with the new position.
    /// </summary>
    static void Move(Component c, Vector3 at) { c.transform.position = at; EngineLoop.Frames(6); }

    [Fact]
    public void GhostedValuableLetsPlayersThroughTurnsTranslucentAndStaysOutOfTheHaulUntilSwitchedOff()
    {
        Host.Level();
        GameHost.SpawnFloor(new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        ExtractionPoint point = GameHost.SpawnExtractionPoint(new Vector3(6f, 0f, 0f), true);
        ValuableObject other = GameHost.SpawnValuable(new Vector3(6f, 0.25f, 1f), 300f);
        ValuableObject ghost = GameHost.SpawnValuable(new Vector3(0f, 0.25f, 0f), 1000f);
        PlayerAvatar player = GameHost.SpawnPlayer(new Vector3(0f, 0.5f, 0f));
        var grounded = player.GetComponentInChildren<PlayerCollisionGrounded>();
        MeshRenderer mesh = ghost.GetComponentInChildren<MeshRenderer>();
        Material original = mesh.sharedMaterial;
        EngineLoop.Frames(2);
        Assert.True(grounded.Grounded);
        // The player starts standing on the valuable. Once the ghost attaches, the two no longer
        // collide and the player is no longer grounded.
        UtilityDrone drone = Host.Attached(DroneKind.GhostValue, ghost, player);

        Assert.True(drone.Attached);
        Assert.True(AllIgnored(ghost, player, true));
        Assert.False(grounded.Grounded);
        Move(player, new Vector3(0f, 0f, 0f)); // walks down into it, onto the floor
        Assert.True(grounded.Grounded);
        Material ghosted = mesh.sharedMaterial;
        Assert.StartsWith("Utility Ghost ", ghosted.name);
        // The swapped material has alpha 0.38 and render queue 3000, which is Unity's transparent
        // queue.
        Assert.Equal((0.38f, 3000), (ghosted.color.a, ghosted.renderQueue));

        ghost.transform.position = new Vector3(6f, 0.25f, -1f);
        Move(player, new Vector3(6f, 0f, -1f));
        RoundDirector round = RoundDirector.instance;
        // Inside the extraction area, only the 300 valuable is counted: both the haul and its
        // maximum leave out the ghosted 1000 one, and destroying the haul spares the ghosted
        // valuable.
        Assert.Equal(new[] { other.gameObject }, round.dollarHaulList);
        Assert.Equal((300, 300), (Traverse.Create(round).Field<int>("currentHaul").Value, Traverse.Create(round).Field<int>("currentHaulMax").Value));
        point.DestroyAllPhysObjectsInHaulList();
        EngineLoop.Frame();
        Assert.True(other == null);
        Assert.True(ghost != null);

        drone.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(12);
        // The pairs stay ignored after the drone is turned off, because the player is still inside
        // the valuable. The material and the haul are restored anyway.
        Assert.True(AllIgnored(ghost, player, true)); // still overlapping the player
        Assert.Same(original, mesh.sharedMaterial);
        Assert.Equal(new[] { ghost.gameObject }, round.dollarHaulList);
        Assert.Equal(1000, Traverse.Create(round).Field<int>("currentHaul").Value);
        Move(player, new Vector3(2f, 0f, 0f));
        Assert.True(AllIgnored(ghost, player, false));
        // Once the player walks 2 m away, collisions come back and GhostPhase no longer tracks any
        // collider pair.
        Assert.Equal(0, GhostPhase.OwnedCollisionPairs);
    }

    [Fact]
    public void GhostOnAPlayerHoldsEnemyVisionFreezeAndDrainsBatteryEachHostFrame()
    {
        Host.Level();
        PlayerAvatar player = GameHost.SpawnPlayer(Vector3.zero);
        UtilityDrone drone = Host.Attached(DroneKind.GhostValue, player, player);
        Assert.True(drone.Attached);
        Assert.Same(player, drone.PlayerTarget);
        // The drone's own drain for one frame is its drain rate times 0.02. While cloaking, each
        // frame costs exactly 1 more than that.
        float native = drone.Drone.batteryDrainPreset.batteryDrainRate * 0.02f, battery;
        for (int i = 0; i < 5; i++)
        {
            battery = drone.Battery.batteryLife;
            EngineLoop.Frame();
            Assert.True(Freeze(player) >= GhostCloak.Hold);
            Assert.Equal(1f + native, battery - drone.Battery.batteryLife, 3);
        }

        // While the player is disabled, the freeze timer reaches 0 within 16 frames and only the
        // drone's own drain is charged. The cloak resumes in the first frame after the player is
        // enabled again.
        player.DisabledSet(true);
        EngineLoop.Frames(16);
        Assert.Equal(0f, Freeze(player));
        battery = drone.Battery.batteryLife;
        EngineLoop.Frame();
        Assert.Equal(native, battery - drone.Battery.batteryLife, 3);

        player.DisabledSet(false);
        EngineLoop.Frame();
        Assert.True(Freeze(player) >= GhostCloak.Hold);
        drone.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(16);
        Assert.Equal(0f, Freeze(player));
    }

    /// <summary>
    /// Covers a player who spawns after the drone attaches, a pair the game ignored itself, the
    /// ground filter, and restoring collisions only once each player is clear.
    /// </summary>
    [Fact] // Ghost on a valuable: late players, native pairs kept, ground filter, restore only once clear
    public void PhaseCoversLatePlayersKeepsNativePairsAndFiltersGroundUntilThePlayerIsClear()
    {
        Host.Level();
        GameHost.SpawnFloor(new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        ValuableObject ghost = GameHost.SpawnValuable(new Vector3(0f, 0.25f, 0f), 1000f);
        GameHost.SpawnValuable(new Vector3(0.6f, 0.25f, 0f), 200f);
        PlayerAvatar player = GameHost.SpawnPlayer(Vector3.zero);
        Collider cargo = Solid(ghost)[0], pusher = player.playerPhysPusher.GetComponent<Collider>();
        // This pair is ignored before the drone attaches. Restoring collisions must keep it
        // ignored, because the drone did not set it.
        Physics.IgnoreCollision(cargo, pusher, true); // a pair the game set itself
        UtilityDrone drone = Host.Attached(DroneKind.GhostValue, ghost, player);
        PlayerAvatar late = GameHost.SpawnPlayer(new Vector3(0f, 0f, 0.1f), false);
        EngineLoop.Frames(6);
        Assert.True(AllIgnored(ghost, late, true));

        Vector3 feet = new Vector3(0.3f, 0.1f, 0f);
        // A raw physics sphere at the player's feet overlaps the ghosted cargo. GroundOverlap
        // gives the same hits without the cargo, and away from the cargo it matches the raw result
        // exactly.
        Collider[] raw = Physics.OverlapSphere(feet, 0.4f, ~0, QueryTriggerInteraction.Ignore);
        Assert.Contains(cargo, raw);
        Assert.Equal(raw.Where(c => c != cargo), GhostPhase.GroundOverlap(feet, 0.4f, ~0, QueryTriggerInteraction.Ignore));
        Vector3 away = new Vector3(3f, 0.1f, 0f);
        Assert.Equal(Physics.OverlapSphere(away, 0.4f, ~0, QueryTriggerInteraction.Ignore), GhostPhase.GroundOverlap(away, 0.4f, ~0, QueryTriggerInteraction.Ignore));

        drone.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(12);
        Assert.False(DroneDirector.AnyGhostActive);
        // With no ghost active, the cargo is still filtered out of ground checks, because the
        // local player still overlaps it.
        Assert.DoesNotContain(cargo, GhostPhase.GroundOverlap(feet, 0.4f, ~0, QueryTriggerInteraction.Ignore)); // still phased with the local player
        Move(late, new Vector3(4f, 0f, 0f));
        Assert.True(AllIgnored(ghost, late, false));
        // Moving the late player away restores only that player's pairs. The local player, still
        // overlapping, stays phased.
        Assert.True(Physics.GetIgnoreCollision(cargo, player.GetComponent<Collider>()));
        Move(player, new Vector3(-3f, 0f, 0f));
        Assert.True(Physics.GetIgnoreCollision(cargo, pusher));
        Assert.False(Physics.GetIgnoreCollision(cargo, player.GetComponent<Collider>()));
        Assert.Contains(cargo, GhostPhase.GroundOverlap(feet, 0.4f, ~0, QueryTriggerInteraction.Ignore));
        // Clears the ignored pair this test set itself.
        Physics.IgnoreCollision(cargo, pusher, false);
    }
}
