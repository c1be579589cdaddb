/*
 * Clones a drone item from the game catalog into four custom drone items, registers them through
 * REPOLib and keeps them bound in the current StatsManager item dictionary. Four Harmony hooks
 * call TryRegister around the game's catalog, truck, shop and purchased-item passes, and the
 * director's Update retries it every half second until Ready holds. On the host the director binds
 * pairs, rebuilds link constraints and broadcasts a snapshot. Clients instead apply the latest
 * accepted snapshot, dropping it after two seconds and requesting a new one every three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones;

// Mirror the catalog immediately before the native value and shop passes.
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadItemsFromFolder))]
internal static class NativeCatalogReady
{ private static void Postfix() { try { DroneAssets.TryRegister(); } catch (Exception error) { Plugin.Log.LogError("Drone registration failed: " + error); } } }

/// <summary>
/// Runs before items are initialized so the drone items are already in the catalog; exceptions are
/// logged instead of escaping into the game method.
/// </summary>
[HarmonyPatch(typeof(ItemManager), nameof(ItemManager.ItemsInitialize))]
internal static class TruckCatalogReady
{ private static void Prefix() { try { DroneAssets.TryRegister(); } catch (Exception error) { Plugin.Log.LogError("Drone registration failed: " + error); } } }

/// <summary>
/// Runs before the shop reads the catalog, so the drones can be offered in stock.
/// </summary>
[HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
internal static class ShopCatalogReady
{ private static void Prefix() { try { DroneAssets.TryRegister(); } catch (Exception error) { Plugin.Log.LogError("Drone registration failed: " + error); } } }

/// <summary>
/// Runs before purchased items are read, so owned drones resolve against the current dictionary.
/// </summary>
[HarmonyPatch(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems))]
internal static class OwnedCatalogReady
{ private static void Prefix() { try { DroneAssets.TryRegister(); } catch (Exception error) { Plugin.Log.LogError("Drone registration failed: " + error); } } }

public static class DroneAssets
{
    /// <summary>
    /// These strings become both the prefab name and the Item name, and that name is the key used
    /// in itemDictionary.
    /// </summary>
    public const string LinkAName = "Item Utility Link A";
    public const string LinkBName = "Item Utility Link B";
    /// <summary>
    /// Holds one template per kind; entries are only added after a successful registration and are
    /// never removed here.
    /// </summary>
    public static readonly Dictionary<DroneKind, Item> Registered = [];
    public static string Status { get; private set; } = "Waiting for native catalog";
    /// <summary>
    /// Inactive, DontDestroyOnLoad parent, so the cloned prefabs stay dormant and survive scene
    /// loads.
    /// </summary>
    private static Transform holder;

    /// <summary>
    /// Needs four entries, each with a live prefab; a destroyed prefab compares equal to null in
    /// Unity and drops this to false.
    /// </summary>
    private static bool TemplatesReady => Registered.Count == 4 &&
        Registered.Values.All(i => i != null && i.prefab?.Prefab != null);
    /// <summary>
    /// Also requires the current StatsManager to map each item's name to this exact instance, so a
    /// new StatsManager or an overwritten entry makes it false and triggers a rebind.
    /// </summary>
    public static bool Ready => TemplatesReady &&
        StatsManager.instance != null &&
        Registered.Values.All(i => StatsManager.instance.itemDictionary
            .TryGetValue(i.name, out var current) && current == i);

    /// <summary>
    /// For every StatsManager dictionary whose key starts with "item", records whether itemName was
    /// present and its old value. The returned actions put back that value or remove the key,
    /// rolling those dictionaries back to their prior state for this name.
    /// </summary>
    private static List<Action> PreserveExistingStats(string itemName)
    {
        var undo = new List<Action>();
        // With no StatsManager there is nothing to record, so the empty list restores nothing.
        if (StatsManager.instance == null) return undo;
        foreach (var pair in NativeAccess.Dictionaries(StatsManager.instance))
            if (pair.Key.StartsWith("item", StringComparison.Ordinal))
            {
                // These locals are declared inside the loop, so each closure captures its own
                // dictionary and old value.
                var data = pair.Value; bool existed = data.TryGetValue(itemName, out int old);
                undo.Add(() => { if (existed) data[itemName] = old; else data.Remove(itemName); });
            }
        return undo;
    }

    /// <summary>
    /// Returns true only when binding leaves the catalog Ready; a false result is retried by the
    /// director's Update.
    /// </summary>
    public static bool TryRegister()
    {
        if (StatsManager.instance == null) { Status = "Waiting for StatsManager"; return false; }
        // Templates are built once; after all four exist, later calls only rebind them into the
        // current catalog.
        if (!TemplatesReady)
        {
            // Candidate sources are catalog drones that are not already utility drones, so the
            // clones never copy each other; the ordinal name sort makes the pick the same on every
            // machine.
            var budget = Items.AllItems.Where(i => i != null &&
                i.prefab?.Prefab?.GetComponent<ItemDrone>() != null &&
                i.prefab.Prefab.GetComponent<UtilityDrone>() == null)
                .OrderBy(i => i.name, StringComparer.Ordinal).ToArray();
            // Prefers a zero-gravity drone, otherwise the first candidate by name.
            var zero = budget.FirstOrDefault(i => i.prefab.Prefab.GetComponent<ItemDroneZeroGravity>() != null)
                ?? budget.FirstOrDefault();
            // No candidate drone yet means no templates can be built, so this returns false and
            // the next retry tries again.
            if (zero == null) { Status = $"Native drone unavailable; catalog count={Items.AllItems.Count}"; return false; }
            if (holder == null) { var g = new GameObject("Utility Drone dormant templates"); g.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(g); holder = g.transform; }
            // Only missing kinds are built, so a run that stopped partway resumes without a second
            // Add for a kind, which the dictionary would reject.
            foreach (DroneKind kind in Enum.GetValues(typeof(DroneKind))) if (!Registered.ContainsKey(kind)) Register(zero, kind);
        }
        return BindCurrentCatalog();
    }

    /// <summary>
    /// Writes each template into itemDictionary under its name. A slot holding a different non-null
    /// item stops the loop with a conflict status and leaves later templates unbound.
    /// </summary>
    private static bool BindCurrentCatalog()
    {
        var store = StatsManager.instance; if (store == null) return false;
        foreach (var item in Registered.Values)
        {
            if (store.itemDictionary.TryGetValue(item.name, out var current) && current != null && current != item)
            { Status = "Conflicting native item ID: " + item.name; return false; }
            store.itemDictionary[item.name] = item;
        }
        Status = "Ready: four persistent drone templates in the current item catalog";
        // Ready is checked again here, so true means all four names resolve to these instances.
        return Ready;
    }

    /// <summary>
    /// Silencer is green, GhostValue purple, and both link kinds share orange.
    /// </summary>
    public static Color Color(DroneKind kind) => kind == DroneKind.Silencer
        ? new Color(.20f, .95f, .55f) : kind == DroneKind.GhostValue ? new Color(.65f, .45f, 1f) : new Color(1f, .65f, .12f);
    /// <summary>
    /// Builds one template by cloning the source prefab and Item, then rewriting name, text, price,
    /// colors, targeting and battery before registering through REPOLib.
    /// </summary>
    private static void Register(Item source, DroneKind kind)
    {
        var prefab = UnityEngine.Object.Instantiate(source.prefab.Prefab, holder, false);
        // The clone is active itself, but its parent holder is inactive, so its components stay
        // dormant until the prefab is instantiated elsewhere.
        prefab.SetActive(true);
        // LinkA and LinkB get the fixed names; other kinds use the enum name, for example
        // GhostValue becomes "Item Utility GhostValue".
        prefab.name = kind == DroneKind.LinkA ? LinkAName : kind == DroneKind.LinkB ? LinkBName
            : $"Item Utility {kind}";
        // Renaming the Item to the prefab name makes it the same key that BindCurrentCatalog and
        // Ready look up.
        var item = UnityEngine.Object.Instantiate(source); ((UnityEngine.Object)item).name = prefab.name;
        // LinkA falls through to the last branch and is shown as the A + B set.
        item.itemName = kind == DroneKind.Silencer ? "Silencer Drone"
            : kind == DroneKind.GhostValue ? "Ghost Drone"
            : kind == DroneKind.LinkB ? "Link Drone B" : "Link Drone Set (A + B)";
        item.itemNameLocalized = null; item.description = DroneRules.Link(kind)
            ? "A + B towing kit: link carts, valuables, weapons, tools or physical enemies. Cable fits the gap and reels cargo while grabbed. Enemies tug back and use extra power. Turn either off to release."
            : kind == DroneKind.GhostValue
                ? "Players can pass through this valuable while it is attached. Floors, walls, carts, grabbing and actual value stay normal. Also holds its extraction until switched off."
                : "Quiet this player's voice and body sounds, or this valuable, item, weapon or enemy's own sounds. Nearby enemies hear less of that noise. Does not deafen the target or change damage.";
        // The value asset is cloned before editing so the source drone's price is untouched. Min
        // and max are equal, fixing the price at 4500 for links, 2500 for Ghost and 3500 for
        // Silencer.
        item.value = UnityEngine.Object.Instantiate(source.value); item.value.valueMin = item.value.valueMax = DroneRules.Link(kind) ? 4500 : kind == DroneKind.GhostValue ? 2500 : 3500;
        // The color preset is cloned for the same reason; the dark tone is the kind color scaled
        // to 60%.
        item.colorPreset = UnityEngine.Object.Instantiate(source.colorPreset); item.colorPreset.colorMain = Color(kind); item.colorPreset.colorLight = Color(kind); item.colorPreset.colorDark = Color(kind) * .6f;
        // LinkB has a shop stock of 0, so it never appears in the shop; the other kinds stock up
        // to 3.
        item.maxAmount = 24; item.maxAmountInShop = kind == DroneKind.LinkB ? 0 : 3;
        item.minPlayerCount = 1; item.disabled = false; item.maxPurchase = false;
        item.physicalItem = true; item.itemSecretShopType = SemiFunc.itemSecretShopType.none;
        // The copied attributes still point at the source Item until this line repoints them.
        var attributes = prefab.GetComponent<ItemAttributes>(); attributes.item = item;
        // Remove the copied drone's own behaviour variants and targeting conditions before registering.
        foreach (var component in prefab.GetComponents<MonoBehaviour>())
            if ((component is not ItemDrone && component.GetType().Name.StartsWith("ItemDrone", StringComparison.Ordinal)) || component is ITargetingCondition)
                UnityEngine.Object.DestroyImmediate(component);

        // Silencer targets players, enemies, valuables and non-valuables. Links target enemies,
        // valuables and non-valuables, and Ghost only valuables.
        var native = prefab.GetComponent<ItemDrone>();
        native.targetPlayers = kind == DroneKind.Silencer;
        native.targetEnemies = DroneRules.Link(kind) || kind == DroneKind.Silencer;
        native.targetValuables = true;
        native.targetNonValuables = DroneRules.Link(kind) || kind == DroneKind.Silencer;
        // The drain preset is cloned before changing its rate, so the source drone keeps its own
        // drain; links drain at .12 and the rest at .15.
        native.batteryDrainPreset = UnityEngine.Object.Instantiate(native.batteryDrainPreset);
        native.batteryDrainPreset.batteryDrainRate = DroneRules.Link(kind) ? .12f : .15f;
        native.droneIcon = DroneVisuals.Icon(kind);
        attributes.icon = null;
        var behaviour = prefab.AddComponent<UtilityDrone>(); behaviour.Kind = kind;
        // Snapshot is taken before registering so the finally block can roll back the per-item
        // stat entries.
        var stats = PreserveExistingStats(item.name);
        PrefabRef registered = null;
        // The finally block restores the stats whether RegisterItem returns or throws, and on a
        // null result or exception it destroys both clones so nothing half-built remains.
        try { registered = Items.RegisterItem(attributes); }
        finally { foreach (var restore in stats) restore(); if (registered is null) { UnityEngine.Object.Destroy(prefab); UnityEngine.Object.Destroy(item); } }
        // A failed registration destroys its clones; a null result throws and the caller logs it,
        // and a throw in Update delays its next retry by 10 seconds.
        if (registered is null) throw new InvalidOperationException("Cannot register " + prefab.name);
        // Only a successful registration is recorded, so a failed kind stays missing and is
        // rebuilt on a later call.
        item.prefab = registered; Registered.Add(kind, item);
        Plugin.Log.LogInfo($"Registered {item.itemName}; shop stock={item.maxAmountInShop}");
    }
}

/// <summary>Scene-owned authority, binding, engine settings, and active remote snapshot cache.</summary>
[DefaultExecutionOrder(10000)]
public sealed class DroneDirector : MonoBehaviour
{
    /// <summary>
    /// Keyed by pair token; each entry is a LinkConstraint object parented under the director.
    /// </summary>
    private readonly Dictionary<int, LinkConstraint> links = [];
    /// <summary>
    /// Keyed by drone Id, from the last accepted host snapshot; only used on clients.
    /// </summary>
    private readonly Dictionary<int, DroneState> remote = [];
    /// <summary>
    /// Keyed by link token, from the same snapshot.
    /// </summary>
    private readonly Dictionary<int, LinkAnchorState> remoteAnchors = [];
    public static DroneDirector Instance { get; private set; }
    /// <summary>
    /// Defaults until the host reads its config or a client accepts a snapshot.
    /// </summary>
    public float MaximumDistance { get; private set; } = 6;
    public float NoiseFactor { get; private set; } = .08f;
    public IReadOnlyDictionary<int, LinkConstraint> Links => links;
    /// <summary>
    /// Throttle deadlines in unscaled time, so pausing or time scaling does not stall them.
    /// </summary>
    private float nextCatalog, nextBind, nextRequest, remoteUntil;
    private bool wasHost;
    /// <summary>
    /// On the host, seq counts outgoing snapshots; on a client it holds the last accepted sequence.
    /// </summary>
    private int seq, acceptedActor;
    private double acceptedTime = -1;
    /// <summary>
    /// Random per host session and scene, letting receivers tell a restarted sequence apart from an
    /// old one.
    /// </summary>
    private string epoch = Guid.NewGuid().ToString("N"), acceptedEpoch = "";

    private void Awake()
    { Instance = this; gameObject.AddComponent<SilencerFrameRestore>(); Plugin.Log.LogInfo("Utility Drone native-scene director created."); }

    /// <summary>
    /// Tears down all links and cached or static effect state. A fresh epoch and zeroed ordering
    /// mean the next snapshot is accepted as new, and the zeroed deadlines make the next Update
    /// bind and request immediately.
    /// </summary>
    public void SceneChanged()
    {
        foreach (var link in links.Values)
            if (link != null) { link.ReleaseJoint(); link.gameObject.SetActive(false); Destroy(link.gameObject); }
        links.Clear(); remote.Clear(); remoteAnchors.Clear(); GhostExtraction.Clear(); GhostPhase.Clear(); SilencerSources.Clear();
        epoch = Guid.NewGuid().ToString("N"); seq = 0; acceptedTime = -1; acceptedActor = 0; acceptedEpoch = "";
        nextBind = nextRequest = 0;
        // Pair tokens are cleared until the host rebinds them or a snapshot supplies them.
        foreach (var drone in UtilityDrone.Active) if (drone != null) drone.PairToken = 0;
    }

    private void Update()
    {
        if (!DroneAssets.Ready && Time.unscaledTime >= nextCatalog)
        {
            // The half-second interval is set before trying, so a throw adds 10 to it and the
            // retry waits 10.5 seconds.
            nextCatalog = Time.unscaledTime + .5f;
            try { DroneAssets.TryRegister(); }
            catch (Exception error) { Plugin.Log.LogError("Drone registration failed: " + error); nextCatalog += 10; }
        }

        bool host = NativeAccess.Host;
        // On a host change all joints are released; a new host also starts a new epoch with
        // sequence 0, so its first snapshot is 1.
        if (host != wasHost)
        {
            foreach (var link in links.Values) if (link != null) link.ReleaseJoint();
            if (host) { epoch = Guid.NewGuid().ToString("N"); seq = 0; }
            wasHost = host;
        }
        // Binding and sync run at most every 0.2 seconds; the catalog and host checks above still
        // run every frame.
        if (Time.unscaledTime < nextBind) return;
        nextBind = Time.unscaledTime + .2f;
        if (host)
        {
            MaximumDistance = DroneRules.Distance(Plugin.LinkDistance.Value);
            NoiseFactor = DroneRules.Noise(Plugin.SilencerFactor.Value);
            foreach (var drone in UtilityDrone.Active) if (drone != null) PairStore.Bind(drone);
            RefreshLinks();
            GhostExtraction.Refresh();
            Broadcast();
            return;
        }

        // Once two seconds pass without an accepted snapshot, the client drops the host view and
        // unpairs its drones.
        if (Time.unscaledTime > remoteUntil) { remote.Clear(); remoteAnchors.Clear(); foreach (var drone in UtilityDrone.Active) if(drone!=null) drone.PairToken=0; }
        // A cached binding only applies when its kind matches the local drone, guarding against
        // reused Ids.
        foreach (var drone in UtilityDrone.Active)
            if (drone != null && remote.TryGetValue(drone.Id, out var binding) && binding.Kind == drone.Kind)
            { drone.PairToken = binding.Token; NativeAccess.Present(drone, binding); }
        RefreshLinks();
        GhostExtraction.Refresh();
        // Clients ask for a snapshot every three seconds, within the two-second expiry plus the
        // host's replies.
        if (Time.unscaledTime >= nextRequest) { nextRequest = Time.unscaledTime + 3; DroneNetwork.RequestSnapshot(); }
    }

    private void FixedUpdate() => GhostPhase.Refresh(false);

    // Later than a cart's own carried-object sync.
    private void LateUpdate() => SilencerSources.ApplyFrame();

    public void Release(UtilityDrone source)
    {
        foreach (var link in links.Values) if (link != null && (link.A == source || link.B == source)) link.ReleaseJoint();
        GhostExtraction.Refresh();
        SilencerSources.ReleaseInactive();
    }

    /// <summary>
    /// Groups paired link drones by token into A and B maps, where the first drone seen per token
    /// wins. It then destroys links that lost a side or changed drones and creates links for tokens
    /// with both sides.
    /// </summary>
    private void RefreshLinks()
    {
        var a = new Dictionary<int, UtilityDrone>(); var b = new Dictionary<int, UtilityDrone>();
        foreach (var drone in UtilityDrone.Active)
            if (drone != null && drone.PairToken > 0 && DroneRules.Link(drone.Kind))
            {
                var map = drone.Kind == DroneKind.LinkA ? a : b;
                if (!map.ContainsKey(drone.PairToken)) map.Add(drone.PairToken, drone);
            }
        // Keys are copied to an array because entries are removed while iterating.
        foreach (var token in links.Keys.ToArray()) if (!a.ContainsKey(token) || !b.ContainsKey(token) ||
            links[token].A != a[token] || links[token].B != b[token])
            { var old = links[token]; old.ReleaseJoint(); old.gameObject.SetActive(false); Destroy(old.gameObject); links.Remove(token); }
        foreach (var pair in a)
            if (b.TryGetValue(pair.Key, out var second) && !links.ContainsKey(pair.Key))
            { var g = new GameObject("Link Drone pair " + pair.Key); g.transform.SetParent(transform, false);
                var link = g.AddComponent<LinkConstraint>(); link.A = pair.Value; link.B = second; links.Add(pair.Key, link); }
        // Clients feed each link the host's anchor geometry, or null when the snapshot had none
        // for that token.
        if (!NativeAccess.Host) foreach (var pair in links)
            pair.Value.ReceiveAnchors(remoteAnchors.TryGetValue(pair.Key, out var anchors) ? anchors : null);
    }

    /// <summary>
    /// The host checks live attached drones. A client checks the unexpired snapshot and also needs
    /// the bound drone to be active locally. Silencer uses SilencerTargets.Same instead of direct
    /// equality.
    /// </summary>
    public bool HasEffect(UnityEngine.Component target, DroneKind kind)
    {
        if (target == null) return false;
        if (NativeAccess.Host)
        { foreach (var drone in UtilityDrone.Active)
            if (drone != null && drone.Kind == kind && drone.Attached &&
                    (kind == DroneKind.Silencer ? SilencerTargets.Same(drone.AttachedObject, target) : drone.Target == target)) return true; }
        else if (Time.unscaledTime <= remoteUntil)
            foreach (var binding in remote.Values)
                if (binding.Kind == kind && binding.Attached &&
                        (kind == DroneKind.Silencer ? SilencerTargets.Same(NativeAccess.SnapshotTarget(binding), target) : binding.Target == NativeAccess.Id(target)) &&
                        UtilityDrone.Active.Any(d => d != null && d.Id == binding.Drone && d.isActiveAndEnabled)) return true;

        return false;
    }

    public PhysGrabObject EffectTarget(UtilityDrone drone)
    {
        // Clients resolve the target Id from the snapshot only while it is fresh and the kind
        // matches; the host reads the drone directly.
        if (!NativeAccess.Host)
            return Time.unscaledTime <= remoteUntil && remote.TryGetValue(drone.Id, out var binding) &&
                binding.Kind == drone.Kind && binding.Attached
                    ? NativeAccess.Physics(binding.Target) : null;
        return drone.Attached ? drone.Target : null;
    }

    // Separate from Link targets: silencing accepts a player's voice source/body source, or any physical object.
    public UnityEngine.Component SilencerTarget(UtilityDrone drone)
    {
        // Non-silencer drones never report a silencer target.
        if (drone.Kind != DroneKind.Silencer) return null;
        if (!NativeAccess.Host)
            return Time.unscaledTime <= remoteUntil && remote.TryGetValue(drone.Id, out var binding) &&
                binding.Kind == DroneKind.Silencer && binding.Attached
                    ? NativeAccess.SnapshotTarget(binding) : null;
        return drone.Attached ? drone.AttachedObject : null;
    }

    public void Broadcast()
    {
        // Only the host sends, and only in multiplayer.
        if (!NativeAccess.Host || !NativeAccess.Multiplayer) return;
        // Pre-increment makes the first snapshot of an epoch sequence 1; Pairs is copied so later
        // changes do not alter the snapshot being sent.
        var snapshot = new DroneSnapshot { Sequence = ++seq, Epoch = epoch, Time = Photon.Pun.PhotonNetwork.Time,
            Scene = SceneManager_GetActiveSceneName(), MaxDistance = MaximumDistance, Noise = NoiseFactor,
            Pairs = PairStore.Data is null ? [] : new Dictionary<string, int>(PairStore.Data) };
        // Drones without a positive Id are left out, since receivers match them by Id.
        foreach (var drone in UtilityDrone.Active)
            if (drone != null && drone.Id > 0)
            {
                var hit = NativeAccess.SnapshotHit(drone);
                snapshot.Drones.Add(new DroneState { Drone = drone.Id, Kind = drone.Kind, Token = drone.PairToken,
                    Target = drone.Attached && drone.AttachedObject != null ? NativeAccess.Id(drone.AttachedObject) : 0, Attached = drone.Attached,
                    TargetType = drone.AttachedObject is PlayerAvatar ? DroneTargetType.Player : DroneTargetType.None,
                    Collider = drone.Attached && drone.PlayerTarget == null ? NativeAccess.TargetCollider(drone.Drone) : -1,
                    State = (int)drone.Drone.currentState, Powered = drone.Powered, Battery = Mathf.Clamp(drone.Battery.batteryLife, 0, 100),
                    X = hit.x, Y = hit.y, Z = hit.z });
            }
        // Links whose Snapshot returns null are omitted.
        foreach (var link in links.Values) if (link != null) { var state = link.Snapshot(); if (state is not null) snapshot.Links.Add(state); }
        DroneNetwork.Broadcast(snapshot);
    }
    private static string SceneManager_GetActiveSceneName() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

    /// <summary>
    /// Rejects invalid or other-scene snapshots. From the same actor it also rejects older times
    /// and, in the same epoch, sequences not above the last one. Example: after accepting sequence
    /// 5 of an epoch, 5 is rejected and 6 is accepted.
    /// </summary>
    public bool Receive(DroneSnapshot snapshot, int actor)
    {
        if (!DroneNetwork.Valid(snapshot, Photon.Pun.PhotonNetwork.Time) ||
            snapshot.Scene != SceneManager_GetActiveSceneName() ||
            actor == acceptedActor && (snapshot.Time < acceptedTime ||
            snapshot.Epoch == acceptedEpoch && snapshot.Sequence <= seq)) return false;
        acceptedActor = actor; acceptedEpoch = snapshot.Epoch; acceptedTime = snapshot.Time; seq = snapshot.Sequence;
        MaximumDistance = snapshot.MaxDistance; NoiseFactor = snapshot.Noise;
        // Accepted data stays usable for two seconds.
        remoteUntil = Time.unscaledTime + 2;
        // Each snapshot replaces the whole cache, so drones absent from it lose their binding.
        remote.Clear(); foreach (var drone in snapshot.Drones) remote[drone.Drone] = drone;
        remoteAnchors.Clear(); foreach (var link in snapshot.Links) remoteAnchors[link.Token] = link;
        // Every local drone is reset: a matching Id and kind takes the host token, anything else
        // gets 0.
        foreach (var drone in UtilityDrone.Active)
            if (drone != null) drone.PairToken = remote.TryGetValue(drone.Id, out var state) && state.Kind == drone.Kind ? state.Token : 0;
        var local = PairStore.Data;
        // The local pair store is replaced with the host's pairs, not merged.
        if (local != null) { local.Clear(); foreach (var pair in snapshot.Pairs) local.Add(pair.Key, pair.Value); }
        return true;
    }

    private void OnDestroy()
    { SceneChanged(); if (Instance == this) Instance = null; }
}
