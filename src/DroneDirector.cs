/*
 * Coordinates utility drones across one scene, with the host deriving and clients mirroring the
 * same state. On the host, a throttled tick re-reads settings, binds pair tokens, rebuilds paired
 * links, solo links and anchor stabilizers from live drone state, and broadcasts a sequenced
 * snapshot. On a client, Receive stores the accepted snapshot for two seconds, and the same
 * refresh methods rebuild the constraint objects from that data instead of local physics. All
 * constraint objects are children of this component and live in its dictionaries, keyed by pair
 * token, drone id or target id. SceneChanged and OnDestroy tear everything down and start a new
 * epoch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.RepoUtilityDrones;

/// <summary>
/// A high execution order value makes Unity run this component's update callbacks after components
/// with lower values, so drone state read here has already been updated for the frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class DroneDirector : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component.
    /// </summary>
    public static DroneDirector? Instance { get; private set; }
    /// <summary>
    /// These three settings hold their defaults until the host's first bind tick or the first
    /// accepted snapshot overwrites them.
    /// </summary>
    public float MaximumDistance { get; private set; } = 6f;
    public float NoiseFactor { get; private set; } = 0.08f;
    public float AnchorFactor { get; private set; } = 1f;
    /// <summary>
    /// Read-only views of the live dictionaries: paired links by pair token, solo links by drone
    /// id, stabilizers by target id.
    /// </summary>
    public IReadOnlyDictionary<int, LinkConstraint> Links => links;
    public IReadOnlyDictionary<int, LinkConstraint> SoloLinks => soloLinks;
    public IReadOnlyDictionary<int, AnchorStabilizer> Anchors => anchors;
    public static bool AnyGhostActive => AnyActive(DroneKind.GhostValue);
    public static bool AnySilencerActive => AnyActive(DroneKind.Silencer);
    public static bool AnyAnchorActive => AnyActive(DroneKind.Anchor);
    /// <summary>
    /// The host scans the live drones. A client answers from flags set in Receive, which count only
    /// drones that are powered and have battery left, and only until remoteUntil. Example: a
    /// snapshot accepted at t=10 sets remoteUntil to 12, so at t=12.5 this returns false even if a
    /// flag is still set.
    /// </summary>
    static bool AnyActive(DroneKind kind)
    {
        DroneDirector? d = Instance;
        if (d == null) return false;
        if (NativeAccess.Host)
        {
            List<UtilityDrone> drones = UtilityDrone.Active;
            for (int i = 0; i < drones.Count; i++)
            {
                UtilityDrone? drone = drones[i];
                if (drone != null && drone.Kind == kind && drone.Attached) return true;
            }
            return false;
        }
        if (Time.unscaledTime > d.remoteUntil) return false;
        return kind == DroneKind.GhostValue
            ? d.hasRemoteGhost
            : kind == DroneKind.Silencer
                ? d.hasRemoteSilencer
                : kind == DroneKind.Anchor && d.hasRemoteAnchor;
    }
    /// <summary>
    /// One link per pair token, with the LinkA drone as A and the other link-kind drone as B.
    /// </summary>
    readonly Dictionary<int, LinkConstraint> links = [];
    /// <summary>
    /// Keyed by drone id. Remote link states for solo links are looked up under the negated drone
    /// id.
    /// </summary>
    readonly Dictionary<int, LinkConstraint> soloLinks = [];
    /// <summary>
    /// pairedDrones is rebuilt on every RefreshLinks. wasPaired is host-only and keeps drones that
    /// were paired while attached out of solo linking until they detach.
    /// </summary>
    readonly HashSet<int> pairedDrones = [], wasPaired = [];
    /// <summary>
    /// Shared overlap buffer, so at most 64 colliders are considered per search.
    /// </summary>
    static readonly Collider[] partnerHits = new Collider[64];
    readonly Dictionary<int, AnchorStabilizer> anchors = [];
    readonly Dictionary<int, PhysGrabObject> anchorTargets = [];
    /// <summary>
    /// Scratch list of keys to remove, filled during enumeration and applied afterwards, because a
    /// dictionary cannot change while it is enumerated.
    /// </summary>
    readonly List<int> staleKeys = [];
    /// <summary>
    /// Client-side mirror of the last accepted snapshot: drone states by drone id, link states by
    /// token, anchor modes by target id.
    /// </summary>
    readonly Dictionary<int, DroneState> remote = [];
    readonly Dictionary<int, LinkAnchorState> remoteAnchors = [];
    readonly Dictionary<int, AnchorMode> remoteAnchorModes = [];
    /// <summary>
    /// Field reference to the cart's private itemsInCart list, read without copying it.
    /// </summary>
    static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> CartItems = AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");
    float nextCatalog, nextBind, nextRequest, remoteUntil;
    bool wasHost, hasRemoteGhost, hasRemoteSilencer, hasRemoteAnchor;
    /// <summary>
    /// seq is the outgoing counter on the host and the last accepted sequence on a client.
    /// </summary>
    int seq, acceptedActor;
    double acceptedTime = -1d;
    string epoch = Guid.NewGuid().ToString("N"), acceptedEpoch = "";

    void Awake()
    {
        Instance = this;
        // Both frame-restore components live on the director's own object.
        gameObject.AddComponent<SilencerFrameRestore>();
        gameObject.AddComponent<AnchorFrameRestore>();
        Plugin.Log.LogInfo("Utility Drone native-scene director created.");
    }

    /// <summary>
    /// Joints and brakes are released before deactivation, because Destroy only takes effect at the
    /// end of the frame and the inactive objects must not act in the meantime.
    /// </summary>
    public void SceneChanged()
    {
        foreach (LinkConstraint? link in links.Values)
            if (link != null) { link.ReleaseJoint(); link.gameObject.SetActive(false); Destroy(link.gameObject); }
        foreach (LinkConstraint? solo in soloLinks.Values)
            if (solo != null) { solo.ReleaseJoint(); solo.gameObject.SetActive(false); Destroy(solo.gameObject); }
        soloLinks.Clear();
        EscortController.Clear();
        foreach (AnchorStabilizer? a in anchors.Values)
            if (a != null) { a.ReleaseBrake(); a.gameObject.SetActive(false); Destroy(a.gameObject); }
        links.Clear(); anchors.Clear(); anchorTargets.Clear(); staleKeys.Clear(); remote.Clear(); remoteAnchors.Clear(); remoteAnchorModes.Clear(); hasRemoteGhost = hasRemoteSilencer = hasRemoteAnchor = false;
        GhostExtraction.Clear(); GhostPhase.Clear(); SilencerSources.Clear(); SilencerTargets.ClearCache(); AnchorEnemySlow.Clear(); GhostVisual.Clear();
        // A new epoch and cleared acceptance state let the next snapshot through whatever its
        // sequence. A zero nextBind makes the next Update rebind at once.
        epoch = Guid.NewGuid().ToString("N"); seq = 0; acceptedTime = -1d; acceptedActor = 0; acceptedEpoch = ""; nextBind = nextRequest = 0f;
        // Clearing tokens stops any link from being rebuilt from pairings in the old scene.
        foreach (UtilityDrone? d in UtilityDrone.Active) if (d != null) d.PairToken = 0;
    }
    void Update()
    {
        // Registration is retried every 0.5 s until it succeeds. A thrown exception delays the
        // next attempt to 10.5 s later.
        if (!DroneAssets.Ready && Time.unscaledTime >= nextCatalog)
        {
            nextCatalog = Time.unscaledTime + .5f;
            try { DroneAssets.TryRegister(); }
            catch (Exception exception) { Plugin.Log.LogError("Drone registration failed: " + exception); nextCatalog += 10f; }
        }
        bool host = NativeAccess.Host;
        // When the host role changes, every joint, brake and escort is released, but the objects
        // stay. The next refresh keeps or destroys them under the new role's rules.
        if (host != wasHost)
        {
            foreach (LinkConstraint? link in links.Values) if (link != null) link.ReleaseJoint();
            foreach (LinkConstraint? solo in soloLinks.Values) if (solo != null) solo.ReleaseJoint();
            foreach (AnchorStabilizer? anchor in anchors.Values) if (anchor != null) anchor.ReleaseBrake();
            EscortController.Clear();
            // A new host epoch with seq back at zero is still accepted by clients, since Receive
            // compares sequence only within the same epoch.
            if (host) { epoch = Guid.NewGuid().ToString("N"); seq = 0; }
            wasHost = host;
        }
        // Cloaking and enemy slowing run every frame on the host, outside the throttle below.
        if (host)
        {
            GhostCloak.Apply();
            if (AnyAnchorActive) AnchorEnemySlow.Apply(AnchorFactor);
        }
        // Everything below runs at most five times per second.
        if (Time.unscaledTime < nextBind) return;
        nextBind = Time.unscaledTime + .2f;
        if (host)
        {
            // Settings are read again on every tick, so config changes apply without reloading.
            MaximumDistance = DroneRules.Distance(Plugin.LinkDistance.Value);
            NoiseFactor = DroneRules.Noise(Plugin.SilencerFactor.Value);
            AnchorFactor = DroneRules.AnchorStrength(Plugin.AnchorStrength.Value);
            // Tokens are bound before RefreshLinks, which groups drones by those tokens.
            foreach (UtilityDrone? d in UtilityDrone.Active) if (d != null) PairStore.Bind(d);
            RefreshLinks(); RefreshAnchors(); GhostExtraction.Refresh(); Broadcast();
        }
        else
        {
            // Once the snapshot has expired, the mirror and all tokens are dropped. RefreshLinks
            // then removes the links, because no link state remains.
            if (Time.unscaledTime > remoteUntil)
            {
                remote.Clear(); remoteAnchors.Clear(); remoteAnchorModes.Clear(); hasRemoteGhost = hasRemoteSilencer = hasRemoteAnchor = false;
                foreach (UtilityDrone? d in UtilityDrone.Active) if (d != null) d.PairToken = 0;
            }
            // A remote state is applied only when its kind matches the local drone, so a stale id
            // reused by a different kind is ignored.
            foreach (UtilityDrone? d in UtilityDrone.Active)
                if (d != null && remote.TryGetValue(d.Id, out DroneState? state) && state.Kind == d.Kind)
                {
                    d.PairToken = state.Token; NativeAccess.Present(d, state);
                }
            RefreshLinks(); RefreshAnchors(); GhostExtraction.Refresh();
            // A snapshot is requested at most every 3 s, on top of the broadcasts the host sends
            // on its own tick.
            if (Time.unscaledTime >= nextRequest) { nextRequest = Time.unscaledTime + 3f; DroneNetwork.RequestSnapshot(); }
        }
    }
    void FixedUpdate()
    {
        EscortController.Step();
        // Stabilizers are refreshed at the physics rate while any anchor is active, and also while
        // any remain, so leftover ones are removed promptly.
        if (AnyAnchorActive || anchors.Count > 0) RefreshAnchors();
        GhostPhase.Refresh(false);
    }
    void LateUpdate()
    {
        SilencerSources.ApplyFrame();
        GhostVisual.Refresh();
    }
    /// <summary>
    /// Joints touching the drone are released, but the link objects stay until the next
    /// RefreshLinks decides whether to destroy them.
    /// </summary>
    public void Release(UtilityDrone source)
    {
        foreach (LinkConstraint? link in links.Values)
            if (link != null && (link.A == source || link.B == source)) link.ReleaseJoint();
        foreach (LinkConstraint? solo in soloLinks.Values)
            if (solo != null && solo.A == source) solo.ReleaseJoint();
        if (source != null && source.Kind == DroneKind.Anchor) RefreshAnchors();
        if (source != null && source.Kind == DroneKind.GhostValue) GhostPhase.Refresh(true);
        GhostExtraction.Refresh(); SilencerSources.ReleaseInactive();
    }
    /// <summary>
    /// Each group keeps the first drone it sees for a token. Example: if two LinkA drones share
    /// token 5, only the first in Active order becomes primary.
    /// </summary>
    void RefreshLinks()
    {
        Dictionary<int, UtilityDrone> primary = [], secondary = [];
        foreach (UtilityDrone? d in UtilityDrone.Active)
            if (d != null && d.PairToken > 0 && DroneRules.Link(d.Kind))
            {
                Dictionary<int, UtilityDrone> group = d.Kind == DroneKind.LinkA ? primary : secondary;
                if (!group.ContainsKey(d.PairToken)) group.Add(d.PairToken, d);
            }
        bool host = NativeAccess.Host;
        // The keys are copied because links are removed inside the loop.
        foreach (int key in links.Keys.ToArray())
        {
            LinkConstraint link = links[key];
            // A link is destroyed when either side is missing or replaced. On the host it also
            // goes when either drone detaches. On a client it also goes when the host no longer
            // sends a state for the token.
            if (!primary.ContainsKey(key) || !secondary.ContainsKey(key) || link.A != primary[key] || link.B != secondary[key]
                || (host ? (!primary[key].Attached || !secondary[key].Attached) : !remoteAnchors.ContainsKey(key)))
            {
                link.ReleaseJoint(); link.gameObject.SetActive(false); Destroy(link.gameObject); links.Remove(key);
            }
        }
        // The host creates a link only for attached drones whose anchors are within
        // MaximumDistance. Example: at the default 6, anchors 6.5 apart get no link. Distance is
        // not checked again for existing links here.
        foreach (KeyValuePair<int, UtilityDrone> item in primary)
            if (secondary.TryGetValue(item.Key, out UtilityDrone? other) && !links.ContainsKey(item.Key)
                && (host
                    ? item.Value.Attached && other.Attached && Vector3.Distance(item.Value.Anchor, other.Anchor) <= MaximumDistance
                    : remoteAnchors.ContainsKey(item.Key)))
            {
                GameObject go = new("Link Drone pair " + item.Key);
                go.transform.SetParent(transform, false);
                LinkConstraint c = go.AddComponent<LinkConstraint>();
                c.A = item.Value; c.B = other; links.Add(item.Key, c);
            }
        pairedDrones.Clear();
        foreach (LinkConstraint? l in links.Values)
            if (l != null) { pairedDrones.Add(l.A.Id); if (l.B != null) pairedDrones.Add(l.B.Id); }
        // wasPaired gains the current pairs and loses detached drones, so a drone whose pair broke
        // stays out of solo linking until it detaches.
        if (host)
        { wasPaired.UnionWith(pairedDrones); foreach (UtilityDrone? d in UtilityDrone.Active) if (d != null && !d.Attached) wasPaired.Remove(d.Id); }
        else wasPaired.Clear();
        RefreshSoloLinks(host);
        // Clients drive each constraint from the host's reported state, or from null when none was
        // sent.
        if (!host)
        {
            foreach (KeyValuePair<int, LinkConstraint> item in links)
                item.Value.ReceiveAnchors(remoteAnchors.TryGetValue(item.Key, out LinkAnchorState? state) ? state : null);
            foreach (LinkConstraint solo in soloLinks.Values)
                solo.ReceiveAnchors(remoteAnchors.TryGetValue(solo.Key, out LinkAnchorState? state) ? state : null);
        }
    }
    /// <summary>
    /// A solo link is stale if its drone is gone, disabled, not a link kind, or now paired. On the
    /// host it is also stale if the drone detached, the partner is missing or inactive, or the
    /// partner is now the drone's own target. On a client it is also stale if the host sent no
    /// state under the negated id or names a different partner.
    /// </summary>
    void RefreshSoloLinks(bool host)
    {
        staleKeys.Clear();
        foreach (KeyValuePair<int, LinkConstraint> item in soloLinks)
        {
            LinkConstraint solo = item.Value; UtilityDrone? drone = solo != null ? solo.A : null;
            if (solo == null || drone == null || !drone.isActiveAndEnabled || !DroneRules.Link(drone.Kind) || pairedDrones.Contains(drone.Id)
                || (host
                    ? (!drone.Attached || solo.Partner == null || !solo.Partner.gameObject.activeInHierarchy || solo.Partner == drone.Target)
                    : !remoteAnchors.TryGetValue(-drone.Id, out LinkAnchorState? state) || solo.Partner == null || NativeAccess.Id(solo.Partner) != state.TargetB))
                staleKeys.Add(item.Key);
        }
        for (int i = 0; i < staleKeys.Count; i++)
        {
            LinkConstraint? solo = soloLinks[staleKeys[i]];
            if (solo != null) { solo.ReleaseJoint(); solo.gameObject.SetActive(false); Destroy(solo.gameObject); }
            soloLinks.Remove(staleKeys[i]);
        }
        staleKeys.Clear();
        // New solo links go to unpaired link drones. The host searches for a partner, while a
        // client takes the partner id the host reported, which requires a positive drone id
        // because the key is negated.
        foreach (UtilityDrone? drone in UtilityDrone.Active)
        {
            if (drone == null || !DroneRules.Link(drone.Kind) || pairedDrones.Contains(drone.Id) || soloLinks.ContainsKey(drone.Id))
                continue;
            PhysGrabObject? partner = null;
            if (host)
            {
                if (drone.Attached && !wasPaired.Contains(drone.Id)) partner = FindLinkPartner(drone);
            }
            else if (drone.Id > 0 && remoteAnchors.TryGetValue(-drone.Id, out LinkAnchorState? state))
                partner = NativeAccess.Physics(state.TargetB);
            if (partner == null) continue;
            GameObject go = new("Link Drone solo " + drone.Id);
            go.transform.SetParent(transform, false);
            LinkConstraint link = go.AddComponent<LinkConstraint>(); link.A = drone; link.Partner = partner;
            soloLinks.Add(drone.Id, link);
        }
    }
    /// <summary>
    /// Returns the candidate with the lowest DroneRules.PartnerScore, built from distance to the
    /// centre of mass and whether it is a cart. It returns null when the drone's target is missing,
    /// has no rigidbody, or belongs to an enemy.
    /// </summary>
    public PhysGrabObject? FindLinkPartner(UtilityDrone drone)
    {
        PhysGrabObject? origin = drone.Target;
        if (origin == null || origin.rb == null || origin.GetComponentInParent<EnemyParent>() != null) return null;
        Vector3 anchor = drone.Anchor;
        // ~0 queries every layer, and trigger colliders are skipped.
        int count = Physics.OverlapSphereNonAlloc(anchor,
            DroneRules.LinkSearchRadius(MaximumDistance), partnerHits, ~0, QueryTriggerInteraction.Ignore);
        PhysGrabObject? best = null;
        float score = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            Collider hit = partnerHits[i];
            // Each slot is cleared after it is read, so the static buffer keeps no colliders
            // between searches.
            partnerHits[i] = null!;
            PhysGrabObject? candidate = hit != null ? hit.GetComponentInParent<PhysGrabObject>() : null;
            // Candidates are skipped if they share the origin's object or rigidbody, are inactive,
            // are kinematic together with a kinematic origin, belong to an enemy, carry a hinge,
            // or fail the drone's own condition.
            if (candidate == null || candidate == origin || candidate.rb == null
                || candidate.rb == origin.rb || !candidate.gameObject.activeInHierarchy
                || (candidate.rb.isKinematic && origin.rb.isKinematic)
                || candidate.GetComponentInParent<EnemyParent>() != null
                || candidate.GetComponent<PhysGrabHinge>() != null)
                continue;
            if (!drone.CustomTargetingCondition(candidate.gameObject)) continue;
            float candidateScore = DroneRules.PartnerScore(
                Vector3.Distance(anchor, candidate.rb.worldCenterOfMass),
                candidate.GetComponent<PhysGrabCart>() != null);
            // The comparison is strict, so on a tie the first hit wins.
            if (candidateScore < score) { score = candidateScore; best = candidate; }
        }
        return best;
    }
    /// <summary>
    /// Builds one stabilizer per target id, even when several anchor drones share a target. On a
    /// client, the local drone must also be attached and the snapshot must report the target.
    /// </summary>
    internal void RefreshAnchors()
    {
        anchorTargets.Clear();
        bool host = NativeAccess.Host;
        if (host)
        {
            List<UtilityDrone> drones = UtilityDrone.Active;
            for (int i = 0; i < drones.Count; i++)
            {
                UtilityDrone? d = drones[i];
                if (d == null || d.Kind != DroneKind.Anchor || !d.Attached) continue;
                PhysGrabObject? target = d.Target;
                if (target == null || target.rb == null || !target.gameObject.activeInHierarchy) continue;
                int id = NativeAccess.Id(target);
                // The host skips targets whose id is 0.
                if (id != 0 && !anchorTargets.ContainsKey(id)) anchorTargets[id] = target;
            }
        }
        else if (Time.unscaledTime <= remoteUntil)
        {
            List<UtilityDrone> drones = UtilityDrone.Active;
            for (int i = 0; i < drones.Count; i++)
            {
                UtilityDrone? d = drones[i];
                if (d == null || d.Kind != DroneKind.Anchor || !d.Attached
                    || !remote.TryGetValue(d.Id, out DroneState? state) || state.Kind != DroneKind.Anchor
                    || !state.Attached || state.Target <= 0) continue;
                PhysGrabObject? target = NativeAccess.Physics(state.Target);
                if (target != null && !anchorTargets.ContainsKey(state.Target)) anchorTargets[state.Target] = target;
            }
        }
        staleKeys.Clear();
        // A stabilizer is stale when its target is no longer anchored, when it has been destroyed,
        // or when its id now maps to a different object.
        foreach (KeyValuePair<int, AnchorStabilizer> item in anchors)
            if (!anchorTargets.TryGetValue(item.Key, out PhysGrabObject? target)
                || item.Value == null || item.Value.Target != target) staleKeys.Add(item.Key);
        for (int i = 0; i < staleKeys.Count; i++)
        {
            int id = staleKeys[i];
            if (anchors.TryGetValue(id, out AnchorStabilizer? anchor) && anchor != null)
            { anchor.ReleaseBrake(); anchor.gameObject.SetActive(false); Destroy(anchor.gameObject); }
            anchors.Remove(id);
        }
        foreach (KeyValuePair<int, PhysGrabObject> item in anchorTargets)
        {
            if (anchors.ContainsKey(item.Key)) continue;
            GameObject go = new("Anchor Drone stabilizer " + item.Key);
            go.transform.SetParent(transform, false);
            AnchorStabilizer a = go.AddComponent<AnchorStabilizer>();
            a.Target = item.Value; anchors.Add(item.Key, a);
        }
        // Clients take each stabilizer's mode from the host, defaulting to Off.
        if (!host)
            foreach (KeyValuePair<int, AnchorStabilizer> item in anchors)
                if (item.Value != null)
                    item.Value.ReceiveMode(remoteAnchorModes.TryGetValue(item.Key, out AnchorMode mode) ? mode : AnchorMode.Off);
    }
    /// <summary>
    /// Builds a one-line debug summary. Example shape: "Off(reason) joint=False kinematic=True",
    /// followed by break and hinge details when present.
    /// </summary>
    public string AnchorDiagnostics(PhysGrabObject target)
    {
        if (target == null) return "no target";
        int id = NativeAccess.Id(target);
        if (!anchors.TryGetValue(id, out AnchorStabilizer? anchor) || anchor == null) return "no stabilizer";
        return anchor.Mode + (anchor.Mode == AnchorMode.Off ? "(" + anchor.OffReason + ")" : "")
            + " joint=" + (anchor.Joint != null)
            + " kinematic=" + (target.rb != null && target.rb.isKinematic)
            + (anchor.LastBreakaway != "" ? " lastBreak=" + anchor.LastBreakaway : "")
            + (target.GetComponent<PhysGrabHinge>() is { } hinge
                ? " hingeBroken=" + NativeAccess.HingeBroken(hinge) + " hingeDead=" + NativeAccess.HingeDead(hinge)
                : "");
    }
    /// <summary>Mode a target's Anchor stabilization is currently in.</summary>
    public AnchorMode AnchorState(PhysGrabObject? target)
    {
        if (target == null) return AnchorMode.Off;
        int id = NativeAccess.Id(target);
        return anchors.TryGetValue(id, out AnchorStabilizer? anchor) && anchor != null
            ? anchor.Mode : AnchorMode.Off;
    }
    /// <summary>
    /// On the host, a Silencer matches its own object or any item in the cart it silences,
    /// GhostValue compares CargoTarget, and other kinds compare Target. On a client, a non-Silencer
    /// state matches only physics targets by id, and the drone must also exist and be enabled
    /// locally.
    /// </summary>
    public bool HasEffect(Component? target, DroneKind kind)
    {
        if (target == null) return false;
        if (NativeAccess.Host)
        {
            List<UtilityDrone> drones = UtilityDrone.Active;
            for (int i = 0; i < drones.Count; i++)
            {
                UtilityDrone? d = drones[i];
                if (d != null && d.Kind == kind && d.Attached
                    && (kind == DroneKind.Silencer
                        ? SilencerTargets.Same(d.AttachedObject, target) || InSilencedCart(d.AttachedObject, target)
                        : kind == DroneKind.GhostValue ? d.CargoTarget == target : d.Target == target)) return true;
            }
        }
        else if (Time.unscaledTime <= remoteUntil)
            foreach (DroneState binding in remote.Values)
                if (binding.Kind == kind && binding.Attached
                    && ((kind == DroneKind.Silencer
                            ? SilencerTargets.Same(NativeAccess.SnapshotTarget(binding), target)
                                || InSilencedCart(NativeAccess.SnapshotTarget(binding), target)
                            : binding.TargetType == DroneTargetType.Physics
                                && binding.Target == NativeAccess.Id(target)))
                    && UtilityDrone.Active.Any(d => d != null && d.Id == binding.Drone && d.isActiveAndEnabled)) return true;
        return false;
    }
    /// <summary>
    /// Clients resolve a target only from a live, kind-matching, attached physics state. The host
    /// uses CargoTarget directly.
    /// </summary>
    public PhysGrabObject? EffectTarget(UtilityDrone drone)
    {
        if (!NativeAccess.Host)
            return Time.unscaledTime <= remoteUntil
                    && remote.TryGetValue(drone.Id, out DroneState? state)
                    && state.Kind == drone.Kind && state.Attached && state.TargetType == DroneTargetType.Physics
                ? NativeAccess.Physics(state.Target) : null;
        return drone.Attached ? drone.CargoTarget : null;
    }
    /// <summary>Cart that a Silencer Drone is silencing right now.</summary>
    public static PhysGrabCart? SilencedCart(Component? attached) =>
        attached is PhysGrabObject item && item != null ? item.GetComponent<PhysGrabCart>() : null;
    /// <summary>The items currently stowed in <paramref name="cart"/>.</summary>
    public static IReadOnlyList<PhysGrabObject>? CartContents(PhysGrabCart? cart) =>
        cart != null ? CartItems(cart) : null;
    /// <summary>True if <paramref name="target"/> is an item stowed in the cart <paramref name="attached"/>.</summary>
    static bool InSilencedCart(Component? attached, Component? target)
    {
        // The cart and item drones never count as contents. The target is first resolved to its
        // root object and then compared by reference.
        IReadOnlyList<PhysGrabObject>? items = CartContents(SilencedCart(attached));
        if (items == null || items.Count == 0 || target == null) return false;
        if (SilencerTargets.Root(target) is not PhysGrabObject root || root == null || root == attached
            || root.GetComponent<ItemDrone>() != null) return false;
        for (int i = 0; i < items.Count; i++) if (items[i] == root) return true;
        return false;
    }
    /// <summary>
    /// The host reads the attached object directly, while a client resolves the target from the
    /// snapshot within the validity window.
    /// </summary>
    public Component? GhostTarget(UtilityDrone drone)
    {
        if (drone.Kind != DroneKind.GhostValue) return null;
        if (!NativeAccess.Host)
            return Time.unscaledTime <= remoteUntil
                    && remote.TryGetValue(drone.Id, out DroneState? state)
                    && state.Kind == DroneKind.GhostValue && state.Attached
                ? NativeAccess.SnapshotTarget(state) : null;
        return drone.Attached ? drone.AttachedObject : null;
    }
    public Component? SilencerTarget(UtilityDrone drone)
    {
        if (drone.Kind != DroneKind.Silencer) return null;
        if (!NativeAccess.Host)
            return Time.unscaledTime <= remoteUntil
                    && remote.TryGetValue(drone.Id, out DroneState? state)
                    && state.Kind == DroneKind.Silencer && state.Attached
                ? NativeAccess.SnapshotTarget(state) : null;
        return drone.Attached ? drone.AttachedObject : null;
    }
    /// <summary>
    /// Sends only as host in a multiplayer session, and each call consumes a new sequence number.
    /// The pair store is copied, so later changes do not alter a snapshot already built.
    /// </summary>
    public void Broadcast()
    {
        if (!NativeAccess.Host || !NativeAccess.Multiplayer) return;
        DroneSnapshot snapshot = new()
        { Epoch = epoch, Sequence = ++seq, Scene = SceneManager.GetActiveScene().name, Time = PhotonNetwork.Time,
          MaxDistance = MaximumDistance, Noise = NoiseFactor, Anchor = AnchorFactor,
          Pairs = PairStore.Data != null ? new(PairStore.Data) : [] };
        foreach (UtilityDrone? d in UtilityDrone.Active)
        {
            // Drones without a positive id are left out, because clients could not match them.
            if (d == null || d.Id <= 0) continue;
            Vector3 hit = NativeAccess.SnapshotHit(d);
            // Mode is sent only for an attached Anchor drone whose target has a stabilizer, and is
            // 0 otherwise.
            int mode = d.Kind == DroneKind.Anchor && d.Attached && d.Target != null
                && anchors.TryGetValue(NativeAccess.Id(d.Target), out AnchorStabilizer? a) && a != null
                ? (int)a.Mode : 0;
            snapshot.Drones.Add(new()
            { Drone = d.Id, Kind = d.Kind, Token = d.PairToken, Target = d.Attached && d.AttachedObject != null
                    ? NativeAccess.Id(d.AttachedObject) : 0, Attached = d.Attached,
              TargetType = d.AttachedObject is PlayerAvatar ? DroneTargetType.Player : DroneTargetType.Physics,
              Collider = d.Attached && d.PlayerTarget == null ? NativeAccess.TargetCollider(d.Drone) : -1,
              State = (int)d.Drone.currentState, Mode = mode, Powered = d.Powered,
              Battery = Mathf.Clamp(d.Battery.batteryLife, 0f, 100f), X = hit.x, Y = hit.y, Z = hit.z });
        }
        // Both paired and solo link states go into one list, which Receive stores by token.
        foreach (LinkConstraint? link in links.Values)
            if (link != null && link.Snapshot() is { } state) snapshot.Links.Add(state);
        foreach (LinkConstraint? solo in soloLinks.Values)
            if (solo != null && solo.Snapshot() is { } state) snapshot.Links.Add(state);
        DroneNetwork.Broadcast(snapshot);
    }
    /// <summary>
    /// Rejects invalid or other-scene snapshots. From the same actor it also rejects older times
    /// and non-increasing sequences within an epoch. Example: after epoch E, seq 7, another E/7 is
    /// refused, while F/1 with a later time is accepted. A different actor skips the ordering
    /// checks.
    /// </summary>
    public bool Receive(DroneSnapshot snapshot, int actor)
    {
        if (!DroneNetwork.Valid(snapshot, PhotonNetwork.Time) || snapshot.Scene != SceneManager.GetActiveScene().name
            || (actor == acceptedActor && (snapshot.Time < acceptedTime
                || (snapshot.Epoch == acceptedEpoch && snapshot.Sequence <= seq)))) return false;
        acceptedActor = actor; acceptedEpoch = snapshot.Epoch; acceptedTime = snapshot.Time; seq = snapshot.Sequence;
        MaximumDistance = snapshot.MaxDistance; NoiseFactor = snapshot.Noise; AnchorFactor = snapshot.Anchor;
        // Each accepted snapshot replaces the mirror entirely and keeps it valid for 2 s.
        remoteUntil = Time.unscaledTime + 2f; remote.Clear(); remoteAnchors.Clear(); remoteAnchorModes.Clear(); hasRemoteGhost = hasRemoteSilencer = hasRemoteAnchor = false;
        foreach (DroneState state in snapshot.Drones)
        {
            remote[state.Drone] = state;
            // Every state is stored, but the activity flags and anchor modes count only attached,
            // powered drones with battery left.
            if (state.Attached && state.Powered && state.Battery > 0f)
            {
                if (state.Kind == DroneKind.GhostValue) hasRemoteGhost = true;
                else if (state.Kind == DroneKind.Silencer) hasRemoteSilencer = true;
                else if (state.Kind == DroneKind.Anchor) { hasRemoteAnchor = true; if (state.Target > 0) remoteAnchorModes[state.Target] = (AnchorMode)state.Mode; }
            }
        }
        foreach (LinkAnchorState item in snapshot.Links) remoteAnchors[item.Token] = item;
        foreach (UtilityDrone? d in UtilityDrone.Active)
            if (d != null) d.PairToken = remote.TryGetValue(d.Id, out DroneState? state) && state.Kind == d.Kind ? state.Token : 0;
        Dictionary<string, int>? pairs = PairStore.Data;
        // The local pair store is overwritten in place with the host's pairs.
        if (pairs != null) { pairs.Clear(); foreach (KeyValuePair<string, int> pair in snapshot.Pairs) pairs.Add(pair.Key, pair.Value); }
        return true;
    }
    /// <summary>
    /// Runs the full scene teardown before the singleton is cleared.
    /// </summary>
    void OnDestroy() { SceneChanged(); if (Instance == this) Instance = null; }
}
