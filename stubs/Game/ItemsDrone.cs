// Stand-in for the game's drone items (ItemDrone, ItemDroneZeroGravity and the native drone's targeting condition). Not the real game.
using Photon.Pun;
using UnityEngine;

/// <summary>A switchable drone that magnets itself onto one target: a player, an enemy, a valuable or another object.</summary>
public partial class ItemDrone : MonoBehaviour
{
    public enum State { Idle, Activated, Attached, Ride, Deactivate }

    public bool targetPlayers = true;
    public bool targetEnemies = true;
    public bool targetValuables = true;
    public bool targetNonValuables = true;
    public BatteryDrainPreset batteryDrainPreset;
    public Texture2D droneIcon;
    public State currentState;
    public PlayerTumble playerTumbleTarget;

    private bool itemActivated;
    private bool magnetActive;
    private PhysGrabObject magnetTargetPhysGrabObject;
    private Transform magnetTarget;
    /// <summary>The hit point, local to magnetTarget.</summary>
    private Vector3 rayHitPosition;
    private Transform droneTransform;
    private PlayerAvatar playerAvatarTarget;
    private bool hadTarget;
    private PlayerAvatar droneOwner;
    private float stateTimer;
    private ItemToggle toggle;
    private ItemBattery battery;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        battery = GetComponent<ItemBattery>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (droneTransform == null) droneTransform = transform;
    }

    /// <summary>The object the magnet holds, while it holds one.</summary>
    internal PhysGrabObject MagnetHeld => magnetActive ? magnetTargetPhysGrabObject : null;

    private void FollowToggle()
    {
        if (toggle == null || toggle.toggleState == itemActivated) return;
        itemActivated = toggle.toggleState;
        if (itemActivated)
        {
            droneOwner = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
            StateSet(State.Activated);
        }
        else
        {
            // Switched off: the magnet lets go of whatever it held.
            DeactivateMagnet();
            StateSet(State.Deactivate);
        }
    }

    // The magnet holds the drone on its hit point, so an attached drone rides along with its target.
    private void FixedUpdate()
    {
        if (!magnetActive || magnetTarget == null || physGrabObject == null || physGrabObject.rb == null) return;
        physGrabObject.rb.transform.position = magnetTarget.TransformPoint(rayHitPosition);
        Rigidbody carrier = magnetTarget.GetComponentInParent<Rigidbody>();
        physGrabObject.rb.linearVelocity = carrier != null ? carrier.linearVelocity : Vector3.zero;
    }

    private void Update()
    {
        FollowToggle();
        bool host = SemiFunc.IsMasterClientOrSingleplayer();
        if (host && magnetActive && hadTarget && (magnetTarget == null || !magnetTarget.gameObject.activeInHierarchy))
        {
            DeactivateMagnet();
            StateSet(State.Deactivate);
        }
        stateTimer += Time.deltaTime;
        if (currentState == State.Deactivate && stateTimer > 0.5f) StateSet(itemActivated ? State.Activated : State.Idle);
        if (host && itemActivated && battery != null && batteryDrainPreset != null)
        {
            battery.Drain(batteryDrainPreset.batteryDrainRate * Time.deltaTime);
            if (battery.batteryLife <= 0f && toggle != null && toggle.toggleState) toggle.ToggleItem(false);
        }
    }

    public void StateSet(State state) => StateSetRPC((int)state, default);

    public void StateSetRPC(int state, PhotonMessageInfo info)
    {
        currentState = (State)state;
        stateTimer = 0f;
    }

    /// <summary>Takes the target that was hit: the view's object or player, the collider with that id, the hit point.</summary>
    private void NewRayHitPointLogic(Vector3 point, int targetViewID, int colliderID, Transform hitTransform)
    {
        var view = PhotonView.Find(targetViewID);
        PlayerAvatar avatar = view != null ? view.GetComponent<PlayerAvatar>() : null;
        PhysGrabObject physics = view != null ? view.GetComponent<PhysGrabObject>() : null;
        playerTumbleTarget = hitTransform != null ? hitTransform.GetComponentInParent<PlayerTumble>() : null;
        if (avatar == null && playerTumbleTarget != null) avatar = playerTumbleTarget.playerAvatar;
        if (avatar == null && physics == null && hitTransform != null) physics = hitTransform.GetComponentInParent<PhysGrabObject>();
        // A standing player is held at its vision transform, a tumbling one at its body, an object
        // at the collider with that id.
        Transform target = hitTransform;
        if (avatar != null && playerTumbleTarget == null && avatar.PlayerVisionTarget != null) target = avatar.PlayerVisionTarget.VisionTransform;
        else if (avatar == null && physics != null && colliderID >= 0 && physics.FindColliderFromID(colliderID) is Transform collider && collider != null) target = collider;
        if (target == null && physics != null) target = physics.transform;
        if (target == null) return;
        playerAvatarTarget = avatar;
        magnetTargetPhysGrabObject = avatar != null ? null : physics;
        magnetTarget = target;
        rayHitPosition = target.InverseTransformPoint(point);
        hadTarget = true;
    }

    private void MagnetActiveToggleLogic(bool activate) => magnetActive = activate;

    private void DeactivateMagnet()
    {
        MagnetActiveToggleLogic(false);
        magnetTarget = null;
        magnetTargetPhysGrabObject = null;
        playerAvatarTarget = null;
        playerTumbleTarget = null;
    }

    /// <summary>
    /// Host-side: the drone tries to take this target as its own search would. It must be switched
    /// on, its target flags must allow the target's kind and every ITargetingCondition on it must
    /// accept the target. Returns whether it took it.
    /// </summary>
    public bool Attach(Component target)
    {
        FollowToggle();
        if (target == null || !itemActivated || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        PlayerTumble tumble = target as PlayerTumble ?? target.GetComponentInParent<PlayerTumble>();
        PlayerAvatar avatar = target.GetComponentInParent<PlayerAvatar>();
        if (avatar == null && tumble != null) avatar = tumble.playerAvatar;
        PhysGrabObject physics = avatar == null ? target.GetComponentInParent<PhysGrabObject>() : null;
        GameObject subject;
        if (avatar != null)
        {
            if (!targetPlayers) return false;
            subject = avatar.gameObject;
        }
        else
        {
            if (physics == null || physics == physGrabObject) return false;
            bool allowed = physics.GetComponentInParent<EnemyParent>() != null ? targetEnemies
                : physics.GetComponent<ValuableObject>() != null ? targetValuables : targetNonValuables;
            if (!allowed) return false;
            subject = physics.gameObject;
        }
        foreach (var condition in GetComponents<ITargetingCondition>()) if (!condition.CustomTargetingCondition(subject)) return false;

        Transform hit;
        if (avatar != null) hit = tumble != null ? tumble.transform : avatar.PlayerVisionTarget.VisionTransform;
        else
        {
            var collider = target.GetComponent<PhysGrabObjectCollider>();
            if (collider == null) collider = physics.GetComponentInChildren<PhysGrabObjectCollider>();
            hit = collider != null ? collider.transform : physics.transform;
        }
        DeactivateMagnet();
        playerTumbleTarget = avatar != null ? tumble : null;
        playerAvatarTarget = avatar;
        magnetTargetPhysGrabObject = physics;
        magnetTarget = hit;
        rayHitPosition = Vector3.zero;
        MagnetActiveToggleLogic(true);
        hadTarget = true;
        StateSet(State.Attached);
        return true;
    }
}

/// <summary>The zero-gravity drone: what its magnet holds floats without gravity.</summary>
public partial class ItemDroneZeroGravity : MonoBehaviour
{
    private ItemDrone drone;
    private void Awake() => drone = GetComponent<ItemDrone>();
    private void Update()
    {
        if (drone == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var held = drone.MagnetHeld;
        if (held != null) held.OverrideZeroGravity(0.1f);
    }
}

/// <summary>The native drone's targeting condition: a drone never takes another drone.</summary>
public partial class DroneTargetFilter : MonoBehaviour, ITargetingCondition
{
    public bool CustomTargetingCondition(GameObject target) => target != null && target.GetComponent<ItemDrone>() == null;
}
