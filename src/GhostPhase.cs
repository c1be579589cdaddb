/*
 * Makes ghost-covered cargo non-solid for players. It rescans at most every 0.1 s, building the
 * set of wanted cargo–player collider pairs, and records in owned each pair it switched off. Owned
 * pairs no longer wanted are re-enabled only once the player is clear of the cargo. GroundOverlap
 * is spliced into the player grounding check, so local players never stand on such cargo.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones;

// Lets players pass through ghost-covered cargo. Each non-trigger collider of
// the cargo is ignored against each player collider, one owned pair per key,
// and only pairs created here are ever restored.
public static class GhostPhase
{
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Tumble =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    /// <summary>
    /// Local is true when the pair's player collider belongs to this machine's player.
    /// IgnoreLocalGround reads it.
    /// </summary>
    private sealed class Pair
    {
        public Collider Cargo, Player;
        public PhysGrabObject Target;
        public bool Local;
    }
    private static readonly Dictionary<long, Pair> owned = new Dictionary<long, Pair>();
    private static readonly HashSet<long> desired = new HashSet<long>();
    /// <summary>
    /// Maps each player collider to its local flag. A collider reached from both a local and a
    /// remote root stays local.
    /// </summary>
    private static readonly Dictionary<Collider, bool> players = new Dictionary<Collider, bool>();
    private static readonly List<long> remove = new List<long>();
    private static float nextScan;
    public static int OwnedCollisionPairs => owned.Count;
    /// <summary>
    /// The cargo ID fills the high 32 bits and the player ID the low 32. Casting to uint first
    /// stops a negative ID from sign-extending into the other half. For example, player ID 5 sets
    /// only the low bits to 5.
    /// </summary>
    private static long Key(Collider cargo, Collider player) =>
        (((long)(uint)cargo.GetInstanceID()) << 32) | (uint)player.GetInstanceID();

    private static void AddPlayers(Component root, bool local)
    {
        if (root == null) return;
        // The search includes inactive children, and the check below then drops them.
        foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || c.isTrigger) continue;
            players[c] = players.TryGetValue(c, out bool old) ? old || local : local;
        }
    }

    public static void Refresh(bool immediate = false)
    {
        if (owned.Count == 0 && !DroneDirector.AnyGhostActive) return;
        // Rescan at most ten times a second unless forced.
        if (!immediate && Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 0.1f;
        players.Clear();
        desired.Clear();
        // In multiplayer only the own avatar is local; the PlayerController
        // singleton covers singleplayer.
        if (GameDirector.instance != null) foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            if (p == null) continue;
            bool local = !NativeAccess.Multiplayer ||
                         p.photonView != null && p.photonView.IsMine;
            // The avatar, its tumble body and its phys pusher each contribute their colliders.
            AddPlayers(p, local); AddPlayers(Tumble(p), local);
            AddPlayers(p.playerPhysPusher, local);
        }
        AddPlayers(PlayerController.instance, true);

        DroneDirector owner = DroneDirector.Instance;
        if (owner != null)
            foreach (UtilityDrone d in UtilityDrone.Active)
            {
                if (d == null || d.Kind != DroneKind.GhostValue) continue;
                // Only the object the drone currently affects is made non-solid, and only while
                // the effect holds.
                PhysGrabObject target = owner.EffectTarget(d);
                if (target == null || !owner.HasEffect(target, DroneKind.GhostValue)) continue;
                foreach (Collider c in target.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || !c.enabled || c.isTrigger ||
                        !c.gameObject.activeInHierarchy ||
                        c.attachedRigidbody != target.rb) continue;
                    foreach (KeyValuePair<Collider,bool> p in players)
                    {
                        long key = Key(c, p.Key);
                        desired.Add(key);
                        if (owned.TryGetValue(key, out Pair existing))
                        {
                            // The flag is refreshed, and the ignore is reapplied if something
                            // turned collision back on.
                            existing.Local = p.Value;
                            if (!Physics.GetIgnoreCollision(c,p.Key)) Physics.IgnoreCollision(c,p.Key,true);
                            continue;
                        }
                        // Never clear a native pair we did not create.
                        if (Physics.GetIgnoreCollision(c, p.Key)) continue;
                        Physics.IgnoreCollision(c, p.Key, true);
                        owned.Add(key, new Pair { Cargo=c, Player=p.Key,
                            Target=target, Local=p.Value });
                    }
                }
            }

        remove.Clear();
        foreach (KeyValuePair<long,Pair> pair in owned)
        {
            Pair o=pair.Value;
            // A pair no longer wanted is restored once the player is clear of
            // the cargo; pairs with a vanished side are simply dropped.
            if (!desired.Contains(pair.Key))
            {
                if (!Alive(o.Cargo) || !Alive(o.Player)) remove.Add(pair.Key);
                else if (!Overlapping(o.Player,o.Cargo))
                {
                    Physics.IgnoreCollision(o.Cargo,o.Player,false);
                    remove.Add(pair.Key);
                }
            }
        }
        foreach (long key in remove)
            owned.Remove(key);
    }

    private static bool Alive(Collider c) =>
        c != null && c.enabled && c.gameObject.activeInHierarchy;

    // The bounds must intersect; for primitive and convex mesh shapes the
    // exact penetration test decides, other shapes count as overlapping.
    private static bool Overlapping(Collider player, Collider cargo)
    {
        if (!player.bounds.Intersects(cargo.bounds)) return false;
        if (player is CapsuleCollider || player is BoxCollider || player is SphereCollider ||
            player is MeshCollider mesh && mesh.convex)
            return Physics.ComputePenetration(player,player.transform.position,
                player.transform.rotation,cargo,cargo.transform.position,
                cargo.transform.rotation,out _,out _);
        return true;
    }

    /// <summary>
    /// Returns true for a collider whose grab object is ghost-covered now, or one that still has a
    /// live owned pair with a local player. Lingering pairs therefore keep the cargo walk-through
    /// until they are restored.
    /// </summary>
    public static bool IgnoreLocalGround(Collider c)
    {
        if (owned.Count == 0 && !DroneDirector.AnyGhostActive) return false;
        PhysGrabObject g = c != null ? c.GetComponentInParent<PhysGrabObject>() : null;
        if (g == null) return false;
        if (DroneDirector.Instance?.HasEffect(g, DroneKind.GhostValue) == true) return true;
        foreach (Pair p in owned.Values)
            if (p.Local && p.Target == g && Alive(p.Player)) return true;
        return false;
    }

    // Ground overlap that leaves out ghost-covered cargo; the original array
    // is returned untouched when nothing is dropped.
    public static Collider[] GroundOverlap(Vector3 position, float radius, int mask,
        QueryTriggerInteraction query)
    {
        Collider[] raw = Physics.OverlapSphere(position, radius, mask, query);
        if (raw.Length == 0 || owned.Count == 0 && !DroneDirector.AnyGhostActive) return raw;
        List<Collider> kept = null;
        for (int i = 0; i < raw.Length; i++)
        {
            Collider c = raw[i];
            if (IgnoreLocalGround(c))
            {
                // The filtered list is built only on the first dropped collider, by copying the
                // ones before it.
                if (kept == null)
                {
                    kept = new List<Collider>(raw.Length - 1);
                    for (int j = 0; j < i; j++) kept.Add(raw[j]);
                }
            }
            else kept?.Add(c);
        }
        return kept == null ? raw : kept.ToArray();
    }

    /// <summary>
    /// Only pairs with both sides alive are re-enabled. Resetting nextScan lets the next Refresh
    /// scan at once.
    /// </summary>
    public static void Clear()
    {
        foreach (Pair pair in owned.Values)
            if (Alive(pair.Cargo) && Alive(pair.Player))
                Physics.IgnoreCollision(pair.Cargo, pair.Player, false);
        owned.Clear();
        desired.Clear();
        players.Clear();
        remove.Clear();
        nextScan = 0f;
    }
}

/// <summary>
/// Patches GroundedCheck when it exists. Otherwise it patches the MoveNext of the ColliderCheck
/// coroutine.
/// </summary>
[HarmonyPatch]
internal static class GhostGrounding
{
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(PlayerCollisionGrounded), "GroundedCheck") ??
        AccessTools.EnumeratorMoveNext(
            AccessTools.Method(typeof(PlayerCollisionGrounded), "ColliderCheck"));

    /// <summary>
    /// Swaps the one four-argument OverlapSphere call for GroundOverlap, which has the same
    /// parameters and return. The stack is unchanged, and the opcode becomes Call because the
    /// replacement is static.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphere),
            new[] { typeof(Vector3), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
        var replacement = AccessTools.Method(typeof(GhostPhase), nameof(GhostPhase.GroundOverlap));
        int matches = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
                matches++;
            }
            yield return instruction;
        }
        // The count is checked after every instruction has been yielded. If there is not exactly
        // one match, patching fails instead of leaving grounding unfiltered or filtered twice.
        if (matches != 1)
            throw new System.InvalidOperationException("Native grounding changed; expected one overlap call, found " + matches);
    }
}
