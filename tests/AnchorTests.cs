/*
 * Tests the Anchor drone on a simulated host, where DroneDirector applies its effects. On an
 * enemy, the drone slows the enemy's NavMeshAgent each frame, drags its body and costs extra
 * battery. On loose cargo, it braces the object with a ConfigurableJoint, damps spin while the
 * cargo is carried and lets go when the cargo is pulled too far. Each scenario starts with
 * Host.Level(), attaches drones with Host.Attached and moves time forward with EngineLoop frames,
 * so each check reads state only after the frames the director needs. The EnemySpeed rule and
 * AnchorEnemySlow's per-agent bookkeeping are also checked directly.
 */
using System.Linq;
using Lorrato.RepoUtilityDrones;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class AnchorTests
{
    /// <summary>
    /// The expected ring colours for each mode: Orange for Enemy, Blue for Braked and Teal for
    /// Gyro. The checks compare them exactly, so any palette change must be made here too.
    /// </summary>
    static readonly Color Orange = new Color(1, .46f, .22f, .86f), Blue = new Color(.22f, .82f, 1f, .88f), Teal = new Color(.45f, .96f, .82f, .68f);

    /// <summary>Reads the agent speed in Update after the plug-in's frame restore and before the enemy AI runs.</summary>
    [DefaultExecutionOrder(-5000)]
    class SpeedProbe : MonoBehaviour { public NavMeshAgent agent; public float seen; void Update() => seen = agent.speed; }

    static LineRenderer Ring(PhysGrabObject target) =>
        DroneDirector.Instance.Anchors[NativeAccess.Id(target)].GetComponentInChildren<LineRenderer>();
    static AnchorMode State(PhysGrabObject target) => DroneDirector.Instance.AnchorState(target);

    /// <summary>
    /// The enemy's base speed is 4. The agent shows 2 after the frame but 4 to the early probe,
    /// which means the director puts the game's speed back before other scripts update and cuts it
    /// again later in the frame.
    /// </summary>
    [Fact]
    public void AnchorOnAnEnemyCutsItsAgentSpeedEachFrameDragsAndDrains()
    {
        Host.Level();
        var enemy = GameHost.SpawnEnemy(new Vector3(0, 0, 0), 1);
        var agent = enemy.GetComponentInChildren<NavMeshAgent>();
        var body = enemy.GetComponentInChildren<EnemyRigidbody>().GetComponent<PhysGrabObject>();
        var probe = new GameObject("probe").AddComponent<SpeedProbe>(); probe.agent = agent;
        var drone = Host.Attached(DroneKind.Anchor, body);
        var idle = Host.Drone(DroneKind.Anchor, new Vector3(20, 1, 20));
        EngineLoop.Frame();
        Assert.Equal((2f, 4f), (agent.speed, probe.seen));
        Assert.Equal(AnchorMode.Enemy, State(body));
        Assert.True(Ring(body).enabled);
        Assert.Equal(Orange, Ring(body).startColor);
        // With drag, a velocity of 3 along x drops into the 2.5–2.7 range within one frame.
        body.rb.linearVelocity = new Vector3(3, 0, 0);
        // The idle drone measures the drain every drone pays anyway, so the difference between the
        // two drains is the anchor's own cost: 1.5 to 2.5 over 50 frames.
        float attached = drone.Battery.batteryLife, free = idle.Battery.batteryLife;
        EngineLoop.Frame();
        Assert.InRange(body.rb.linearVelocity.x, 2.5f, 2.7f);
        EngineLoop.Frames(49);
        Assert.InRange((attached - drone.Battery.batteryLife) - (free - idle.Battery.batteryLife), 1.5f, 2.5f);
        // At strength 2 the agent falls to 1, a quarter of 4, the same floor the clamp test
        // reaches. The 12 frames leave time for the new setting to take effect.
        Plugin.AnchorStrength.Value = 2f;
        EngineLoop.Frames(12);
        Assert.Equal((1f, 4f), (agent.speed, probe.seen));
        drone.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(2);
        Assert.Equal(4f, agent.speed);
        Assert.Equal(AnchorMode.Off, State(body));
    }

    /// <summary>
    /// Follows one valuable through Braked, Gyro, breakaway, re-brace and break on lift. Then it
    /// checks a brace against a C.A.R.T. and a door brace.
    /// </summary>
    [Fact]
    public void AnchorBrakesCargoOnSupportsGyrosWhenCarriedBreaksAwayAndBracesDoors()
    {
        Host.Level();
        GameHost.SpawnFloor(new Vector3(0, -0.5f, 0), new Vector3(20, 1, 20));
        var player = GameHost.SpawnPlayer(new Vector3(-5, 0, -5));
        var item = GameHost.SpawnValuable(new Vector3(0, 0.25f, 0), 100).GetComponent<PhysGrabObject>();
        Host.Attached(DroneKind.Anchor, item);
        var joint = item.GetComponent<ConfigurableJoint>();
        Assert.Equal(AnchorMode.Braked, State(item));
        // A braked item is held by a joint anchored at its own centre of mass. It connects to the
        // world (no connected body) at that same world point.
        Assert.Equal((item.rb.centerOfMass, item.rb.worldCenterOfMass, (Rigidbody)null), (joint.anchor, joint.connectedAnchor, joint.connectedBody));
        Assert.Equal(ConfigurableJointMotion.Limited, joint.xMotion);
        Assert.Equal(Blue, Ring(item).startColor);

        item.GrabStarted(player);
        item.rb.angularVelocity = new Vector3(0, 5, 0);
        EngineLoop.Frame();
        Assert.Equal(AnchorMode.Gyro, State(item));
        Assert.Null(item.GetComponent<ConfigurableJoint>());
        // While carried, the item has no joint, and an angular velocity of 5 is damped into
        // 3.6–3.9 in one frame.
        Assert.InRange(item.rb.angularVelocity.y, 3.6f, 3.9f);
        Assert.Equal(Teal, Ring(item).startColor);

        item.rb.angularVelocity = Vector3.zero;
        item.GrabEnded(player);
        EngineLoop.Frames(2);
        Assert.Equal(AnchorMode.Braked, State(item));
        // Shifting the item 1.5 m away from its brace point breaks the brace. Diagnostics then
        // record the break.
        item.rb.position += new Vector3(1.5f, 0, 0);
        EngineLoop.Frames(2);
        Assert.Equal(AnchorMode.Off, State(item));
        Assert.Null(item.GetComponent<ConfigurableJoint>());
        Assert.Contains("lastBreak=", DroneDirector.Instance.AnchorDiagnostics(item));
        // After a break the item stays Off for at least 40 more frames and is braced again within
        // the next 15.
        EngineLoop.Frames(40);
        Assert.Equal(AnchorMode.Off, State(item));
        EngineLoop.Frames(15);
        Assert.Equal(AnchorMode.Braked, State(item));

        item.GrabStarted(player);
        EngineLoop.Frame();
        // Lifting the item 3 m while it is held means it is not braced again when released.
        item.rb.position += new Vector3(0, 3, 0);
        EngineLoop.Frame();
        item.GrabEnded(player);
        EngineLoop.Frames(2);
        Assert.Equal(AnchorMode.Off, State(item));
        Assert.Null(item.GetComponent<ConfigurableJoint>());

        var cart = GameHost.SpawnCart(new Vector3(4, 0, 0));
        var cargo = GameHost.SpawnValuable(new Vector3(4, 0.85f, 0), 50).GetComponent<PhysGrabObject>();
        var cartDrone = Host.Attached(DroneKind.Anchor, cargo);
        Assert.Equal(AnchorMode.Braked, State(cargo));
        // Cargo resting in a cart is braced to the cart's rigidbody rather than to the world. Both
        // bodies run 24 solver iterations while the brace holds.
        Assert.Same(cart.GetComponent<Rigidbody>(), cargo.GetComponent<ConfigurableJoint>().connectedBody);
        Assert.Equal(24, cargo.rb.solverIterations);

        var door = GameHost.SpawnDoor(new Vector3(0, 1, 6), Quaternion.identity).GetComponent<PhysGrabObject>();
        Host.Attached(DroneKind.Anchor, door);
        var brace = door.GetComponent<ConfigurableJoint>();
        Assert.Equal(AnchorMode.Braked, State(door));
        // A door brace allows 0.03 of linear play and has neither a spring nor a slerp drive.
        Assert.Equal((.03f, 0f, 0f), (brace.linearLimit.limit, brace.linearLimitSpring.spring, brace.slerpDrive.positionSpring));

        cartDrone.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(2);
        Assert.Null(cargo.GetComponent<ConfigurableJoint>());
        // Turning the drone off removes the joint and sets the solver iterations back to 6
        // position and 1 velocity.
        Assert.Equal((6, 1), (cargo.rb.solverIterations, cargo.rb.solverVelocityIterations));
        Assert.Equal(AnchorMode.Off, State(cargo));
    }

    /// <summary>
    /// EnemySpeed(base, strength): strength 0.1 gives 85% of 4 (3.4), strength 1 halves it, a NaN
    /// strength acts as 1, and strength 9 is clamped to a quarter. A base of 0 or below, or NaN,
    /// comes back unchanged.
    /// </summary>
    [Fact]
    public void EnemySpeedIsClampedToAQuarterThroughEightyFivePercent()
    {
        Assert.Equal(3.4f, DroneRules.EnemySpeed(4f, 0.1f), 4);
        Assert.Equal(2f, DroneRules.EnemySpeed(4f, 1f), 4);
        Assert.Equal(2f, DroneRules.EnemySpeed(4f, float.NaN), 4);
        Assert.Equal(1f, DroneRules.EnemySpeed(4f, 9f), 4);
        Assert.Equal((0f, -1f), (DroneRules.EnemySpeed(0f, 1f), DroneRules.EnemySpeed(-1f, 1f)));
        Assert.True(float.IsNaN(DroneRules.EnemySpeed(float.NaN, 1f)));
    }

    /// <summary>
    /// Two anchors on one enemy slow it only once: the speed is 2 rather than 1, and Count is 1.
    /// </summary>
    [Fact]
    public void EnemySlowKeepsSpeedsTheGameSetsAndAppliesOncePerAgent()
    {
        Host.Level();
        var enemy = GameHost.SpawnEnemy(Vector3.zero, 0);
        var agent = enemy.GetComponentInChildren<NavMeshAgent>();
        var body = enemy.GetComponentInChildren<EnemyRigidbody>().GetComponent<PhysGrabObject>();
        Host.Attached(DroneKind.Anchor, body);
        Host.Attached(DroneKind.Anchor, body);
        Assert.Equal((2f, 1), (agent.speed, AnchorEnemySlow.Count));
        // The game sets 3 during the frame. BeginFrame keeps that value and clears the
        // bookkeeping. A speed of 0 is left alone by Apply and is not counted.
        agent.speed = 3f;
        AnchorEnemySlow.BeginFrame();
        Assert.Equal((3f, 0), (agent.speed, AnchorEnemySlow.Count));
        agent.speed = 0f;
        AnchorEnemySlow.Apply(1f);
        Assert.Equal((0f, 0), (agent.speed, AnchorEnemySlow.Count));
    }
}
