using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones;

public sealed class LinkConstraint : MonoBehaviour {
    public UtilityDrone? A,B; public ConfigurableJoint? Joint { get; private set; } public bool AnchorsBound { get; private set; }
    public float CableLength => limit;
    private PhysGrabObject? targetA,targetB; private LineRenderer? line; private float limit; private Vector3 localA,localB;
    private Rigidbody? solverA,solverB; private EnemyParent? enemyA,enemyB; private PhysGrabObjectGrabArea? grabAreaA,grabAreaB;
    private float strainTime; private bool safetyReleased;
    public Vector3 WorldA => AnchorsBound && targetA != null ? targetA.transform.TransformPoint(localA) : A!.Anchor;
    public Vector3 WorldB => AnchorsBound && targetB != null ? targetB.transform.TransformPoint(localB) : B!.Anchor;
    public bool Valid => A != null && B != null && A.Attached && B.Attached && A.PairToken > 0 && A.PairToken == B.PairToken && A.Target != null && B.Target != null && A.Target.rb != null && B.Target.rb != null && A.Target.rb != B.Target.rb;
    private void Awake() => line = DroneVisuals.Tether(transform);
    private void FixedUpdate() {
        if (!Valid) { ReleaseJoint(); safetyReleased = false; line!.enabled = false; return; }
        if (!NativeAccess.Host) { if (Joint != null) ReleaseJoint(); return; }
        float range = DroneDirector.Instance?.MaximumDistance ?? 6f;
        // A joint built for a longer cable is dropped when the host lowers the range below the
        // current length, so it is rebuilt within the new limit on a later step.
        if (Joint != null && (targetA != A!.Target || targetB != B!.Target || range < limit - .001f)) ReleaseJoint();
        // Once a safety release has fired, no new joint is made until the pair stops being valid,
        // since only the invalid branch clears the flag. Two kinematic bodies are skipped because
        // neither could be moved by the joint.
        if (!safetyReleased && Joint == null && A!.Target != null && B!.Target != null && NativeAccess.Finite(A.Anchor) && NativeAccess.Finite(B.Anchor) && !(A.Target.rb.isKinematic && B.Target.rb.isKinematic)) {
            float current = Vector3.Distance(A.Anchor, B.Anchor);
            if (current <= range) {
                // The cable length comes from the distance at the moment of attachment, capped by
                // the host range, so attaching never pulls the two targets together.
                targetA = A.Target; targetB = B.Target; limit = DroneRules.CableLength(current, range);
                // Anchors are stored in each body's local space so the cable ends follow the
                // targets as they move and turn.
                localA = targetA.rb.transform.InverseTransformPoint(A.Anchor); localB = targetB.rb.transform.InverseTransformPoint(B.Anchor);
                AnchorsBound = true; enemyA = targetA.GetComponentInParent<EnemyParent>(); enemyB = targetB.GetComponentInParent<EnemyParent>();
                grabAreaA = targetA.GetComponentInChildren<PhysGrabObjectGrabArea>(true); grabAreaB = targetB.GetComponentInChildren<PhysGrabObjectGrabArea>(true);
                solverA = targetA.rb; solverB = targetB.rb; LinkSolver.Acquire(solverA); LinkSolver.Acquire(solverB);
                // The joint lives on target A and connects to target B's body. Anchors are set by
                // hand because automatic connected anchors would place B's end at A's anchor.
                Joint = targetA.gameObject.AddComponent<ConfigurableJoint>(); Joint.connectedBody = targetB.rb; Joint.autoConfigureConnectedAnchor = false; Joint.anchor = localA; Joint.connectedAnchor = localB;
                Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Limited; Joint.angularXMotion = Joint.angularYMotion = Joint.angularZMotion = ConfigurableJointMotion.Free; SetLimit();
                Joint.enableCollision = true; Joint.enablePreprocessing = false; Joint.projectionMode = JointProjectionMode.None; targetA.rb.WakeUp(); targetB.rb.WakeUp();
            }
        }
        if (Joint == null || targetA == null || targetB == null) return;
        float distance = Vector3.Distance(WorldA, WorldB);
        // A stretch of more than 3 m past the cable length, or a non-finite distance, releases at
        // once and blocks reattachment.
        if (!DroneRules.Finite(distance) || distance > limit + 3f) { ReleaseJoint(); safetyReleased = true; return; }
        // Strain time grows only while the stretch exceeds 0.65 m and resets to zero otherwise. At
        // a fixed step of 0.02 s, eighteen straight strained steps (0.36 s) pass the 0.35 s limit
        // and release the cable.
        strainTime = distance > limit + .65f ? strainTime + Time.fixedDeltaTime : 0f;
        if (strainTime > .35f) { ReleaseJoint(); safetyReleased = true; return; }
        // Reeling applies only when exactly one end is held. When both or neither are held the
        // comparison is false.
        bool oneHeld = Held(targetA, grabAreaA) != Held(targetB, grabAreaB); float reelt = DroneRules.ReelLength(limit, distance, Time.fixedDeltaTime, oneHeld, enemyA != null || enemyB != null);
        // The cable only ever shortens here. A longer result from the reel rule is ignored.
        if (reelt < limit) { limit = reelt; SetLimit(); }
        ApplyTension(targetA.rb, targetB.rb); DrainEnemy(A!, enemyA, targetA.rb); DrainEnemy(B!, enemyB, targetB.rb);
    }
    private static bool Held(PhysGrabObject target, PhysGrabObjectGrabArea? area) => target.grabbed || target.playerGrabbing.Count > 0 || (area != null && area.listOfAllGrabbers.Count > 0);
    private void SetLimit() { if (Joint != null) Joint.linearLimit = new SoftJointLimit { limit = limit, contactDistance = .04f }; }
    private static void DrainEnemy(UtilityDrone drone, EnemyParent? enemy, Rigidbody body) { if (enemy != null) drone.Battery.batteryLife = Mathf.Max(0f, drone.Battery.batteryLife - DroneRules.EnemyDrain(body.mass, (int)enemy.difficulty) * Time.fixedDeltaTime); }
    private void ApplyTension(Rigidbody a,Rigidbody b) {
        Vector3 pa=WorldA,pb=WorldB,axis=pb-pa; float distance=axis.magnitude,dt=Time.fixedDeltaTime; if (distance<.001f||dt<=0f||!NativeAccess.Finite(axis)) return; axis/=distance;
        // Slacken is the speed that would use up the remaining slack within one step. Stretch
        // corrects 35% of any overshoot per step. Correction is the part of the closing speed that
        // the slack cannot absorb.
        float closing=Vector3.Dot(b.GetPointVelocity(pb)-a.GetPointVelocity(pa),axis), slacken=Mathf.Max(0f,limit-distance)/dt, stretch=Mathf.Max(0f,distance-limit)*.35f/dt;
        // No impulse is applied when the ends are already moving apart, or when, 0.04 s from the
        // limit, they will still be inside it after this step.
        float correction=closing-slacken+stretch; if (correction<=0f||distance+closing*dt<limit-.04f) return;
        // The combined inverse mass counts only non-kinematic bodies, so a kinematic end takes the
        // whole correction on the other body.
        float inverse=(a.isKinematic?0f:1/Mathf.Max(a.mass,.0001f))+(b.isKinematic?0f:1/Mathf.Max(b.mass,.0001f)); if (inverse<=.000001f||!DroneRules.Finite(inverse)) return;
        // The correction is capped at 2 m/s per step and split by inverse mass. Equal 1 kg bodies
        // with a 3 m/s correction get 2 / 2 = 1 impulse each, pushed in opposite directions.
        float impulse=Mathf.Min(correction,2f)/inverse; if (!DroneRules.Finite(impulse)) return;
        if (!a.isKinematic) a.AddForce(axis*impulse,ForceMode.Impulse); if (!b.isKinematic) b.AddForce(-axis*impulse,ForceMode.Impulse);
    }
    private void LateUpdate() {
        line!.enabled=Valid; if (!Valid) return; Vector3 pa=WorldA,pb=WorldB; if (!NativeAccess.Finite(pa)||!NativeAccess.Finite(pb)) { line.enabled=false; return; }
        // Sag is at most 0.3 m, reached when the slack is 1 m or more. Before anchors are bound,
        // the host range stands in for the cable length.
        float distance=Vector3.Distance(pa,pb),range=AnchorsBound?limit:DroneDirector.Instance?.MaximumDistance??6f,slack=Mathf.Clamp(range-distance,0f,1f)*.3f;
        // Nine points from t = 0 to 1 trace a sine-shaped droop that is deepest at the midpoint.
        for (int i=0;i<9;i++){float t=i/8f; line.SetPosition(i,Vector3.Lerp(pa,pb,t)-Vector3.up*Mathf.Sin(t*Mathf.PI)*slack);}
        Color color=safetyReleased||distance>range+.12f?new Color(1,.2f,.1f):DroneVisuals.PairColor(A!.PairToken); if (!AnchorsBound&&!safetyReleased) color=new Color(1,.65f,.12f,.4f); line.startColor=line.endColor=color;
    }
    /// <summary>
    /// Limited axes are freed and the connected body is cleared before Destroy, because Destroy
    /// takes effect only at the end of the frame. All cached targets are cleared so the next valid
    /// step can build a fresh joint.
    /// </summary>
    public void ReleaseJoint() { if (Joint!=null) { Joint.xMotion=Joint.yMotion=Joint.zMotion=ConfigurableJointMotion.Free; Joint.connectedBody=null; Destroy(Joint); Joint=null;} LinkSolver.Release(solverA);LinkSolver.Release(solverB);solverA=solverB=null;targetA=targetB=null;enemyA=enemyB=null;grabAreaA=grabAreaB=null;strainTime=0;AnchorsBound=false; }
    public LinkAnchorState? Snapshot() => Joint!=null&&targetA!=null&&targetB!=null ? new LinkAnchorState { Token=A!.PairToken, TargetA=NativeAccess.Id(targetA), TargetB=NativeAccess.Id(targetB), Ax=localA.x, Ay=localA.y, Az=localA.z, Bx=localB.x, By=localB.y, Bz=localB.z, Length=limit } : null;
    /// <summary>
    /// Clients accept anchors only when both target ids match what their own drones see. Any
    /// mismatch unbinds the anchors so the line falls back to the drone anchors. The host ignores
    /// received anchors.
    /// </summary>
    public void ReceiveAnchors(LinkAnchorState? state) { if (NativeAccess.Host||state==null||A?.Target==null||B?.Target==null||NativeAccess.Id(A.Target)!=state.TargetA||NativeAccess.Id(B.Target)!=state.TargetB) { if (!NativeAccess.Host) AnchorsBound=false; return; } targetA=A.Target; targetB=B.Target; localA=new Vector3(state.Ax,state.Ay,state.Az); localB=new Vector3(state.Bx,state.By,state.Bz); limit=state.Length; AnchorsBound=true; }
    private void OnDisable() { ReleaseJoint(); if (line != null) line.enabled = false; }
}

internal static class LinkSolver {
    /// <summary>
    /// Acquire and Release calls are reference-counted per body. The original iteration counts are
    /// restored only by the last Release.
    /// </summary>
    private sealed class Lease { public int Count; public int Original; public int Velocity; public int Applied; public int AppliedVelocity; }
    private static readonly Dictionary<Rigidbody, Lease> leases = new();
    public static void Acquire(Rigidbody body) { if (leases.TryGetValue(body, out Lease lease)) { lease.Count++; return; } lease = new Lease { Count=1, Original=body.solverIterations, Velocity=body.solverVelocityIterations, Applied=Mathf.Max(body.solverIterations,24), AppliedVelocity=Mathf.Max(body.solverVelocityIterations,8) }; leases.Add(body, lease); body.solverIterations=lease.Applied; body.solverVelocityIterations=lease.AppliedVelocity; }
    /// <summary>
    /// Values are restored only if they still equal what was applied, so a change made by other
    /// code in the meantime is kept. Destroyed bodies are still removed from the table.
    /// </summary>
    public static void Release(Rigidbody? body) { if (body is not null&&leases.TryGetValue(body,out Lease lease)&&--lease.Count<=0){leases.Remove(body); if(body!=null){if(body.solverIterations==lease.Applied)body.solverIterations=lease.Original;if(body.solverVelocityIterations==lease.AppliedVelocity)body.solverVelocityIterations=lease.Velocity;}} }
}
