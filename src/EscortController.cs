/*
 * Hauls a valuable to an extraction point with an escort drone and then flies the drone back to
 * its owner. It runs only on the host, once per physics step. Step gives each newly attached
 * escort drone its own State and sends it to StepCarry or StepReturn each tick. Both phases share
 * four helpers: Plan refreshes navmesh corners about once a second, Fly steers toward the current
 * corner with velocity changes, OpenDoor can take over a step to swing a hinged door, and Progress
 * tracks stalls. Carrying ends by releasing the magnet and switching to Returning, and Returning
 * ends in Finish.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.RepoUtilityDrones;

public static partial class EscortController
{
    /// <summary>
    /// Carrying moves the cargo, and Returning flies the empty drone home. GaveUp does nothing
    /// until a player grabs the cargo or the state is dropped.
    /// </summary>
    public enum Phase { Carrying, Returning, GaveUp }
    /// <summary>
    /// Holds the mutable escort record for one drone. Fields ending in Time, Until or NextPath hold
    /// Time.time moments or seconds accumulated from fixedDeltaTime.
    /// </summary>
    public sealed class State
    {
        public UtilityDrone Drone;
        public Phase Phase;
        public PhysGrabObject Cargo;
        /// <summary>
        /// Indexes into Corners and points at the corner currently steered toward. Readers clamp it
        /// with Mathf.Min, so an index past the end means the last corner.
        /// </summary>
        public int Corner;
        /// <summary>
        /// Goal is the extraction point while carrying and the owner's position while returning.
        /// LastProgress is the last position counted as real movement.
        /// </summary>
        public Vector3 Goal, LastProgress;
        /// <summary>
        /// Setting NextPath to 0 forces a replan on the next step. Stuck counts seconds without 0.3
        /// m of movement. StuckTotal grows only after the first stalled second. ReturnTime measures
        /// time since release.
        /// </summary>
        public float NextPath, Stuck, StuckTotal, ReturnTime;
        /// <summary>
        /// When Paused is true, a player is holding the cargo, so no forces are applied.
        /// </summary>
        public bool HasGoal, Paused;
        public readonly List<Vector3> Corners = new List<Vector3>();
        public PhysGrabHinge Door;
        /// <summary>
        /// DoorStartAngle is the hinge angle when the door was chosen. DoorSign is +1 or -1 and
        /// sets the spin direction.
        /// </summary>
        public float DoorTime, DoorStartAngle;
        public int DoorSign, DoorsOpened;
        /// <summary>
        /// Set once a push has failed to move the door. It keeps the sign from flipping back.
        /// </summary>
        public bool DoorPull;
        public readonly Dictionary<PhysGrabHinge,float> DoorIgnoreUntil = new Dictionary<PhysGrabHinge,float>();
        /// <summary>
        /// Extra hover height added while stalled, so the load can rise over obstacles. It decays
        /// as movement resumes.
        /// </summary>
        public float Climb;
    }
    /// <summary>
    /// A single path object reused by every Plan call. It is created on first use.
    /// </summary>
    private static NavMeshPath path;
    private static readonly AccessTools.FieldRef<ItemDrone, PlayerAvatar> Owner =
        AccessTools.FieldRefAccess<ItemDrone, PlayerAvatar>("droneOwner");
    private static readonly AccessTools.FieldRef<RoundDirector, ExtractionPoint> CurrentPoint =
        AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent");
    private static readonly AccessTools.FieldRef<RoundDirector, List<GameObject>> PointList =
        AccessTools.FieldRefAccess<RoundDirector, List<GameObject>>("extractionPointList");
    private static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointState =
        AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
    /// <summary>
    /// These states persist across steps. The remove list is scratch space, because entries cannot
    /// be removed while states is being enumerated.
    /// </summary>
    private static readonly Dictionary<UtilityDrone, State> states = new Dictionary<UtilityDrone, State>();
    private static readonly List<UtilityDrone> remove = new List<UtilityDrone>();
    public static IReadOnlyDictionary<UtilityDrone,State> States => states;
    /// <summary>
    /// When set, TryGoal returns this position instead of any extraction point.
    /// </summary>
    public static Vector3? GoalOverride;
    public static bool Returning(UtilityDrone drone) =>
        states.TryGetValue(drone, out State s) && s.Phase == Phase.Returning;

    private static readonly AccessTools.FieldRef<ItemDrone, bool> HadTarget =
        AccessTools.FieldRefAccess<ItemDrone, bool>("hadTarget");
    private static readonly MethodInfo Deactivate =
        AccessTools.Method(typeof(ItemDrone), "DeactivateMagnet");
    /// <summary>
    /// This buffer limits a door probe to eight hits. A doorMask of -1 probes every layer.
    /// </summary>
    private static readonly RaycastHit[] doorHits = new RaycastHit[8];
    private static int doorMask = -1;
    /// <summary>
    /// The hinge's rest rotation is the zero point for DoorAngle.
    /// </summary>
    private static readonly AccessTools.FieldRef<PhysGrabHinge, Quaternion> RestRotation =
        AccessTools.FieldRefAccess<PhysGrabHinge, Quaternion>("restRotation");

    public static void Step()
    {
        // Clients keep no escort state, so anything left from hosting is discarded.
        if (!NativeAccess.Host)
        {
            if (states.Count > 0) states.Clear();
            return;
        }

        var alive = UtilityDrone.Active;
        for (int i = 0; i < alive.Count; i++)
        {
            UtilityDrone d = alive[i];
            // Each escort drone is registered only once, and only while attached to something.
            if (d == null || d.Kind != DroneKind.Escort || states.ContainsKey(d) || !d.Attached)
                continue;
            PhysGrabObject cargo = d.Target;
            // Only rigidbody-backed valuables are escorted. Anything else the drone holds is
            // ignored.
            if (cargo == null || cargo.rb == null || cargo.GetComponent<ValuableObject>() == null)
                continue;
            // LastProgress is seeded at the cargo centre, so the first Progress call has a
            // baseline.
            states.Add(d, new State { Drone = d, Phase = Phase.Carrying, Cargo = cargo,
                LastProgress = cargo.rb.worldCenterOfMass });
        }
        if (states.Count == 0) return;

        remove.Clear();
        float dt = Time.fixedDeltaTime;
        foreach (State s in states.Values)
        {
            UtilityDrone d = s.Drone;
            // Destroyed, disabled or unpowered drones lose their state, whatever phase they are
            // in.
            if (d == null || !d.isActiveAndEnabled || !d.Powered) { remove.Add(d); continue; }
            // A returning drone carries nothing, so the cargo checks below must not apply to it.
            if (s.Phase == Phase.Returning) { StepReturn(s, dt); continue; }

            // The escort ends if the drone lets go, switches target, or the cargo vanishes or is
            // deactivated.
            if (!d.Attached || d.Target != s.Cargo || s.Cargo == null || s.Cargo.rb == null ||
                !s.Cargo.gameObject.activeInHierarchy)
            { remove.Add(d); continue; }

            if (s.Phase == Phase.GaveUp)
            {
                // A player taking hold of the cargo restarts the escort.
                if (s.Cargo.grabbed || s.Cargo.playerGrabbing.Count > 0)
                {
                    // The stall counters and give-up budget restart, and NextPath 0 forces a fresh
                    // path.
                    s.Phase = Phase.Carrying;
                    s.StuckTotal = 0f;
                    s.Stuck = 0f;
                    s.NextPath = 0f;
                }
                continue;
            }

            StepCarry(s, dt);
        }
        foreach (UtilityDrone r in remove) states.Remove(r);
    }

    private static void StepCarry(State s, float dt)
    {
        PhysGrabObject cargo = s.Cargo;
        Rigidbody rb = cargo.rb;
        // Kinematic cargo gets no forces and no progress tracking.
        if (rb.isKinematic) return;
        // While a player holds the cargo, the stall timer stays at zero and LastProgress follows
        // the cargo, so holding time never counts toward giving up.
        s.Paused = cargo.grabbed || cargo.playerGrabbing.Count > 0;
        if (s.Paused)
        {
            s.NextPath = 0f;
            s.Stuck = 0f;
            s.LastProgress = rb.worldCenterOfMass;
            return;
        }

        Vector3 pos = rb.worldCenterOfMass;
        if (!s.HasGoal || Time.time >= s.NextPath)
        {
            // With no usable extraction point, nothing is applied this step, and planning is
            // retried next step.
            if (!TryGoal(pos, out s.Goal)) { s.HasGoal = false; return; }
            s.HasGoal = true;
            Plan(s, pos, s.Goal);
        }
        Vector3 horiz = s.Goal - pos; horiz.y = 0f;
        // Arrival needs both conditions: the horizontal distance is within EscortArrive, and the
        // cargo sits within 2.5 units above or below the hover height over the goal.
        if (horiz.magnitude <= DroneRules.EscortArrive &&
            Mathf.Abs(s.Goal.y + DroneRules.EscortHover - pos.y) < 2.5f)
        {
            // Removing 80% of the velocity keeps the released cargo from sailing on.
            rb.AddForce(-rb.linearVelocity * 0.8f, ForceMode.VelocityChange);
            s.Phase = Phase.Returning;
            s.ReturnTime = 0f;
            s.Corners.Clear();
            s.NextPath = 0f; s.Stuck = 0f;
            // From here on, progress is measured on the drone body rather than the cargo.
            s.LastProgress = s.Drone.Physics.rb.worldCenterOfMass;
            // Detach from the cargo; the drone then flies back to its owner.
            Release(s.Drone.Drone);
            return;
        }

        // Both overrides last 0.1 s and are renewed every step, so they lapse soon after escorting
        // stops.
        cargo.OverrideZeroGravity(0.1f);
        cargo.OverrideAngularDrag(4f, 0.1f);
        if (OpenDoor(s, rb, pos, dt, DroneRules.EscortHover))
        {
            s.Stuck = 0f;
            s.LastProgress = pos;
            return;
        }
        // Climb lifts the hover target while the load is stalled.
        Fly(rb, s, pos, DroneRules.EscortSpeed, DroneRules.EscortHover + s.Climb, dt);
        Progress(s, pos, dt);
        // Only StuckTotal decides giving up. Forced replans in Progress do not reset it.
        if (s.StuckTotal > DroneRules.EscortGiveUpTime) s.Phase = Phase.GaveUp;
    }

    /// <summary>
    /// Flies the drone body toward its owner. It finishes on a missing or disabled owner, a missing
    /// rigidbody, the return timeout, or on reaching the owner's vision point.
    /// </summary>
    private static void StepReturn(State s, float dt)
    {
        UtilityDrone d = s.Drone;
        PlayerAvatar owner = Owner(d.Drone);
        Rigidbody rb = d.Physics != null ? d.Physics.rb : null;
        s.ReturnTime += dt;
        if (owner == null || NativeAccess.PlayerDisabled(owner) || rb == null ||
            s.ReturnTime > DroneRules.EscortReturnTimeout)
        { Finish(s); return; }

        Vector3 pos = rb.worldCenterOfMass;
        Vector3 vision = owner.PlayerVisionTarget.VisionTransform.position;
        if (Vector3.Distance(pos, vision) <= DroneRules.EscortOwnerReach) { Finish(s); return; }

        if (Time.time >= s.NextPath)
        {
            // The goal is the owner's current position, refreshed with each replan, so the drone
            // follows a moving owner.
            s.Goal = owner.transform.position;
            Plan(s, pos, s.Goal);
        }

        d.Physics.OverrideZeroGravity(0.1f);
        d.Physics.OverrideAngularDrag(4f, 0.1f);

        // The return uses a fixed hover of 1.5 instead of the escort hover.
        if (OpenDoor(s, rb, pos, dt, 1.5f))
        {
            s.Stuck = 0f; s.LastProgress = pos;
        }
        else
        {
            Fly(rb, s, pos, DroneRules.EscortReturnSpeed, 1.5f + s.Climb, dt);
            Progress(s, pos, dt);
        }
    }

    private static void Release(ItemDrone drone)
    {
        // Clear the settled flag on both sides of DeactivateMagnet, then put
        // the drone into its Deactivate state.
        HadTarget(drone) = false;
        Deactivate.Invoke(drone, null);
        HadTarget(drone) = false;
        drone.StateSet(ItemDrone.State.Deactivate);
    }

    /// <summary>
    /// Returns the door's signed rotation from rest about the world-space hinge axis, in degrees.
    /// The rotation axis is projected onto the hinge axis, so 30° about the reversed axis gives
    /// -30. An axis 60° off the hinge gives half the angle. Non-finite results give 0.
    /// </summary>
    public static float DoorAngle(PhysGrabHinge door, HingeJoint joint)
    {
        Vector3 axis = door.transform.TransformDirection(joint.axis).normalized;
        Quaternion rel = door.transform.rotation *
                         Quaternion.Inverse(RestRotation(door));
        rel.ToAngleAxis(out float raw, out Vector3 signedAxis);
        if (!DroneRules.Finite(raw) || !NativeAccess.Finite(signedAxis)) return 0f;
        // Keep the shortest signed angle before projecting onto the hinge: 350
        // clockwise must equal -10 about that axis, not fabricate +350.
        if (raw > 180f) raw -= 360f;
        return raw * Vector3.Dot(signedAxis.normalized, axis);
    }

    // Switches the drone off and stops escorting.
    private static void Finish(State s)
    {
        ItemToggle toggle = s.Drone != null ? s.Drone.GetComponent<ItemToggle>() : null;
        // The item is toggled off only if it is currently on. The phase is still set to GaveUp
        // either way.
        if (toggle != null && toggle.toggleState) toggle.ToggleItem(false);
        s.Phase = Phase.GaveUp;
    }

    // ---------- doors ----------
    /// <summary>
    /// Works a closed door that stands within reach on the way to the current corner. Returns true
    /// while this step is spent on a door, so the caller neither flies nor counts a stall.
    /// </summary>
    private static bool OpenDoor(State s, Rigidbody rb, Vector3 pos, float dt, float hover)
    {
        if (s.Corners.Count == 0) return false;
        // The door probe aims at the corner Fly is steering toward, clamped to the last corner.
        Vector3 corner = s.Corners[Mathf.Min(s.Corner, s.Corners.Count - 1)];
        Vector3 ahead = corner - pos; ahead.y = 0f;
        HingeJoint joint = s.Door != null ? s.Door.GetComponent<HingeJoint>() : null;
        // A remembered door is kept while it is active and still has its joint. Otherwise a new
        // search runs.
        if (joint == null || !s.Door.gameObject.activeInHierarchy)
        {
            s.Door = null;
            // Looks ahead toward the corner, no farther than the reach; the nearest door hit that is
            // not being ignored and still less open than the open angle is taken.
            float reach = Mathf.Min(ahead.magnitude, DroneRules.EscortDoorReach);
            // If the corner is straight above or below, there is no horizontal direction to probe.
            if (reach < 1e-3f) return false;
            int count = Physics.RaycastNonAlloc(pos, ahead / ahead.magnitude, doorHits, reach, doorMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // Each slot is cleared after reading, so the shared buffer keeps no collider
                // references between calls.
                RaycastHit hit = doorHits[i]; doorHits[i] = default(RaycastHit);
                PhysGrabHinge door = hit.collider != null ? hit.collider.GetComponentInParent<PhysGrabHinge>() : null;
                HingeJoint hinge = door != null ? door.GetComponent<HingeJoint>() : null;
                // A hit is skipped if it has no hinge joint, is no nearer than the best so far, is
                // still ignored, or is already open.
                if (hinge == null || hit.distance >= nearest ||
                    s.DoorIgnoreUntil.TryGetValue(door, out float until) && Time.time < until ||
                    Mathf.Abs(DoorAngle(door, hinge)) >= DroneRules.EscortDoorOpenAngle) continue;
                nearest = hit.distance; s.Door = door; joint = hinge;
            }
            if (s.Door == null) return false;
            // Every newly chosen door starts with a push and a fresh timer.
            s.DoorTime = 0f; s.DoorPull = false;
            s.DoorStartAngle = DoorAngle(s.Door, joint);
            // Pushes: the sign turns the door leaf away from the cargo, along the way ahead.
            Vector3 axis = s.Door.transform.TransformDirection(joint.axis).normalized;
            Vector3 leaf = s.Door.transform.position - s.Door.transform.TransformPoint(joint.anchor);
            // Cross(axis, leaf) is the direction the door's centre moves under positive rotation.
            // If that opposes the way ahead, the sign becomes -1, so the door always swings
            // forward, away from the cargo.
            s.DoorSign = Vector3.Dot(Vector3.Cross(axis, leaf), ahead) < 0f ? -1 : 1;
        }
        PhysGrabHinge current = s.Door;
        Rigidbody body = current.GetComponent<Rigidbody>();
        float angle = DoorAngle(current, joint);
        s.DoorTime += dt;
        // Open past the open angle: counted, ignored for ten seconds, and the escort goes on. After
        // the give-up time the door is ignored the same way without being counted.
        bool open = Mathf.Abs(angle) >= DroneRules.EscortDoorOpenAngle;
        if (open || s.DoorTime > DroneRules.EscortDoorGiveUpTime)
        {
            if (open) s.DoorsOpened++;
            s.DoorIgnoreUntil[current] = Time.time + 10f;
            // The door's spin is cancelled so it settles where it was left.
            if (body != null && !body.isKinematic) body.AddTorque(-body.angularVelocity, ForceMode.VelocityChange);
            s.Door = null;
            return false;
        }
        // A door that has not moved from its start angle after the flip time is pulled instead.
        if (!s.DoorPull && s.DoorTime > DroneRules.EscortDoorFlipTime && Mathf.Abs(angle - s.DoorStartAngle) < 5f)
        {
            // The sign flips once. DoorPull stops it from flipping back later.
            s.DoorPull = true; s.DoorSign = -s.DoorSign;
        }
        if (body != null && !body.isKinematic)
        {
            // The velocity change replaces the door's angular velocity with EscortDoorSpin about
            // the hinge, in DoorSign's direction.
            Vector3 spin = current.transform.TransformDirection(joint.axis).normalized * (DroneRules.EscortDoorSpin * s.DoorSign);
            if (NativeAccess.Finite(spin)) body.AddTorque(spin - body.angularVelocity, ForceMode.VelocityChange);
        }
        // The carried body waits the back-off distance short of the door, hovering, so the door has
        // room to swing.
        Vector3 away = pos - (body != null ? body.worldCenterOfMass : current.transform.position); away.y = 0f;
        // Inside the back-off distance, the body moves straight away at EscortSpeed. Outside it,
        // horizontal velocity is held at zero.
        Vector3 want = away.magnitude < DroneRules.EscortDoorBackOff && away.magnitude > 1e-3f
            ? away / away.magnitude * DroneRules.EscortSpeed : Vector3.zero;
        want.y = DroneRules.EscortLift(corner.y + hover - pos.y);
        // The velocity error is damped and capped at 0.6 per step, the same as Fly.
        Vector3 hold = Vector3.ClampMagnitude((want - rb.linearVelocity) * DroneRules.DampFactor(8f, dt), 0.6f);
        if (NativeAccess.Finite(hold)) rb.AddForce(hold, ForceMode.VelocityChange);
        return true;
    }

    // ---------- path ----------
    private static void Plan(State s, Vector3 from, Vector3 to)
    {
        s.NextPath = Time.time + 1f;
        s.Corners.Clear();
        s.Corner = 0;
        if (path == null) path = new NavMeshPath();
        if (NavMesh.SamplePosition(from, out NavMeshHit a, 4f, -1) &&
            NavMesh.SamplePosition(to, out NavMeshHit b, 5f, -1) &&
            NavMesh.CalculatePath(a.position, b.position, -1, path) &&
            path.status != NavMeshPathStatus.PathInvalid)
        {
            Vector3[] p = path.corners;
            for (int i = 0; i < p.Length; i++) s.Corners.Add(p[i]);
            // Corner 0 is the snapped start, so steering begins at corner 1 whenever there is one.
            if (s.Corners.Count > 1) s.Corner = 1;
            // If the navmesh ends more than 0.3 units from the goal horizontally, the goal is
            // added. A last corner at (10,0,0) and a goal at (10.5,1,0) give 0.5, so the goal is
            // appended.
            Vector3 last = to - s.Corners[s.Corners.Count - 1]; last.y = 0f;
            if (last.magnitude > 0.3f) s.Corners.Add(to);
        }
        else s.Corners.Add(to);
    }

    /// <summary>
    /// Advances past corners already within EscortCornerReach, never past the last one. It then
    /// steers with a velocity change toward the target at the hover height.
    /// </summary>
    private static void Fly(Rigidbody rb, State s, Vector3 pos, float speed, float hover, float dt)
    {
        if (s.Corners.Count == 0) return;
        Vector3 target = s.Corners[Mathf.Min(s.Corner, s.Corners.Count - 1)];
        Vector3 horiz = target - pos; horiz.y = 0f;
        while (horiz.magnitude < DroneRules.EscortCornerReach && s.Corner < s.Corners.Count - 1)
        {
            s.Corner++;
            target = s.Corners[s.Corner];
            horiz = target - pos; horiz.y = 0f;
        }
        bool final = s.Corner >= s.Corners.Count - 1;
        float d = horiz.magnitude;
        Vector3 want = d > 1e-3f
            ? horiz / d * speed * (final ? Mathf.Clamp01(d / 1.2f + 0.15f) : 1f)
            : Vector3.zero;
        want.y = DroneRules.EscortLift(target.y + hover - pos.y);

        Vector3 linearForce = Vector3.ClampMagnitude(
            (want - rb.linearVelocity) * DroneRules.DampFactor(8f, dt),
            0.6f);
        if (NativeAccess.Finite(linearForce)) rb.AddForce(linearForce, ForceMode.VelocityChange);
        // Damping the angular velocity keeps the carried body from tumbling.
        Vector3 angularImpulse = -rb.angularVelocity * DroneRules.DampFactor(6f, dt);
        if (NativeAccess.Finite(angularImpulse)) rb.AddTorque(angularImpulse, ForceMode.VelocityChange);
    }

    // Only time spent blocked for more than a second counts toward giving up;
    // a longer stall also raises the hover and forces a new path.
    private static void Progress(State s, Vector3 pos, float dt)
    {
        // 0.09 is 0.3 squared, so only moving 0.3 units from LastProgress counts as progress.
        if ((pos - s.LastProgress).sqrMagnitude > 0.09f)
        {
            s.LastProgress = pos; s.Stuck = 0f;
            s.Climb = Mathf.Max(0f, s.Climb - 0.05f);
            return;
        }
        s.Stuck += dt;
        if (s.Stuck > 1f) s.StuckTotal += dt;
        // After 0.6 s of stall, Climb rises toward EscortClimbMax. Otherwise it decays at 0.2 per
        // second.
        s.Climb = s.Stuck > 0.6f
            ? Mathf.Min(DroneRules.EscortClimbMax, s.Climb + DroneRules.EscortClimbRate * dt)
            : Mathf.Max(0f, s.Climb - 0.2f * dt);
        // The replan resets Stuck, so each new stall window again waits one second before
        // StuckTotal grows.
        if (s.Stuck > DroneRules.EscortStuckTime) { s.Stuck = 0f; s.NextPath = 0f; }
    }

    // ---------- goal ----------
    public static bool TryGoal(Vector3 from, out Vector3 goal)
    {
        goal = default(Vector3);
        if (GoalOverride is Vector3 trial) { goal = trial; return true; }
        RoundDirector rd = RoundDirector.instance;
        if (rd == null) return false;
        ExtractionPoint cur = CurrentPoint(rd);
        if (cur != null && cur.isActiveAndEnabled && Usable(PointState(cur)))
        {
            goal = cur.transform.position;
            return true;
        }
        List<GameObject> points = PointList(rd);
        if (points == null) return false;
        float best = float.MaxValue;
        bool any = false;
        foreach (GameObject go in points)
        {
            if (go == null) continue;
            ExtractionPoint p = go.GetComponent<ExtractionPoint>();
            if (p == null || !p.isActiveAndEnabled || !Usable(PointState(p))) continue;
            float d = (p.transform.position - from).sqrMagnitude;
            if (d < best) { best = d; goal = p.transform.position; any = true; }
        }
        return any;
    }

    private static bool Usable(ExtractionPoint.State state) =>
        state == ExtractionPoint.State.Idle ||
        state == ExtractionPoint.State.Active ||
        state == ExtractionPoint.State.Next;

    public static int DoorsOpened(UtilityDrone drone) =>
        states.TryGetValue(drone, out State s) ? s.DoorsOpened : 0;

    // ---------- reset ----------
    public static void Clear() { states.Clear(); }
}
