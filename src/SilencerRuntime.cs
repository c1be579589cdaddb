/*
 * Attenuates the AudioSources of silenced targets by leasing each source and rewriting its volume
 * every frame. SilencerFrameRestore puts the original volumes back at the start of a frame.
 * ApplyFrame then drops stale leases, rescans drone targets at most every 0.2 s of unscaled time,
 * and scales whatever volume the game set in the meantime. SilencerTargets reduces any component
 * to the player, item or enemy it belongs to, and that root decides silencing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones;

public static class SilencerSources
{
    /// <summary>
    /// Original is the volume read before scaling, Applied is what was written, and HasApplied
    /// marks a write that still needs undoing.
    /// </summary>
    private sealed class Lease
    {
        public AudioSource Source;
        public Component Owner;
        public float Original;
        public float Applied;
        public bool HasApplied;
    }

    private static readonly Dictionary<AudioSource, Lease> leases = new();
    private static readonly Dictionary<System.Type, FieldInfo[]> soundFields = new();
    /// <summary>
    /// Reads PlayerVoiceChat's playerAvatar field, which matches voice sources to the avatar being
    /// silenced.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerVoiceChat, PlayerAvatar> VoicePlayer = AccessTools.FieldRefAccess<PlayerVoiceChat, PlayerAvatar>("playerAvatar");
    private static float nextScan;

    public static int OwnedSources => leases.Count;

    public static void Bind(AudioSource source, Component owner)
    {
        var root = SilencerTargets.Root(owner);
        // Sources of unsilenced roots are never leased, so a factor of 1 costs nothing per frame.
        if (source == null || root == null || SilencerTargets.Factor(root) >= 1f)
        {
            return;
        }
        if (leases.TryGetValue(source, out var lease))
        {
            // Rebinding moves an existing lease to the new root and keeps its stored volumes.
            lease.Owner = root;
            return;
        }
        leases.Add(source, new Lease { Source = source, Owner = root });
    }

    private static void Restore(Lease lease)
    {
        // Restores only if the volume still equals what was written, so a change made by the game
        // in between wins. For example, with 0.24 applied and the volume now at 0.5, the value
        // stays 0.5 and becomes the next Original.
        if (lease.Source != null && lease.HasApplied && Mathf.Abs(lease.Source.volume - lease.Applied) < 0.00001f)
        {
            lease.Source.volume = lease.Original;
        }
        lease.HasApplied = false;
    }

    public static void BeginFrame()
    {
        foreach (var lease in leases.Values)
        {
            Restore(lease);
        }
    }

    public static void ReleaseInactive()
    {
        // Iterates a copy so entries can be removed mid-loop. Each lease is restored before
        // removal so its source is not left quiet.
        foreach (var pair in leases.ToArray())
        {
            if (pair.Key == null || pair.Value.Owner == null || SilencerTargets.Factor(pair.Value.Owner) >= 1f)
            {
                Restore(pair.Value);
                leases.Remove(pair.Key);
            }
        }
    }

    public static void ApplyFrame()
    {
        ReleaseInactive();
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 0.2f;
            Scan();
        }
        foreach (var lease in leases.Values)
        {
            if (lease.Source != null && lease.Source.enabled && lease.Source.gameObject.activeInHierarchy)
            {
                Restore(lease);
                // Restoring first means Original is the unscaled volume: 0.8 at a factor of 0.3
                // writes 0.24, and the next BeginFrame puts 0.8 back.
                lease.Original = lease.Source.volume;
                lease.Applied = lease.Original * SilencerTargets.Factor(lease.Owner);
                lease.Source.volume = lease.Applied;
                lease.HasApplied = true;
            }
        }
    }

    private static void Scan()
    {
        if (DroneDirector.Instance == null)
        {
            return;
        }
        var seen = new HashSet<Component>();
        foreach (var drone in UtilityDrone.Active)
        {
            if (drone == null)
            {
                continue;
            }
            var owner = SilencerTargets.Root(DroneDirector.Instance.SilencerTarget(drone));
            // The seen set keeps a target shared by several drones from being scanned twice.
            if (owner == null || !seen.Add(owner))
            {
                continue;
            }
            foreach (var source in owner.GetComponentsInChildren<AudioSource>())
            {
                // Children that resolve to a different root are skipped, so only this owner's
                // sources are leased.
                if (SilencerTargets.Same(source, owner))
                {
                    Bind(source, owner);
                }
            }
            foreach (var behavior in owner.GetComponentsInChildren<MonoBehaviour>())
            {
                if (behavior == null || !SilencerTargets.Same(behavior, owner))
                {
                    continue;
                }
                if (!soundFields.TryGetValue(behavior.GetType(), out var fields))
                {
                    var discovered = new List<FieldInfo>();
                    // Walks base types up to MonoBehaviour, because DeclaredOnly returns each
                    // type's own fields only. The result is cached per concrete type.
                    for (var type = behavior.GetType(); type is not null && type != typeof(MonoBehaviour); type = type.BaseType)
                    {
                        discovered.AddRange(type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                            .Where(f => f.FieldType == typeof(Sound) || f.FieldType == typeof(Sound[]) || f.FieldType == typeof(List<Sound>)));
                    }
                    soundFields[behavior.GetType()] = fields = discovered.ToArray();
                }
                foreach (var field in fields)
                {
                    var value = field.GetValue(behavior);
                    if (value is Sound sound)
                    {
                        Bind(sound.Source, owner);
                        continue;
                    }
                    // Sound[] and List<Sound> both match here. Null entries are skipped, and Bind
                    // ignores a null Source.
                    if (value is IEnumerable<Sound> group)
                    {
                        foreach (var item in group)
                        {
                            if (item is not null)
                            {
                                Bind(item.Source, owner);
                            }
                        }
                    }
                }
            }
            // A player's voice sources are found through RunManager's voice chats, matched by
            // their avatar field, and not among the avatar's children.
            if (owner is PlayerAvatar avatar && RunManager.instance != null)
            {
                foreach (var voice in NativeAccess.VoiceChats(RunManager.instance))
                {
                    if (voice != null && VoicePlayer(voice) == avatar)
                    {
                        foreach (var source in voice.GetComponentsInChildren<AudioSource>())
                        {
                            Bind(source, avatar);
                        }
                    }
                }
            }
        }
    }

    public static void Clear()
    {
        foreach (var lease in leases.Values)
        {
            Restore(lease);
        }
        leases.Clear();
        // Zeroing nextScan makes the next ApplyFrame scan at once.
        nextScan = 0;
    }
}

/// <summary>
/// The very early execution order lets Update restore volumes before most scripts run. Destroying
/// this component restores and drops every lease.
/// </summary>
[DefaultExecutionOrder(-10000)]
public sealed class SilencerFrameRestore : MonoBehaviour
{
    private void Update() => SilencerSources.BeginFrame();
    private void OnDestroy() => SilencerSources.Clear();
}

public static class SilencerTargets
{
    private static readonly AccessTools.FieldRef<PlayerVoiceChat, PlayerAvatar> VoicePlayer = AccessTools.FieldRefAccess<PlayerVoiceChat, PlayerAvatar>("playerAvatar");

    /// <summary>
    /// Order matters. Voice chat owners come first, then an item or valuable PhysGrabObject, then
    /// tumble, avatar and controller owners, then an enemy, and last any other PhysGrabObject or
    /// null. An item or valuable therefore resolves to itself even when parented under a player.
    /// </summary>
    public static Component Root(Component source)
    {
        if (source == null)
        {
            return null;
        }
        if (source is PlayerVoiceChat directVoice)
        {
            return VoicePlayer(directVoice);
        }
        var voice = source.GetComponentInParent<PlayerVoiceChat>(true);
        if (voice != null)
        {
            return VoicePlayer(voice);
        }
        if (source is PlayerController direct) { return direct.playerAvatarScript; }
        var itemCart = source.GetComponentInParent<PhysGrabObject>(true);
        if (itemCart != null && (itemCart.GetComponent<ItemAttributes>() != null || itemCart.GetComponent<ValuableObject>() != null)) { return itemCart; }
        var tumble = source.GetComponentInParent<PlayerTumble>(true);
        if (tumble != null) { return tumble.playerAvatar; }
        var player = source.GetComponentInParent<PlayerAvatar>(true);
        if (player != null) { return player; }
        var controller = source.GetComponentInParent<PlayerController>(true);
        if (controller != null) { return controller.playerAvatarScript; }
        var enemy = source.GetComponentInParent<EnemyParent>(true);
        return enemy != null ? enemy : (Component)itemCart;
    }

    /// <summary>
    /// Called on every scene change. Roots are resolved afresh on each call, so nothing is cached
    /// here between scenes.
    /// </summary>
    public static void ClearCache() { }

    /// <summary>
    /// True only when both components resolve to the same non-null root.
    /// </summary>
    public static bool Same(Component a, Component b)
    {
        var root = Root(a);
        return root != null && root == Root(b);
    }

    /// <summary>
    /// Returns 1 unless HasEffect reports a Silencer effect on the component, in which case the
    /// director's NoiseFactor applies.
    /// </summary>
    public static float Factor(Component source) =>
        source == null || DroneDirector.Instance == null ? 1f :
        !DroneDirector.Instance.HasEffect(source, DroneKind.Silencer) ? 1f :
        DroneDirector.Instance.NoiseFactor;
}
