/*
 * xUnit tests that drive an escort drone through simulated frames and check where it takes its
 * valuable, which phase its controller state reports, and what the drone does afterwards. Each
 * test calls Host.Level() for a fresh level, spawns players, points, doors and valuables through
 * GameHost, and attaches the drone with Host.Attached. The field refs let a test rewrite the
 * round's current point and each point's state in the middle of a run, and Until polls a condition
 * while stepping the engine.
 */
using System;
using HarmonyLib;
using Lorrato.RepoUtilityDrones;
using UnityEngine;
using Xunit;

public class EscortTests
{
    /// <summary>
    /// These write the non-public current point and point state directly, so a test can make a
    /// point usable or unusable between steps without running the game's extraction flow.
    /// </summary>
    static readonly AccessTools.FieldRef<RoundDirector, ExtractionPoint> Current =
        AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent");
    static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointState =
        AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");

    // Advances in 0.02 s steps (running each first, if given) until done() holds or the time runs out.
    static bool Until(Func<bool> done, float seconds, Action each = null)
    {
        // done() is checked before every step, so a condition that already holds costs no
        // simulated time; a 12 s limit allows about 600 steps of 0.02 s.
        for (float t = 0f; t < seconds; t += 0.02f) { if (done()) return true; each?.Invoke(); EngineLoop.RunFor(0.02f); }
        // A last check after the loop lets a condition first met on the final step still count.
        return done();
    }

    /// <summary>
    /// Drops height so distances are measured on the floor: the cargo sits about 0.7 m up while the
    /// point sits at y 0.
    /// </summary>
    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    [Fact]
    public void EscortCarriesValuableThroughADoorToTheActivePointThenReturnsToItsOwnerAndSwitchesOff()
    {
        Host.Level();
        PlayerAvatar owner = GameHost.SpawnPlayer(new Vector3(-2f, 0f, 0f));
        ExtractionPoint point = GameHost.SpawnExtractionPoint(new Vector3(10f, 0f, 0f), true);
        // The door stands at x 5 on the straight line from the valuable at x 0 to the point at x
        // 10, so the cargo must pass through it.
        PhysGrabHinge door = GameHost.SpawnDoor(new Vector3(5f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f));
        HingeJoint hinge = door.GetComponent<HingeJoint>();
        ValuableObject valuable = GameHost.SpawnValuable(new Vector3(0f, 0.7f, 0f), 500f);
        Rigidbody cargo = valuable.GetComponent<Rigidbody>();
        UtilityDrone drone = Host.Attached(DroneKind.Escort, valuable, owner);
        var state = EscortController.States[drone];

        // The door across the way is open past 70 degrees before the valuable reaches it.
        Assert.True(Until(() => cargo.worldCenterOfMass.x >= 4.8f, 20f), "cargo never reached the door: " + cargo.worldCenterOfMass);
        // The absolute angle is used because the door may swing open either way.
        Assert.True(Mathf.Abs(EscortController.DoorAngle(door, hinge)) > 70f, "door angle " + EscortController.DoorAngle(door, hinge));
        Assert.Equal(1, EscortController.DoorsOpened(drone));

        Assert.True(Until(() => state.Phase != EscortController.Phase.Carrying, 20f), "cargo stalled at " + cargo.worldCenterOfMass);
        Assert.Equal(EscortController.Phase.Returning, state.Phase);
        Assert.True(Flat(cargo.worldCenterOfMass - point.transform.position).magnitude <= 0.9f, "released at " + cargo.worldCenterOfMass);
        // A short extra run gives the drone time to let go after the phase change.
        EngineLoop.RunFor(0.1f);
        Assert.False(drone.Attached);
        Assert.Null(drone.Target);

        ItemToggle toggle = drone.GetComponent<ItemToggle>();
        // The drone starts more than 8 m from the owner, so being within 2.5 m later proves it
        // flew back.
        Assert.True(Vector3.Distance(drone.Physics.rb.worldCenterOfMass, owner.PlayerVisionTarget.VisionTransform.position) > 8f);
        Assert.True(Until(() => !toggle.toggleState, 30f), "drone still on at " + drone.Physics.rb.worldCenterOfMass);
        Assert.True(Vector3.Distance(drone.Physics.rb.worldCenterOfMass, owner.PlayerVisionTarget.VisionTransform.position) <= 2.5f);
    }

    [Fact]
    public void GoalIsTheCurrentPointElseTheNearestUsableElseTheValuableWaits()
    {
        Host.Level();
        ExtractionPoint current = GameHost.SpawnExtractionPoint(new Vector3(0f, 0f, 8f), true);
        ExtractionPoint near = GameHost.SpawnExtractionPoint(new Vector3(-5f, 0f, 0f), false);
        ExtractionPoint far = GameHost.SpawnExtractionPoint(new Vector3(0f, 0f, -9f), false);
        ExtractionPoint done = GameHost.SpawnExtractionPoint(new Vector3(3f, 0f, 0f), false);
        // With current and done Complete and near and far Extracting, no point is usable, so the
        // done point at 3 m, the closest of all, is never chosen.
        PointState(current) = PointState(done) = ExtractionPoint.State.Complete;
        PointState(near) = PointState(far) = ExtractionPoint.State.Extracting;
        ValuableObject valuable = GameHost.SpawnValuable(new Vector3(0f, 0.7f, 0f), 300f);
        Rigidbody cargo = valuable.GetComponent<Rigidbody>();
        var state = EscortController.States[Host.Attached(DroneKind.Escort, valuable)];

        // No usable point: the valuable waits where it is and the escort does not give up.
        EngineLoop.RunFor(20f);
        Assert.False(state.HasGoal);
        Assert.Equal(EscortController.Phase.Carrying, state.Phase);
        Assert.True(Flat(cargo.worldCenterOfMass).magnitude < 0.05f, "moved to " + cargo.worldCenterOfMass);

        // The current point is unusable: the nearest usable one wins over a farther one.
        PointState(near) = PointState(far) = ExtractionPoint.State.Idle;
        // near is 5 m away and far is 9 m away, so near should win; the cargo's x dropping below
        // -0.5 shows it is being carried toward near.
        EngineLoop.RunFor(1.5f);
        Assert.Equal(near.transform.position, state.Goal);
        Assert.True(cargo.worldCenterOfMass.x < -0.5f, "cargo at " + cargo.worldCenterOfMass);

        // A usable current point wins even over a nearer one.
        PointState(current) = ExtractionPoint.State.Active;
        // current is 8 m away, farther than near, yet it should become the goal once it is Active.
        EngineLoop.RunFor(1.2f);
        Assert.Equal(current.transform.position, state.Goal);

        // No current point at all: back to the nearest usable one.
        Current(RoundDirector.instance) = null;
        EngineLoop.RunFor(1.2f);
        Assert.Equal(near.transform.position, state.Goal);
    }

    [Fact]
    public void GrabPausesTheEscortAndALongStallGivesUpUntilAPlayerGrabs()
    {
        Host.Level();
        PlayerAvatar player = GameHost.SpawnPlayer(new Vector3(0f, 0f, -3f));
        GameHost.SpawnExtractionPoint(new Vector3(10f, 0f, 0f), true);
        ValuableObject valuable = GameHost.SpawnValuable(new Vector3(0f, 0.7f, 0f), 300f);
        PhysGrabObject grab = valuable.GetComponent<PhysGrabObject>();
        Rigidbody cargo = grab.rb;
        var state = EscortController.States[Host.Attached(DroneKind.Escort, valuable)];
        // One second lets the escort get under way before the grab.
        EngineLoop.RunFor(1f);

        // Held by a player: no escort force, and the time held never counts toward giving up.
        grab.GrabStarted(player);
        // Velocity is cleared so motion left over from before the grab is not mistaken for
        // movement while held.
        cargo.linearVelocity = Vector3.zero;
        Vector3 held = cargo.worldCenterOfMass;
        EngineLoop.RunFor(20f);
        Assert.True(state.Paused);
        Assert.Equal(EscortController.Phase.Carrying, state.Phase);
        Assert.True((cargo.worldCenterOfMass - held).magnitude < 0.05f, "moved while held to " + cargo.worldCenterOfMass);
        grab.GrabEnded(player);
        EngineLoop.RunFor(1.5f);
        Assert.False(state.Paused);
        Assert.True(cargo.worldCenterOfMass.x > held.x + 1f, "did not go on: " + cargo.worldCenterOfMass);

        // Held in place (as by an obstacle): it gives up after the counted stall, not before 12 s.
        Vector3 stop = cargo.worldCenterOfMass;
        // Resetting position and velocity every step stands in for an obstacle that stops the
        // cargo.
        Action hold = () => { cargo.transform.position = stop; cargo.linearVelocity = Vector3.zero; };
        // Giving up must not happen within 12 s, but must happen within the next 15 s.
        Assert.False(Until(() => state.Phase == EscortController.Phase.GaveUp, 12f, hold));
        Assert.True(Until(() => state.Phase == EscortController.Phase.GaveUp, 15f, hold), "never gave up");
        hold();
        // Once it has given up, three more seconds must pass with no escort force moving the
        // cargo.
        EngineLoop.RunFor(3f);
        Assert.Equal(EscortController.Phase.GaveUp, state.Phase);
        Assert.True((cargo.worldCenterOfMass - stop).magnitude < 0.05f);

        // A player's grab starts it again, and let go it carries on toward the point.
        grab.GrabStarted(player);
        EngineLoop.RunFor(0.1f);
        Assert.Equal(EscortController.Phase.Carrying, state.Phase);
        grab.GrabEnded(player);
        EngineLoop.RunFor(1.5f);
        Assert.True(cargo.worldCenterOfMass.x > stop.x + 1f, "did not restart: " + cargo.worldCenterOfMass);
    }
}
