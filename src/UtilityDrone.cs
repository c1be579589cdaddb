/*
 * A component on a drone item that combines its sibling components into power, attachment and
 * anchor state. Enabled drones register in the shared Active list, and disabling also tells the
 * director to release the drone. CustomTargetingCondition decides per Kind which objects a drone
 * may latch onto, and Attached keeps applying that check after attachment. On the host, a powered
 * drone renews zero-gravity and drag overrides on its own physics object every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones;

public enum DroneKind { LinkA, LinkB, GhostValue, Silencer, Anchor, Escort }
public enum DroneTargetType { Enemy, Physics, Player }
public enum AnchorMode { Off, Braked, Gyro, Enemy }

public sealed class UtilityDrone : MonoBehaviour, ITargetingCondition
{
    /// <summary>
    /// Holds every enabled drone. OnEnable and OnDisable maintain it, and ghost visuals iterate
    /// over it.
    /// </summary>
    public static readonly List<UtilityDrone> Active = new();
    /// <summary>
    /// LinkConstraint treats two drones with equal positive tokens as a pair.
    /// </summary>
    public int PairToken { get; internal set; }
    public DroneKind Kind;
    private ItemEquippable equipment;
    private ItemAttributes attributes;
    private ItemToggle toggle;

    public ItemDrone Drone { get; private set; }
    public ItemBattery Battery { get; private set; }
    public PhysGrabObject Physics { get; private set; }
    public int Id => NativeAccess.Id(this);
    public string InstanceName => attributes == null ? "" : NativeAccess.InstanceName(attributes) ?? "";
    /// <summary>
    /// Every sibling component must be present, the toggle on, the drone activated, the battery
    /// above zero and the item unequipped, and the run must not be in the shop.
    /// </summary>
    public bool Powered => Drone && isActiveAndEnabled && toggle && toggle.toggleState && NativeAccess.Activated(Drone) && Battery && Battery.batteryLife > 0f && equipment && !equipment.IsEquipped() && !SemiFunc.RunIsShop();
    /// <summary>
    /// This adds an Attached or Ride state, an engaged magnet, and an attached object that is
    /// active and still passes the targeting check.
    /// </summary>
    public bool Attached => Powered && (Drone.currentState == ItemDrone.State.Attached || Drone.currentState == ItemDrone.State.Ride) && NativeAccess.Magnet(Drone) && AttachedObject && AttachedObject.gameObject.activeInHierarchy && CustomTargetingCondition(AttachedObject.gameObject);
    public PhysGrabObject Target => Drone ? NativeAccess.Target(Drone) : null;
    public PlayerAvatar PlayerTarget => Drone ? NativeAccess.PlayerTarget(Drone) : null;
    /// <summary>
    /// The attached physics object; none while the drone holds a player.
    /// </summary>
    public PhysGrabObject CargoTarget => AttachedObject as PhysGrabObject;
    /// <summary>
    /// Only the kinds DroneRules.PlayerTarget names can use a player as their attached object; every
    /// other kind uses its physics target.
    /// </summary>
    public Component AttachedObject => !DroneRules.PlayerTarget(Kind) || !PlayerTarget ? Target : PlayerTarget;

    /// <summary>
    /// Returns the hit point in the magnet's space when there is a magnet transform; otherwise the
    /// target's position, or the drone's own position.
    /// </summary>
    public Vector3 Anchor
    {
        get
        {
            if (Drone && NativeAccess.MagnetTransform(Drone))
            {
                return NativeAccess.MagnetTransform(Drone).TransformPoint(NativeAccess.HitLocal(Drone));
            }
            return Target ? Target.transform.position : transform.position;
        }
    }

    private void Awake()
    {
        Drone = GetComponent<ItemDrone>();
        Battery = GetComponent<ItemBattery>();
        Physics = GetComponent<PhysGrabObject>();
        equipment = GetComponent<ItemEquippable>();
        attributes = GetComponent<ItemAttributes>();
        toggle = GetComponent<ItemToggle>();
    }

    /// <summary>
    /// The guard stops a repeated enable from adding the drone twice.
    /// </summary>
    private void OnEnable() { if (!Active.Contains(this)) { Active.Add(this); } }
    private void OnDisable() { Active.Remove(this); DroneDirector.Instance?.Release(this); }

    /// <summary>
    /// The checks run in order. Null or self is rejected, and kinds that can hold a player accept a
    /// live one. Silencer has its own rules. Every other kind needs a Rigidbody and a
    /// PhysGrabObject, and Link and Anchor apply their exclusions. All remaining kinds accept only
    /// objects with ValuableObject, never enemies, players or item objects other than carts.
    /// </summary>
    public bool CustomTargetingCondition(GameObject target)
    {
        if (target == null || target == gameObject)
            return false;
        // Every kind that may hold a player accepts a live one.
        if (DroneRules.PlayerTarget(Kind) && (target.GetComponent<PlayerAvatar>() ?? target.GetComponentInParent<PlayerTumble>()?.playerAvatar) is { } person && person)
            return !NativeAccess.PlayerDisabled(person);
        if (Kind == DroneKind.Silencer)
        {
            var player = target.GetComponent<PlayerAvatar>() ?? target.GetComponentInParent<PlayerTumble>()?.playerAvatar;
            if (player)
                return !NativeAccess.PlayerDisabled(player);
            var enemy = target.GetComponentInParent<EnemyParent>();
            // Enemies qualify only once spawned and with a PhysGrabObject on the target; other
            // objects need a Rigidbody and a PhysGrabObject.
            return enemy ? NativeAccess.EnemySpawned(enemy) && target.GetComponent<PhysGrabObject>() : target.GetComponent<Rigidbody>() && target.GetComponent<PhysGrabObject>();
        }
        if (target.GetComponent<Rigidbody>() == null || target.GetComponent<PhysGrabObject>() == null)
            return false;
        if (DroneRules.Link(Kind) || Kind == DroneKind.Anchor)
        {
            // Link and Anchor drones refuse other drones, players, death heads and equipped items; enemies
            // qualify only when spawned and only through their EnemyRigidbody.
            if (target.GetComponent<ItemDrone>() || target.GetComponentInParent<PlayerTumble>() || target.GetComponentInParent<PlayerAvatar>() || target.GetComponent<PlayerDeathHead>() ||
                target.GetComponent<ItemEquippable>() is { } equip && equip.IsEquipped()) { return false; }
            var enemy = target.GetComponentInParent<EnemyParent>();
            // && binds tighter than ||, so a non-enemy passes, and an enemy needs both a spawned
            // state and an EnemyRigidbody.
            return enemy == null || NativeAccess.EnemySpawned(enemy) && target.GetComponent<EnemyRigidbody>() != null;
        }
        if (target.GetComponentInParent<EnemyParent>() || target.GetComponentInParent<PlayerAvatar>() ||
            (target.GetComponent<ItemAttributes>() != null && target.GetComponent<PhysGrabCart>() == null))
            return false;
        return target.GetComponent<ValuableObject>() != null;
    }

    private void Update()
    {
        if (!NativeAccess.Host || !Powered)
        {
            return;
        }
        // The overrides are re-issued on every Update, but only on the host and only while the
        // drone is powered.
        Physics.OverrideZeroGravity(0.1f);
        Physics.OverrideDrag(1f, 0.1f);
        Physics.OverrideAngularDrag(10f, 0.1f);
    }
}
