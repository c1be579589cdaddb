/*
 * Gives typed access to private fields and methods of the game's drone, item, hinge, stats, room,
 * player, enemy and run classes through Harmony field references and reflected methods, plus host,
 * multiplayer and network-id helpers. Objects are identified by PhotonView id online and by Unity
 * instance id offline, and Physics resolves ids back to objects only in multiplayer. Present takes
 * a received DroneState and applies it to a local ItemDrone. It first resolves the target and
 * collider, then copies battery and power, and then replays the drone's own hit, magnet and
 * state-change logic by reflection, so the native code runs as it would for a message from the
 * master client.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones;

public static class NativeAccess {
    /// <summary>
    /// Both flags stay false until GameManager.instance exists, so code that runs earlier counts as
    /// neither host nor multiplayer.
    /// </summary>
    public static bool Host => GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer();
    public static bool Multiplayer => GameManager.instance != null && SemiFunc.IsMultiplayer();
    /// <summary>
    /// Offline, the Unity instance id is used. Online, the PhotonView id is used, and 0 means the
    /// object has no view.
    /// </summary>
    public static int Id(Component component) => !Multiplayer ? component.GetInstanceID() : component.GetComponent<PhotonView>()?.ViewID ?? 0;
    /// <summary>
    /// Returns null offline and for ids of 0 or below, which covers the 0 that Id gives for an
    /// object without a PhotonView.
    /// </summary>
    public static PhysGrabObject? Physics(int id) => Multiplayer && id > 0 ? PhotonView.Find(id)?.GetComponent<PhysGrabObject>() : null;
    /// <summary>
    /// Prefers the drone's playerAvatarTarget field and falls back to the avatar of the tumble
    /// target; null when neither is set.
    /// </summary>
    public static PlayerAvatar? PlayerTarget(ItemDrone drone) => Player(drone) != null ? Player(drone) : drone.playerTumbleTarget != null ? drone.playerTumbleTarget.playerAvatar : null;
    /// <summary>
    /// Player targets are always looked up by PhotonView, even offline, while other targets go
    /// through Physics and so resolve only in multiplayer.
    /// </summary>
    public static Component? SnapshotTarget(DroneState state) => state.TargetType == DroneTargetType.Player ? PhotonView.Find(state.Target)?.GetComponent<PlayerAvatar>() : Physics(state.Target);
    public static bool Finite(Vector3 value) => DroneRules.Finite(value.x) && DroneRules.Finite(value.y) && DroneRules.Finite(value.z);
    /// <summary>
    /// For a player target the anchor is stored in the local space of the player's vision
    /// transform, which is the same transform Present uses with TransformPoint to turn it back into
    /// a world point.
    /// </summary>
    public static Vector3 SnapshotHit(UtilityDrone drone) => drone.PlayerTarget is { } player ? player.PlayerVisionTarget.VisionTransform.InverseTransformPoint(drone.Anchor) : HitLocal(drone.Drone);
    /// <summary>
    /// Requires a non-null tumble component as well, so that Present can use the tumble body's
    /// transform without a null check.
    /// </summary>
    private static bool Tumbling(PlayerAvatar player) => PlayerTumbling(player) && PlayerBody(player) != null;
    /// <summary>
    /// Gives -1 when there is no magnet target or it has no PhysGrabObjectCollider; otherwise gives
    /// its colliderID, which Present later passes to FindColliderFromID.
    /// </summary>
    public static int TargetCollider(ItemDrone drone) { var collider = MagnetTransform(drone)?.GetComponent<PhysGrabObjectCollider>(); return collider == null ? -1 : ColliderId(collider); }
    internal static readonly AccessTools.FieldRef<ItemDrone, bool> Activated = AccessTools.FieldRefAccess<ItemDrone, bool>("itemActivated");
    internal static readonly AccessTools.FieldRef<ItemDrone, bool> Magnet = AccessTools.FieldRefAccess<ItemDrone, bool>("magnetActive");
    internal static readonly AccessTools.FieldRef<ItemDrone, PhysGrabObject?> Target = AccessTools.FieldRefAccess<ItemDrone, PhysGrabObject?>("magnetTargetPhysGrabObject");
    internal static readonly AccessTools.FieldRef<ItemDrone, Transform?> MagnetTransform = AccessTools.FieldRefAccess<ItemDrone, Transform?>("magnetTarget");
    internal static readonly AccessTools.FieldRef<ItemDrone, Vector3> HitLocal = AccessTools.FieldRefAccess<ItemDrone, Vector3>("rayHitPosition");
    internal static readonly AccessTools.FieldRef<ItemDrone, Transform> DroneTransform = AccessTools.FieldRefAccess<ItemDrone, Transform>("droneTransform");
    private static readonly AccessTools.FieldRef<ItemDrone, PlayerAvatar?> Player = AccessTools.FieldRefAccess<ItemDrone, PlayerAvatar?>("playerAvatarTarget");
    internal static readonly AccessTools.FieldRef<PhysGrabObjectCollider, int> ColliderId = AccessTools.FieldRefAccess<PhysGrabObjectCollider, int>("colliderID");
    /// <summary>
    /// Present passes arguments to these methods as object arrays in parameter order, so those
    /// arrays must follow the parameter lists of these methods.
    /// </summary>
    private static readonly System.Reflection.MethodInfo SetNativeState = AccessTools.Method(typeof(ItemDrone),nameof(ItemDrone.StateSetRPC))!;
    private static readonly System.Reflection.MethodInfo SetNativeTarget = AccessTools.Method(typeof(ItemDrone),"NewRayHitPointLogic")!;
    private static readonly System.Reflection.MethodInfo SetNativeMagnet = AccessTools.Method(typeof(ItemDrone),"MagnetActiveToggleLogic")!;
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName = AccessTools.FieldRefAccess<ItemAttributes,string>("instanceName");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> ItemName = AccessTools.FieldRefAccess<ItemAttributes,string>("itemName");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> CachedItemName = AccessTools.FieldRefAccess<ItemAttributes,string>("cachedName");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> ItemTag = AccessTools.FieldRefAccess<ItemAttributes,string>("itemTag");
    internal static readonly AccessTools.FieldRef<ItemAttributes, string> PromptName = AccessTools.FieldRefAccess<ItemAttributes,string>("promptName");
    internal static readonly AccessTools.FieldRef<PhysGrabHinge, bool> HingeBroken = AccessTools.FieldRefAccess<PhysGrabHinge,bool>("broken");
    internal static readonly AccessTools.FieldRef<PhysGrabHinge, bool> HingeDead = AccessTools.FieldRefAccess<PhysGrabHinge,bool>("dead");
    internal static readonly AccessTools.FieldRef<StatsManager, SortedDictionary<string,Dictionary<string,int>>> Dictionaries = AccessTools.FieldRefAccess<StatsManager, SortedDictionary<string,Dictionary<string,int>>>("dictionaryOfDictionaries");
    internal static readonly AccessTools.FieldRef<StatsManager, Dictionary<string,int>> OwnedItems = AccessTools.FieldRefAccess<StatsManager, Dictionary<string,int>>("item");
    internal static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InExtractor = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerTumbling = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> PlayerBody = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    internal static readonly AccessTools.FieldRef<EnemyParent, bool> EnemySpawned = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
    internal static readonly AccessTools.FieldRef<RunManager, List<PlayerVoiceChat>> VoiceChats = AccessTools.FieldRefAccess<RunManager,List<PlayerVoiceChat>>("voiceChats");
    internal static bool Present(UtilityDrone utility, DroneState state) {
        // Returns false when the state cannot be applied yet, such as before the drone transform
        // or master client exist, or when the target is missing.
        var drone=utility.Drone; if (drone==null||DroneTransform(drone)==null||PhotonNetwork.MasterClient==null) return false;
        // The collider of a player target is the tumble body while the player is tumbling and the
        // vision transform otherwise; for a physics object it is the collider whose id is
        // state.Collider. A detached state resolves neither.
        Component? target=state.Attached?SnapshotTarget(state):null; Transform? collider=target is PlayerAvatar avatar?(Tumbling(avatar)?PlayerBody(avatar)!.transform:avatar.PlayerVisionTarget.VisionTransform):(target as PhysGrabObject)?.FindColliderFromID(state.Collider);
        // This returns before any drone field is written, so a state whose target cannot be
        // resolved yet, or is rejected by CustomTargetingCondition, changes nothing and can be
        // tried again.
        if (state.Attached&&(target==null||collider==null||!utility.CustomTargetingCondition(target.gameObject))) return false;
        // Battery, toggle state and itemActivated are written together, even when not attached, so
        // the toggle and the native activated flag agree. The target is replayed next, before the
        // magnet toggle and the state change.
        utility.Battery.batteryLife=state.Battery; utility.GetComponent<ItemToggle>().toggleState=state.Powered; Activated(drone)=state.Powered;
        // The native target is reapplied only when the target or collider changed, or when the
        // anchor moved more than 2.5 cm. This avoids retriggering the hit logic every update.
        if (state.Attached&&target!=null&&collider!=null){Vector3 local=new(state.X,state.Y,state.Z),world=target is PlayerAvatar p?p.PlayerVisionTarget.VisionTransform.TransformPoint(local):collider.TransformPoint(local); if (utility.AttachedObject!=target||MagnetTransform(drone)!=collider||Vector3.Distance(utility.Anchor,world)>.025f) SetNativeTarget.Invoke(drone,new object[]{world,state.Target,state.Collider,target is PlayerAvatar t&&Tumbling(t)?collider:target.transform});}
        // The state change goes through as if the master client had sent it, with the current
        // server time.
        if (Magnet(drone)!=state.Attached) SetNativeMagnet.Invoke(drone,new object[]{state.Attached}); if ((int)drone.currentState!=state.State) SetNativeState.Invoke(drone,new object[]{state.State,new PhotonMessageInfo(PhotonNetwork.MasterClient,PhotonNetwork.ServerTimestamp,utility.GetComponent<PhotonView>())});
        return true;
    }
}
