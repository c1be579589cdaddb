/*
 * Runs the anchor drone's host-side physics on a grabbed object, keeps enemy vision frozen for
 * players carrying a ghost drone, lowers enemy navigation speed for one frame at a time, and hooks
 * game loading so drone prefabs, catalogs and localization are available. AnchorStabilizer chooses
 * a mode on each host fixed step, such as enemy drag, carry gyro or a joint brake, and draws a
 * ring in LateUpdate on host and clients. AnchorEnemySlow records the speed it applies to each
 * agent, and AnchorFrameRestore undoes those speeds early in every Update, so each lowered speed
 * lasts only until the next BeginFrame. The Harmony patches answer GameObject loads from drone
 * templates or network prefabs, and call DroneAssets registration around catalog setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones
{
    /// <summary>Native anchor hold, released again when disabled or destroyed.</summary>
    public sealed class AnchorStabilizer : MonoBehaviour
    {
        /// <summary>
        /// Created in Awake by DroneVisuals.AnchorRing; LateUpdate hides it or sets one point for
        /// each of the 16 ring offsets.
        /// </summary>
        private LineRenderer ring;
        /// <summary>
        /// Cleared and refilled by CollectOwners on every host fixed step; DrainEnemy charges each
        /// entry, and an empty list turns the anchor Off.
        /// </summary>
        private readonly List<UtilityDrone> owners = new List<UtilityDrone>();
        /// <summary>
        /// Looked up lazily by RefreshTargetMetadata and kept once found.
        /// </summary>
        private EnemyParent enemy; private PhysGrabObjectGrabArea grabArea; private PhysGrabHinge hinge;
        /// <summary>
        /// Shared by all instances; IsSupported nulls each slot it reads, and overlaps beyond 32
        /// colliders are not returned by the query.
        /// </summary>
        private static readonly Collider[] overlapBuffer = new Collider[32];
        /// <summary>
        /// The body handed to LinkSolver.Acquire in EngageBrake, and given back through
        /// LinkSolver.Release in ReleaseBrake.
        /// </summary>
        private Rigidbody solverBody;
        /// <summary>
        /// The body the joint connects to, or null when the joint is fixed to the world.
        /// </summary>
        private Rigidbody boundSupport;
        /// <summary>
        /// The lock point in boundSupport's local space, or in world space when boundSupport is
        /// null, because the joint's connected anchor uses the same frame.
        /// </summary>
        private Vector3 connectedAnchorLocal;
        /// <summary>
        /// Counts down once per host fixed step and is set to one second on a breakaway; a new
        /// brake is refused while it is above zero.
        /// </summary>
        private float breakawayCooldown;
        /// <summary>
        /// remoteMode is written only on clients, through ReceiveMode; bracedHinge records whether
        /// the current joint was built in its hinge form.
        /// </summary>
        private AnchorMode remoteMode; private bool bracedHinge;
        public PhysGrabObject Target { get; internal set; }
        public ConfigurableJoint Joint { get; private set; }
        public Vector3 LockedPosition { get; private set; }
        public AnchorMode Mode { get; private set; }
        public string OffReason { get; private set; } = "";
        public string LastBreakaway { get; private set; } = "";
        /// <summary>
        /// Ring radius, eased toward the measured size each frame so the ring does not jump.
        /// </summary>
        private float cachedRadius = .45f;
        private static readonly Vector3[] ringOffsets = BuildRingUnitCircle();
        private void Awake() => ring = DroneVisuals.AnchorRing(transform);
        /// <summary>
        /// The host ignores this because it computes Mode itself.
        /// </summary>
        internal void ReceiveMode(AnchorMode mode) { if (!NativeAccess.Host) remoteMode = mode; }
        /// <summary>
        /// Owners are the attached Anchor drones whose Target is this object.
        /// </summary>
        private void CollectOwners()
        {
            owners.Clear(); if (Target == null) return;
            var drones = UtilityDrone.Active;
            for (int i = 0; i < drones.Count; i++)
            {
                var d = drones[i]; if (d != null && d.Kind == DroneKind.Anchor && d.Attached && d.Target == Target) owners.Add(d);
            }
        }
        private void RefreshTargetMetadata()
        {
            if (Target == null) return;
            if (enemy == null) enemy = Target.GetComponentInParent<EnemyParent>();
            if (grabArea == null) grabArea = Target.GetComponentInChildren<PhysGrabObjectGrabArea>(true);
            if (hinge == null) hinge = Target.GetComponent<PhysGrabHinge>();
        }
        /// <summary>
        /// Damps horizontal velocity, with at most 1.8 × strength m/s removed per step, and pulls
        /// down only the upward speed above 1.2 m/s, capped at 1.2 × strength. Spin is damped as
        /// well. At strength 1 with v.y = 3, the downward change is min(1.8 × k, 1.2).
        /// </summary>
        private void ApplyEnemyDrag(float strength)
        {
            if (Target == null || Target.rb == null || Target.rb.isKinematic) return;
            float dt = Time.fixedDeltaTime, k = DroneRules.DampFactor(6.5f * strength, dt);
            var v = Target.rb.linearVelocity;
            var drag = Vector3.ClampMagnitude(-new Vector3(v.x, 0, v.z) * k, 1.8f * strength);
            if (v.y > 1.2f) drag.y = -Mathf.Min((v.y - 1.2f) * k, 1.2f * strength);
            if (NativeAccess.Finite(drag)) Target.rb.AddForce(drag, ForceMode.VelocityChange);
            float spin = DroneRules.DampFactor(8f * strength, dt);
            var spinCommand = -Target.rb.angularVelocity * spin;
            if (NativeAccess.Finite(spinCommand)) Target.rb.AddTorque(spinCommand, ForceMode.VelocityChange);
        }
        private void DrainEnemy(float strength)
        {
            if (Target == null || Target.rb == null || enemy == null) return;
            // Scaling by .85 + .15 × strength gives 1.15 × base at strength 2. Taking the larger
            // of base and rate means a strength below 1 never drains less than the base. Every
            // owner pays the full amount, floored at zero battery.
            float rate = DroneRules.EnemyDrain(Target.rb.mass, (int)enemy.difficulty) * (.85f + .15f * strength);
            float amount = Mathf.Max(DroneRules.EnemyDrain(Target.rb.mass, (int)enemy.difficulty), rate) * Time.fixedDeltaTime;
            for (int i = 0; i < owners.Count; i++)
            {
                var o = owners[i]; if (o != null && o.Battery != null) o.Battery.batteryLife = Mathf.Max(0, o.Battery.batteryLife - amount);
            }
        }
        /// <summary>
        /// Damps spin, and brakes only the speed above 5.5 m/s. At 7.5 m/s the brake is 2 ×
        /// DampFactor(10 × strength, dt) m/s, directed against the velocity.
        /// </summary>
        private void ApplyCarryGyro(float strength)
        {
            if (Target == null || Target.rb == null || Target.rb.isKinematic) return;
            float dt = Time.fixedDeltaTime;
            var torque = -Target.rb.angularVelocity * DroneRules.DampFactor(14f * strength, dt);
            if (NativeAccess.Finite(torque)) Target.rb.AddTorque(torque, ForceMode.VelocityChange);
            Vector3 v = Target.rb.linearVelocity;
            float speed = v.magnitude;
            if (speed > 5.5f && DroneRules.Finite(speed))
            {
                float k = (speed - 5.5f) * DroneRules.DampFactor(10f * strength, dt);
                Vector3 brake = -v * (k / speed);
                if (NativeAccess.Finite(brake)) Target.rb.AddForce(brake, ForceMode.VelocityChange);
            }
        }
        /// <summary>
        /// Locks the current world centre of mass with a ConfigurableJoint anchored at the body's
        /// centre of mass. Linear travel is limited to 0.03 m when hinged and 0.025 m otherwise,
        /// and rotation stays free. The unhinged form adds a spring and a slerp drive toward
        /// identity, scaled by strength and by mass clamped to 1–25. A 40 kg body uses 25, giving a
        /// spring of 55000 at strength 1.
        /// </summary>
        private void EngageBrake(float strength, bool hinged, Rigidbody supportBody)
        {
            if (Target == null || Target.rb == null) return;
            var body = Target.rb; solverBody = body; LinkSolver.Acquire(solverBody); LockedPosition = body.worldCenterOfMass; boundSupport = supportBody;
            // Because autoConfigureConnectedAnchor is turned off below, this value must be in the
            // support's local space, or in world space when there is no support.
            connectedAnchorLocal = supportBody != null ? supportBody.transform.InverseTransformPoint(LockedPosition) : LockedPosition;
            Joint = body.gameObject.AddComponent<ConfigurableJoint>(); Joint.connectedBody = supportBody; Joint.autoConfigureConnectedAnchor = false;
            Joint.anchor = body.centerOfMass; Joint.connectedAnchor = connectedAnchorLocal;
            float massScale = Mathf.Clamp(body.mass, 1f, 25f);
            Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Limited;
            bracedHinge = hinged;
            Joint.linearLimit = new SoftJointLimit { limit = hinged ? .03f : .025f, contactDistance = hinged ? .005f : .015f };
            Joint.linearLimitSpring = hinged ? default : new SoftJointLimitSpring { spring = 2200 * strength * massScale, damper = 280 * strength * massScale };
            Joint.angularXMotion = Joint.angularYMotion = Joint.angularZMotion = ConfigurableJointMotion.Free;
            Joint.rotationDriveMode = RotationDriveMode.Slerp;
            Joint.slerpDrive = hinged ? default : new JointDrive { positionSpring = 650 * strength * massScale, positionDamper = 110 * strength * massScale, maximumForce = 1400 * strength * massScale };
            Joint.targetRotation = Quaternion.identity;
            // Collision between the target and its support is turned off while the two are
            // jointed; with no support, collisions stay on.
            Joint.enableCollision = supportBody == null;
            Joint.enablePreprocessing = false;
            Joint.projectionMode = JointProjectionMode.None;
            Mode = AnchorMode.Braked;
        }
        /// <summary>
        /// Probes a box under the union bounds of the target's own solid colliders. Its centre sits
        /// 0.06 m below the bottom and its half height is 0.18, so it covers 0.24 m below to 0.12 m
        /// above. Horizontally it uses 82% of the extents, at least 0.14: extents of 0.5 give 0.41,
        /// and 0.1 gives 0.14.
        /// </summary>
        private static bool IsSupported(PhysGrabObject target, out Rigidbody supportBody)
        {
            supportBody = null;
            if (target == null || target.rb == null) return false;
            var colliders = target.GetComponentsInChildren<Collider>(false);
            Bounds bounds = default; bool any = false;
            for (int i = 0; i < colliders.Length; i++)
                {
                    var c = colliders[i];
                    if (c == null || !c.enabled || c.isTrigger || c.attachedRigidbody != target.rb) continue;
                    if (!any) { bounds = c.bounds; any = true; } else bounds.Encapsulate(c.bounds);
                }
            if (!any) return false;
            var center = new Vector3(bounds.center.x, bounds.min.y - .06f, bounds.center.z);
            var half = new Vector3(Mathf.Max(.14f, bounds.extents.x * .82f), .18f, Mathf.Max(.14f, bounds.extents.z * .82f));
            int count = Physics.OverlapBoxNonAlloc(center, half, overlapBuffer, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            bool ownerIsCart = target.GetComponent<PhysGrabCart>() != null;
            for (int i = 0; i < count; i++)
            {
                // Slots are cleared as they are read, so the shared buffer keeps no references
                // once the method returns.
                var c = overlapBuffer[i]; overlapBuffer[i] = null;
                // Drones, players and the target itself never count as support.
                if (c == null || !c.enabled || c.isTrigger || c.attachedRigidbody == target.rb || c.GetComponentInParent<UtilityDrone>() != null
                    || c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerController>() != null
                    || c.GetComponentInParent<PlayerTumble>() != null) continue;
                var body = c.attachedRigidbody;
                if (body != null)
                {
                    if (body.GetComponentInParent<EnemyParent>() != null) continue;
                    // A dynamic body counts as support only when it belongs to a cart and the
                    // target is not itself a cart. A kinematic body counts as static ground, with
                    // a null support.
                    if (!body.isKinematic)
                    {
                        if (ownerIsCart) continue;
                        if (body.GetComponentInParent<PhysGrabCart>() == null) continue;
                    }
                    else body = null;
                }
                supportBody = body;
                for (int j = i + 1; j < count; j++) overlapBuffer[j] = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The caller has already checked that target is not null.
        /// </summary>
        private static bool Held(PhysGrabObject target, PhysGrabObjectGrabArea area)
        {
            return target.grabbed || target.playerGrabbing.Count > 0 || (area != null && area.listOfAllGrabbers.Count > 0);
        }

        /// <summary>
        /// Host-only physics step; clients mirror the host's mode through ReceiveMode. The order
        /// decides the mode: no owner, target or a kinematic body is Off; an enemy gets drag and
        /// drain; a held target gets the gyro; a live hinge is braced; a supported target is braked
        /// to its support; anything else is Off.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NativeAccess.Host) return;
            CollectOwners(); RefreshTargetMetadata();
            if (owners.Count == 0 || Target == null || Target.rb == null) { Off(owners.Count == 0 ? "no attached anchor" : "no target"); return; }
            if (Target.rb.isKinematic) { Off("kinematic"); return; }
            float strength = DroneDirector.Instance != null ? DroneDirector.Instance.AnchorFactor : 1f;
            // Decremented before the enemy and held branches, so the cooldown also runs out while
            // the target is an enemy or is being carried.
            if (breakawayCooldown > 0f) breakawayCooldown -= Time.fixedDeltaTime;
            if (enemy != null) { ReleaseBrake(); ApplyEnemyDrag(strength); DrainEnemy(strength); Mode = AnchorMode.Enemy; OffReason = ""; return; }
            if (Held(Target, grabArea)) { ReleaseBrake(); ApplyCarryGyro(strength); Mode = AnchorMode.Gyro; OffReason = ""; return; }
            // A hinge counts only if it is neither broken nor dead and its object still has a
            // HingeJoint. A hinged target skips the support probe, leaving support null, so its
            // brake holds against the world.
            bool hinged = hinge != null && !NativeAccess.HingeBroken(hinge) && !NativeAccess.HingeDead(hinge) && hinge.GetComponent<HingeJoint>() != null;
            Rigidbody support = null;
            if (!hinged && !IsSupported(Target, out support)) { Off("unsupported"); return; }
            if (Joint != null)
            {
                // The hold point follows a support body; on static ground it is LockedPosition.
                var hold = boundSupport != null ? boundSupport.transform.TransformPoint(connectedAnchorLocal) : LockedPosition;
                float pulled = Vector3.Distance(Target.rb.worldCenterOfMass, hold);
                // Pulled more than 0.6 m from the hold, the brake lets go and waits one second before
                // it may brake again.
                if (pulled > .6f)
                {
                    LastBreakaway = "pulled " + pulled.ToString("0.00") + " m from the lock";
                    breakawayCooldown = 1f; Off("breakaway"); return;
                }
                // The brake is kept while the support stays the same, and rebuilt when it changes.
                if (support == boundSupport && bracedHinge == hinged) { Mode = AnchorMode.Braked; OffReason = ""; return; }
                // Either the support or the hinge state changed, so the old joint is removed
                // before a new one is built below.
                ReleaseBrake();
            }
            // This also catches the step after a breakaway, since Joint is null by then.
            if (breakawayCooldown > 0f) { Off("breakaway cooldown"); return; }
            EngageBrake(strength, hinged, support); OffReason = "";
        }
        private void Off(string reason) { ReleaseBrake(); Mode = AnchorMode.Off; OffReason = reason; }

        private void LateUpdate()
        {
            // Clients draw from the mode mirrored through ReceiveMode.
            var mode = NativeAccess.Host ? Mode : remoteMode;
            if (Target == null || Target.rb == null || !Target.gameObject.activeInHierarchy || mode == AnchorMode.Off) { ring.enabled = false; return; }
            Bounds b = default; bool any = false;
            var colliders = Target.GetComponentsInChildren<Collider>(false);
            foreach (var c in colliders)
                if (c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == Target.rb) { if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds); }
            // The ring radius is the larger horizontal extent × 1.12, clamped to 0.28–1.15 m;
            // extents of 0.5 give 0.56. With no collider the radius is 0.45.
            float radius = any ? Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) * 1.12f, .28f, 1.15f) : .45f;
            cachedRadius = Mathf.Lerp(cachedRadius, radius, .25f);
            var c0 = Target.rb.worldCenterOfMass;
            // The ring sits 35% of the way from 0.06 m above the collider bottom up to the centre
            // of mass.
            float y = any ? Mathf.Lerp(b.min.y + .06f, c0.y, .35f) : c0.y;
            if (!NativeAccess.Finite(c0) || !DroneRules.Finite(y)) { ring.enabled = false; return; }
            ring.enabled = true;
            // Braked and Gyro have their own tints; any other mode that is not Off, such as Enemy,
            // uses the third.
            Color tint = mode == AnchorMode.Braked
                ? new Color(.22f, .82f, 1f, .88f)
                : mode == AnchorMode.Gyro ? new Color(.45f, .96f, .82f, .68f) : new Color(1, .46f, .22f, .86f);
            ring.startColor = ring.endColor = tint;
            for (int i = 0; i < ringOffsets.Length; i++)
                ring.SetPosition(i, new Vector3(c0.x + ringOffsets[i].x * cachedRadius, y, c0.z + ringOffsets[i].z * cachedRadius));
        }
        /// <summary>
        /// The joint is loosened and disconnected before Destroy because Unity destroys components
        /// later in the frame. Calling this with no joint still releases the solver hold and clears
        /// the support.
        /// </summary>
        public void ReleaseBrake()
        {
            if (Joint != null)
            {
                Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Free;
                Joint.slerpDrive = default; Joint.connectedBody = null; Destroy(Joint); Joint = null;
            }
            LinkSolver.Release(solverBody); solverBody = null; boundSupport = null;
        }

        private void OnDisable() { ReleaseBrake(); Mode = AnchorMode.Off; if (ring != null) ring.enabled = false; }
        private void OnDestroy() => ReleaseBrake();

        /// <summary>
        /// Sixteen points spaced 22.5° apart on the unit circle in the XZ plane; LateUpdate scales
        /// them by cachedRadius.
        /// </summary>
        private static Vector3[] BuildRingUnitCircle()
        {
            var unit = new Vector3[16];
            for (int i = 0; i < unit.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / unit.Length;
                unit[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            }
            return unit;
        }
    }

    /// <summary>Keeps enemy vision frozen on players carrying an attached ghost drone.</summary>
    public static class GhostCloak
    {
        /// <summary>
        /// Freeze length in seconds that Apply tops the timer up to.
        /// </summary>
        public const float Hold = 0.3f;
        /// <summary>
        /// Reads and writes the player's freeze timer field by name through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAvatar, float> FreezeTimer = AccessTools.FieldRefAccess<PlayerAvatar, float>("enemyVisionFreezeTimer");
        /// <summary>
        /// Host only. The timer is raised to Hold only when it is lower, so a longer freeze is
        /// never shortened. Each attached ghost drone drains GhostPlayerDrain on every call.
        /// </summary>
        public static void Apply()
        {
            if (!NativeAccess.Host) return;
            var drones = UtilityDrone.Active;
            for (int i = 0; i < drones.Count; i++)
            {
                var drone = drones[i]; if (drone == null || drone.Kind != DroneKind.GhostValue || !drone.Attached) continue;
                var player = drone.PlayerTarget;
                if (player == null || NativeAccess.PlayerDisabled(player)) continue;
                if (FreezeTimer(player) < Hold) player.EnemyVisionFreezeTimerSet(Hold);
                drone.Battery.Drain(DroneRules.GhostPlayerDrain);
            }
        }
    }

    /// <summary>Anchor's host-frame speed clamp, restored before enemy AI can overwrite it.</summary>
    public static class AnchorEnemySlow
    {
        /// <summary>
        /// These three field refs walk from EnemyParent to Enemy, then to its EnemyNavMeshAgent,
        /// then to the Unity NavMeshAgent.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemy = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
        private static readonly AccessTools.FieldRef<Enemy, EnemyNavMeshAgent> EnemyAgent = AccessTools.FieldRefAccess<Enemy, EnemyNavMeshAgent>("NavMeshAgent");
        private static readonly AccessTools.FieldRef<EnemyNavMeshAgent, UnityEngine.AI.NavMeshAgent> NativeAgent = AccessTools.FieldRefAccess<EnemyNavMeshAgent, UnityEngine.AI.NavMeshAgent>("Agent");
        /// <summary>
        /// Keyed by agent instance id, so each agent is slowed at most once between BeginFrame
        /// calls.
        /// </summary>
        private static readonly Dictionary<int, Lease> leases = new Dictionary<int, Lease>();
        public static int Count { get { return leases.Count; } }
        /// <summary>
        /// Restores the original speed only while the agent still has the value that was applied,
        /// within 0.0001; a speed that something else has set since then is kept. All leases are
        /// then dropped.
        /// </summary>
        public static void BeginFrame()
        {
            if (leases.Count == 0) return;
            foreach (var lease in leases.Values)
                if (lease.Agent != null && Mathf.Abs(lease.Agent.speed - lease.Applied) < .0001f) lease.Agent.speed = lease.Original;
            leases.Clear();
        }
        /// <summary>
        /// Agents that already hold a lease are skipped, so two anchors on one enemy slow it once.
        /// A result that is not finite or not lower than the original leaves the speed untouched.
        /// </summary>
        public static void Apply(float strength)
        {
            if (!NativeAccess.Host) return;
            var drones = UtilityDrone.Active;
            for (int i = 0; i < drones.Count; i++)
            {
                var drone = drones[i]; if (drone == null || drone.Kind != DroneKind.Anchor || !drone.Attached) continue;
                var target = drone.Target; var parent = target != null ? target.GetComponentInParent<EnemyParent>() : null;
                if (parent == null || !NativeAccess.EnemySpawned(parent)) continue;
                var enemy = ParentEnemy(parent); var nav = enemy != null ? EnemyAgent(enemy) : null;
                var agent = nav != null ? NativeAgent(nav) : null; if (agent == null) continue;
                int id = agent.GetInstanceID(); if (leases.ContainsKey(id)) continue;
                float original = agent.speed, applied = DroneRules.EnemySpeed(original, strength);
                if (!DroneRules.Finite(applied) || applied >= original) continue;
                agent.speed = applied; leases.Add(id, new Lease { Agent = agent, Original = original, Applied = applied });
            }
        }
        public static void Clear() { BeginFrame(); }

        private sealed class Lease
        {
            public UnityEngine.AI.NavMeshAgent Agent;
            public float Original;
            public float Applied;
        }
    }

    /// <summary>
    /// The order of -10000 makes this Update run before scripts that use the default order.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class AnchorFrameRestore : MonoBehaviour
    {
        private void Update() { AnchorEnemySlow.BeginFrame(); }
        /// <summary>
        /// Disabling restores any speeds that are still lowered.
        /// </summary>
        private void OnDisable() { AnchorEnemySlow.Clear(); }
    }
    /// <summary>
    /// Patches the Resources.Load(string, Type) overload.
    /// </summary>
    [HarmonyPatch(typeof(Resources), "Load", new[] { typeof(string), typeof(Type) })]
    internal static class CustomPrefabResourceFallback
    {
        private static readonly TryGetNetPrefabDelegate TryGetNetPrefab = CreateDelegate();
        // Returns null when REPOLib has no matching TryGetNetworkPrefab(string, out GameObject),
        // and the network prefab fallback is then skipped.
        private static TryGetNetPrefabDelegate CreateDelegate()
        {
            var method = AccessTools.Method(typeof(NetworkPrefabs), "TryGetNetworkPrefab", new[] { typeof(string), typeof(GameObject).MakeByRefType() });
            return method == null ? null : (TryGetNetPrefabDelegate)Delegate.CreateDelegate(typeof(TryGetNetPrefabDelegate), method);
        }

        // Applies only to GameObject loads. Drone templates are checked first and network prefabs
        // second; on a hit, returning false skips the original Load and hands back __result. Every
        // other case runs the normal Load.
        private static bool Prefix(string path, Type systemTypeInstance, ref UnityEngine.Object __result)
        {
            if (systemTypeInstance == typeof(GameObject))
            {
                if (DroneAssets.TryGetTemplateByPath(path, out var template) && template != null) { __result = template; return false; }
                GameObject prefab;
                if (TryGetNetPrefab != null && TryGetNetPrefab(path, out prefab) && prefab != null) { __result = prefab; return false; }
            }
            return true;
        }
        private delegate bool TryGetNetPrefabDelegate(string prefabId, out GameObject prefab);
    }
    [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
    internal static class NativeCatalogReady
    {
        /// <summary>
        /// Registers drone assets after the stats manager loads items; the patches below try again
        /// before truck item setup, shop listing and the purchased items query.
        /// </summary>
        private static void Postfix() => DroneAssets.TryRegisterLogged();
    }
    [HarmonyPatch]
    internal static class TruckCatalogReady
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Patches every declared ItemManager method named ItemsInitialize, whatever its
            // overload.
            return AccessTools.GetDeclaredMethods(typeof(ItemManager)).Where(m => m.Name == "ItemsInitialize");
        }
        private static void Prefix() => DroneAssets.TryRegisterLogged();
    }
    [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
    internal static class ShopCatalogReady
    {
        private static void Prefix() => DroneAssets.TryRegisterLogged();
    }
    [HarmonyPatch(typeof(ItemManager), "GetPurchasedItems")]
    internal static class OwnedCatalogReady
    {
        private static void Prefix() => DroneAssets.TryRegisterLogged();
    }
    /// <summary>Reapplies drone localization after item attributes refresh or set up.</summary>
    [HarmonyPatch]
    internal static class DroneLocalizationReady
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Only methods that are found are yielded, so a missing name adds no patch target.
            var refresh = AccessTools.Method(typeof(ItemAttributes), "RefreshLocalizations");
            if (refresh != null) yield return refresh;
            var startSetup = AccessTools.Method(typeof(ItemAttributes), "StartSetup");
            if (startSetup != null) yield return startSetup;
        }

        /// <summary>
        /// Refreshes the shared localization first, then applies it to this item if it is a drone
        /// kind.
        /// </summary>
        private static void Postfix(ItemAttributes __instance)
        {
            DroneAssets.RefreshLocalization(false);
            if (DroneAssets.TryGetKind(__instance, out var kind)) DroneAssets.ApplyLocalization(__instance, kind);
        }
    }
}
