// Stand-in for the game's grabbable physics objects (PhysGrabObject, PhysGrabObjectCollider, PhysGrabObjectGrabArea). Not the real game.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A physics object players can grab. Overrides (zero gravity, drag, angular drag) are kept with
/// the time they still last, counted down each frame.
/// </summary>
public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>();
    /// <summary>Host-side reading: seconds of zero gravity left.</summary>
    public float zeroGravityTimer;
    public float dragOverride, dragOverrideTimer;
    public float angularDragOverride, angularDragOverrideTimer;

    private void Awake() { if (rb == null) rb = GetComponent<Rigidbody>(); }

    private void Update()
    {
        float dt = Time.deltaTime;
        zeroGravityTimer = Mathf.Max(0f, zeroGravityTimer - dt);
        dragOverrideTimer = Mathf.Max(0f, dragOverrideTimer - dt);
        angularDragOverrideTimer = Mathf.Max(0f, angularDragOverrideTimer - dt);
    }

    public void OverrideZeroGravity(float time = 0.1f) => zeroGravityTimer = Mathf.Max(zeroGravityTimer, time);

    public void OverrideDrag(float value, float time = 0.1f)
    {
        dragOverride = value;
        dragOverrideTimer = Mathf.Max(dragOverrideTimer, time);
    }

    public void OverrideAngularDrag(float value, float time = 0.1f)
    {
        angularDragOverride = value;
        angularDragOverrideTimer = Mathf.Max(angularDragOverrideTimer, time);
    }

    /// <summary>The transform of this object's collider with that id; null when there is none.</summary>
    public Transform FindColliderFromID(int colliderID)
    {
        foreach (var collider in GetComponentsInChildren<PhysGrabObjectCollider>(true))
            if (collider.ColliderID == colliderID) return collider.transform;
        return null;
    }

    /// <summary>Host-side: a player takes hold of this object.</summary>
    public void GrabStarted(PlayerAvatar player)
    {
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        var area = GetComponentInChildren<PhysGrabObjectGrabArea>(true);
        if (area != null && !area.listOfAllGrabbers.Contains(player)) area.listOfAllGrabbers.Add(player);
        grabbed = true;
    }

    /// <summary>Host-side: a player lets go of this object.</summary>
    public void GrabEnded(PlayerAvatar player)
    {
        playerGrabbing.Remove(player);
        var area = GetComponentInChildren<PhysGrabObjectGrabArea>(true);
        if (area != null) area.listOfAllGrabbers.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }
}

/// <summary>A collider of a PhysGrabObject, numbered by its place among the object's colliders.</summary>
public partial class PhysGrabObjectCollider : MonoBehaviour
{
    private int colliderID;
    private bool numbered;

    internal int ColliderID { get { Number(); return colliderID; } }

    private void Awake() => Number();

    private void Number()
    {
        if (numbered) return;
        var owner = GetComponentInParent<PhysGrabObject>();
        if (owner == null) return;
        colliderID = System.Array.IndexOf(owner.GetComponentsInChildren<PhysGrabObjectCollider>(true), this);
        numbered = true;
    }
}

/// <summary>The part of an object (a door, a cart handle) that records every player grabbing it.</summary>
public partial class PhysGrabObjectGrabArea : MonoBehaviour
{
    public List<PlayerAvatar> listOfAllGrabbers = new List<PlayerAvatar>();
}
