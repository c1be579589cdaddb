/*
 * Ties drone A's target to either drone B's target or a Partner object with a cable. On the host,
 * FixedUpdate binds a ConfigurableJoint once the link is valid, within range and not fully
 * kinematic. While bound it can release on over-stretch, shorten the length by reeling, add
 * tension impulses and drain battery for enemy ends. Clients never simulate: they take anchors
 * from the host's Snapshot through ReceiveAnchors. LateUpdate draws a sagging tinted line on every
 * peer. LinkSolver reference-counts raised solver iterations per Rigidbody, with Acquire on bind
 * and Release in ReleaseJoint.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones
{
    /// <summary>Cable between two physics objects. The host simulates it with a ConfigurableJoint;
    /// every other peer only draws the line.</summary>
    public sealed class LinkConstraint : MonoBehaviour
    {
        /// <summary>
        /// A is always required. When B is null the link is solo and its second end is Partner.
        /// </summary>
        public UtilityDrone A, B;
        public PhysGrabObject Partner;
        private PhysGrabObject targetA, targetB;
        private LineRenderer line;
        /// <summary>
        /// The cable length. It is set when the joint binds, afterwards only shortened by reeling,
        /// and replaced by the host value on clients.
        /// </summary>
        private float limit;
        private Vector3 localA, localB;
        private Rigidbody solverA, solverB;
        private EnemyParent enemyA, enemyB;
        private PhysGrabObjectGrabArea grabAreaA, grabAreaB;
        private float strainTime;
        /// <summary>
        /// Set when a safety check drops the joint. It blocks rebinding until the link becomes
        /// invalid, which clears it.
        /// </summary>
        private bool safetyReleased;
        public bool Solo => B == null;
        private PhysGrabObject EndB => B != null ? B.Target : Partner;
        /// <summary>
        /// For a solo link this is Partner's centre of mass, or its transform position when it has
        /// no rigidbody, or A's anchor when there is no Partner.
        /// </summary>
        private Vector3 AnchorB => B != null ? B.Anchor : (Partner != null ? (Partner.rb != null ? Partner.rb.worldCenterOfMass : Partner.transform.position) : A.Anchor);
        /// <summary>
        /// Solo links use the negated Id of A, and pairs use their shared PairToken.
        /// </summary>
        public int Key => Solo ? -A.Id : A.PairToken;
        public ConfigurableJoint Joint { get; private set; }
        /// <summary>True while the joint's anchors are frozen on concrete targets. Before that, this
        /// is only a user-owned pair/request: it has no target anchors and no cable tension.</summary>
        public bool AnchorsBound { get; private set; }
        public float CableLength => limit;
        /// <summary>
        /// Once bound, the stored local anchor is carried along by the rigidbody's transform.
        /// Before that, the drone's live anchor is used.
        /// </summary>
        public Vector3 WorldA => AnchorsBound && targetA != null ? (targetA.rb != null ? targetA.rb.transform : targetA.transform).TransformPoint(localA) : A.Anchor;
        public Vector3 WorldB => AnchorsBound && targetB != null ? (targetB.rb != null ? targetB.rb.transform : targetB.transform).TransformPoint(localB) : AnchorB;

        /// <summary>
        /// A must be attached to a target with a rigidbody, and that body must differ from the
        /// other end's body. A solo link also needs an active partner; a pair needs B attached and
        /// an equal positive token.
        /// </summary>
        public bool Valid => A != null && A.Attached && A.Target != null && A.Target.rb != null && EndB != null && EndB.rb != null && A.Target.rb != EndB.rb
                             && (Solo ? EndB.gameObject.activeInHierarchy : (B.Attached && A.PairToken > 0 && A.PairToken == B.PairToken));

        private void Awake() { line = DroneVisuals.Tether(transform); }

        private void FixedUpdate()
        {
            if (!Valid)
            {
                // Clearing the latch here lets a later valid link bind again.
                ReleaseJoint(); safetyReleased = false;
                line.enabled = false;
                return;
            }
            // Clients never keep a joint; only the host simulates the cable.
            if (!NativeAccess.Host)
            {
                if (Joint != null) ReleaseJoint();
                return;
            }
            // 6 is the fallback range when there is no director.
            var maximum = DroneDirector.Instance?.MaximumDistance ?? 6f;
            // The joint is rebuilt when either end's target changes, or when the allowed maximum
            // drops below the current length; 0.001 absorbs float noise.
            if (Joint != null && (targetA != A.Target || targetB != EndB || maximum < limit - 0.001f)) ReleaseJoint();
            var end = EndB;
            var anchorB = AnchorB;
            if (!safetyReleased && Joint == null && A.Target != null && end != null && NativeAccess.Finite(A.Anchor) && NativeAccess.Finite(anchorB))
            {
                // Two independently pinned installations have no dynamic slack and should stay rigid.
                // At least one free end is required to establish a cable.
                var distance = Vector3.Distance(A.Anchor, anchorB);
                // Links farther apart than the maximum do not bind; they stay unbound, are drawn
                // amber and are retried on every physics step.
                if ((!A.Target.rb.isKinematic || !end.rb.isKinematic) && distance <= maximum)
                {
                    targetA = A.Target; targetB = end;
                    limit = DroneRules.CableLength(distance, maximum);
                    // Anchors are stored in each rigidbody's local space, so the joint stays
                    // attached where it grabbed as the bodies move and turn.
                    localA = targetA.rb.transform.InverseTransformPoint(A.Anchor);
                    localB = targetB.rb.transform.InverseTransformPoint(anchorB);
                    AnchorsBound = true;
                    enemyA = targetA.GetComponentInParent<EnemyParent>();
                    enemyB = targetB.GetComponentInParent<EnemyParent>();
                    grabAreaA = targetA.GetComponentInChildren<PhysGrabObjectGrabArea>(true);
                    grabAreaB = targetB.GetComponentInChildren<PhysGrabObjectGrabArea>(true);
                    solverA = targetA.rb; solverB = targetB.rb;
                    // Solver iterations are leased before the joint exists, and ReleaseJoint
                    // returns both leases.
                    LinkSolver.Acquire(solverA); LinkSolver.Acquire(solverB);
                    Joint = targetA.rb.gameObject.AddComponent<ConfigurableJoint>();
                    Joint.connectedBody = targetB.rb;
                    // With auto-configure off, connectedAnchor is read as localB in targetB.rb's
                    // local space.
                    Joint.autoConfigureConnectedAnchor = false;
                    Joint.anchor = localA;
                    Joint.connectedAnchor = localB;
                    // Limited translation with free rotation acts like a rope: the bodies may
                    // close in freely but cannot separate beyond the limit.
                    Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Limited;
                    Joint.angularXMotion = Joint.angularYMotion = Joint.angularZMotion = ConfigurableJointMotion.Free;
                    SetLimit();
                    // The connected bodies keep colliding with each other; preprocessing and
                    // projection stay off.
                    Joint.enableCollision = true; Joint.enablePreprocessing = false;
                    Joint.projectionMode = JointProjectionMode.None;
                    targetA.rb.WakeUp(); targetB.rb.WakeUp();
                }
            }
            if (Joint == null || targetA == null || targetB == null) return;
            var distanceNow = Vector3.Distance(WorldA, WorldB);
            // Protect the PhysX joint from a disastrous flick or teleport delta without changing a
            // normal load-bearing cable stretch.
            if (!DroneRules.Finite(distanceNow) || distanceNow > limit + 3f) { ReleaseJoint(); safetyReleased = true; return; }
            // Sustained over-stretch releases the cable as well.
            strainTime = distanceNow > limit + 0.75f ? strainTime + Time.fixedDeltaTime : Mathf.Max(0f, strainTime - Time.fixedDeltaTime * 2f);
            // Strain grows while the cable is over limit+0.75 and decays at twice that rate. At
            // 0.02 s steps, about 38 consecutive over-stretched steps release the cable.
            if (strainTime > 0.75f) { ReleaseJoint(); safetyReleased = true; return; }
            var firstHeld = Held(targetA, grabAreaA);
            // This is an exclusive-or: it is true only when exactly one end is held.
            var oneHeld = firstHeld != Held(targetB, grabAreaB);
            var reeled = DroneRules.ReelLength(limit, distanceNow, Time.fixedDeltaTime, oneHeld, enemyA != null || enemyB != null);
            // Reeling only ever shortens the cable; a result at or above the current length is
            // ignored.
            if (reeled < limit)
            {
                limit = reeled; SetLimit();
                // When A's end is held, B's end is damped against it. In every other case,
                // including neither or both held, A's end is damped.
                if (firstHeld) DampSwing(targetB.rb, targetA.rb, WorldB, WorldA);
                else DampSwing(targetA.rb, targetB.rb, WorldA, WorldB);
            }
            ApplyTension(targetA.rb, targetB.rb);
            // A solo link has no B, so drain for the partner's enemy also comes from A's battery.
            DrainEnemy(A, enemyA, targetA.rb); DrainEnemy(B ?? A, enemyB, targetB.rb);
        }

        /// <summary>
        /// Removes the loose end's velocity across the cable, relative to the held end, scaled by
        /// DampFactor and capped at a 1 m/s change. Motion along the cable is left alone.
        /// </summary>
        private static void DampSwing(Rigidbody loose, Rigidbody held, Vector3 at, Vector3 toward)
        {
            if (loose.isKinematic) return;
            var direction = toward - at; var separation = direction.magnitude;
            if (separation < 1e-3f) return;
            direction /= separation;
            // Ignore the held object's translation, counteract only the loose end's velocity across the segment.
            var relative = loose.linearVelocity - held.linearVelocity;
            var damping = Vector3.ClampMagnitude(-(relative - direction * Vector3.Dot(relative, direction)) * DroneRules.DampFactor(DroneRules.ReelSwingDamp, Time.fixedDeltaTime), 1f);
            if (NativeAccess.Finite(damping)) loose.AddForce(damping, ForceMode.VelocityChange);
        }

        /// <summary>
        /// An object counts as held if it is grabbed, any player is grabbing it, or its grab area
        /// lists any grabber.
        /// </summary>
        private static bool Held(PhysGrabObject target, PhysGrabObjectGrabArea area) =>
            target.grabbed || target.playerGrabbing.Count > 0 || (area != null && area.listOfAllGrabbers.Count > 0);

        /// <summary>
        /// This 0.04 contact distance matches the margin ApplyTension uses to skip slack cables.
        /// </summary>
        private void SetLimit() { if (Joint != null) Joint.linearLimit = new SoftJointLimit { limit = limit, contactDistance = 0.04f }; }

        private static void DrainEnemy(UtilityDrone drone, EnemyParent enemy, Rigidbody body)
        {
            // Drain is a per-second rate scaled by the fixed step, and the battery never goes
            // below zero.
            if (enemy != null) drone.Battery.batteryLife = Mathf.Max(0f, drone.Battery.batteryLife - DroneRules.EnemyDrain(body.mass, (int)enemy.difficulty) * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Adds an impulse along the cable axis on top of the joint. Take dt 0.02, limit 4,
        /// distance 4.1 and separation speed 0.5: slack is 0 and response is 0.1·0.35/0.02 = 1.75,
        /// so the violation is 2.25, capped to 2. With two 10 kg bodies the inverse mass is 0.2,
        /// giving an impulse of 10. A is pushed toward B, and B toward A.
        /// </summary>
        private void ApplyTension(Rigidbody a, Rigidbody b)
        {
            var anchorA = WorldA; var anchorB = WorldB;
            var segment = anchorB - anchorA; var distance = segment.magnitude; var delta = Time.fixedDeltaTime;
            if (distance < 1e-3f || delta <= 0f || !NativeAccess.Finite(segment)) return;
            var axis = segment / distance;
            var relative = Vector3.Dot(b.GetPointVelocity(anchorB) - a.GetPointVelocity(anchorA), axis);
            var slack = Mathf.Max(0f, limit - distance) / delta;
            // Overshoot past the cable length is corrected gradually and the impulse is bounded;
            // a near-zero inverse mass cannot create an infinite/NaN impulse.
            var response = Mathf.Max(0f, distance - limit) * 0.35f / delta;
            var violation = relative - slack + response;
            if (violation <= 0f) return;
            // No impulse is applied when the distance predicted for the next step stays clearly
            // inside the limit.
            if (distance + relative * delta < limit - 0.04f) return;
            // Kinematic bodies contribute no inverse mass, and the 1e-4 mass floor avoids division
            // by zero.
            var inverseMass = (a.isKinematic ? 0f : 1f / Mathf.Max(a.mass, 1e-4f)) + (b.isKinematic ? 0f : 1f / Mathf.Max(b.mass, 1e-4f));
            if (inverseMass <= 1e-6f || !DroneRules.Finite(inverseMass)) return;
            var impulse = Mathf.Min(violation, 2f) / inverseMass;
            if (!DroneRules.Finite(impulse)) return;
            if (!a.isKinematic) a.AddForce(axis * impulse, ForceMode.Impulse);
            if (!b.isKinematic) b.AddForce(-axis * impulse, ForceMode.Impulse);
        }

        private void LateUpdate()
        {
            line.enabled = Valid;
            if (!Valid) return;
            var a = WorldA; var b = WorldB;
            if (!NativeAccess.Finite(a) || !NativeAccess.Finite(b)) { line.enabled = false; return; }
            var distance = Vector3.Distance(a, b);
            // An unbound cable has no length yet, so the director's range stands in for it.
            var maximum = AnchorsBound ? limit : (DroneDirector.Instance?.MaximumDistance ?? 6f);
            // The line sags up to 0.3 m when at least 1 m of slack remains. For example, a maximum
            // of 4 and a distance of 3.5 give 0.15 m at the midpoint.
            var sag = Mathf.Clamp(maximum - distance, 0f, 1f) * 0.3f;
            for (var i = 0; i < 9; i++)
            {
                var fraction = i / 8f;
                line.SetPosition(i, Vector3.Lerp(a, b, fraction) - Vector3.up * Mathf.Sin(fraction * Mathf.PI) * sag);
            }
            Color tint;
            // The line is red after a safety release or when it is more than 0.12 past the
            // maximum.
            if (safetyReleased || distance > maximum + 0.12f) tint = new Color(1f, 0.2f, 0.1f);
            // Disambiguate a two-drone pair by its own color while retaining the red over-length
            // alert above. A cable whose anchors are not yet bound is shown amber.
            else tint = DroneVisuals.PairColor(Solo ? A.Id & 65535 : A.PairToken);
            // An unbound cable is drawn amber even when over length; only a safety release keeps
            // it red.
            if (!AnchorsBound && !safetyReleased) tint = new Color(1f, 0.65f, 0.12f, 0.4f);
            line.startColor = line.endColor = tint;
        }

        /// <summary>
        /// Destroy is deferred until the end of the frame, so the axes are freed and the connection
        /// is cleared first to stop the joint from acting meanwhile. Calling this again is
        /// harmless, since Release returns at once for a null body.
        /// </summary>
        public void ReleaseJoint()
        {
            if (Joint != null)
            {
                Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Free;
                Joint.connectedBody = null; Destroy(Joint); Joint = null;
            }
            LinkSolver.Release(solverA); LinkSolver.Release(solverB);
            solverA = solverB = null; targetA = targetB = null; enemyA = enemyB = null; grabAreaA = grabAreaB = null;
            strainTime = 0f; AnchorsBound = false;
        }

        /// <summary>Host-authoritative rigid-anchor state, only while a concrete cable is bound.</summary>
        public LinkAnchorState Snapshot() => Joint != null && targetA != null && targetB != null
            ? new LinkAnchorState { Token = Key, TargetA = NativeAccess.Id(targetA), TargetB = NativeAccess.Id(targetB),
              Ax = localA.x, Ay = localA.y, Az = localA.z, Bx = localB.x, By = localB.y, Bz = localB.z, Length = limit }
            : null;

        /// <summary>Apply an exact host snapshot on a client. Identity mismatch is ignored, not guessed,
        /// so the visual cable never moves to the wrong object.</summary>
        public void ReceiveAnchors(LinkAnchorState state)
        {
            // Only clients accept a snapshot, and only when both IDs match the current ends.
            // Otherwise the anchors are unbound and the line falls back to the live anchors.
            var end = EndB;
            if (NativeAccess.Host || state == null || A.Target == null || end == null ||
                NativeAccess.Id(A.Target) != state.TargetA || NativeAccess.Id(end) != state.TargetB)
            { if (!NativeAccess.Host) AnchorsBound = false; return; }
            targetA = A.Target; targetB = end;
            localA = new Vector3(state.Ax, state.Ay, state.Az);
            localB = new Vector3(state.Bx, state.By, state.Bz);
            limit = state.Length; AnchorsBound = true;
        }

        /// <summary>
        /// Disabling also drops the joint and its solver leases.
        /// </summary>
        private void OnDisable() { ReleaseJoint(); if (line != null) line.enabled = false; }
    }

    /// <summary>Items can share one rigid body. Restore the body's original solver iterations only
    /// after the last member of each body leaves.</summary>
    internal static class LinkSolver
    {
        /// <summary>
        /// Count is the number of holders. Original and Velocity keep the body's own iteration
        /// values, and Applied and AppliedVelocity are the raised values written to it.
        /// </summary>
        private sealed class Lease { public int Count, Original, Velocity, Applied, AppliedVelocity; }
        private static readonly Dictionary<Rigidbody, Lease> leases = new Dictionary<Rigidbody, Lease>();
        public static void Acquire(Rigidbody body)
        {
            Lease lease;
            if (leases.TryGetValue(body, out lease)) { lease.Count++; return; }
            lease = new Lease { Count = 1, Original = body.solverIterations, Velocity = body.solverVelocityIterations };
            // Iterations are raised to at least 24 position and 8 velocity; higher existing values
            // are kept.
            lease.Applied = Mathf.Max(lease.Original, 24);
            lease.AppliedVelocity = Mathf.Max(lease.Velocity, 8);
            leases.Add(body, lease);
            // Raise the solver iterations while a cable holds the body.
            body.solverIterations = lease.Applied; body.solverVelocityIterations = lease.AppliedVelocity;
        }
        public static void Release(Rigidbody body)
        {
            Lease lease;
            // The null check uses ReferenceEquals, so a destroyed body that is still referenced
            // still gives up its lease.
            if (ReferenceEquals(body, null) || !leases.TryGetValue(body, out lease) || --lease.Count > 0) return;
            leases.Remove(body);
            if (body != null)
            {
                // A setting is restored only if nothing else has changed it since the lease raised
                // it.
                if (body.solverIterations == lease.Applied) body.solverIterations = lease.Original;
                if (body.solverVelocityIterations == lease.AppliedVelocity) body.solverVelocityIterations = lease.Velocity;
            }
        }
    }
}
