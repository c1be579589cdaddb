// Stand-in for the game's level content (valuables, impact noise, C.A.R.T., doors, traps). Not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ValuableObject : MonoBehaviour
{
    internal float dollarValueOriginal, dollarValueCurrent;
    /// <summary>The valuable's own hum, played every frame through its AudioSource.</summary>
    public Sound loopSound = new Sound { Volume = 0.8f };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => loopSound.PlayLoop(true, 0f, 0.5f);
}

/// <summary>A box of value counted in the haul.</summary>
public partial class ItemValuableBox : MonoBehaviour
{
    public float CurrentValue;
}

/// <summary>Makes the noise of a physics object hitting something and lets enemies hear it.</summary>
public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public Sound impactSound = new Sound { Volume = 0.7f };
    public float investigateRadius = 12f;

    /// <summary>Host-side: a heavy hit on this object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactHeavy()
    {
        Vector3 position = transform.position;
        impactSound.Play(position);
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(position, investigateRadius);
    }
}

/// <summary>The C.A.R.T.: keeps the list of objects lying in its bed.</summary>
public partial class PhysGrabCart : MonoBehaviour
{
    /// <summary>Trigger volume over the bed.</summary>
    public BoxCollider inCart;
    private List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();

    private void FixedUpdate()
    {
        itemsInCart.Clear();
        if (inCart == null) return;
        Bounds bed = inCart.bounds;
        Rigidbody own = inCart.attachedRigidbody;
        foreach (PhysGrabObject item in FindObjectsOfType<PhysGrabObject>())
            if (item.gameObject != gameObject && item.rb != own && bed.Contains(item.transform.position)) itemsInCart.Add(item);
    }
}

/// <summary>A hinged door: its body turns only about the HingeJoint's axis, around the hinge point.</summary>
[DefaultExecutionOrder(20000)]
public partial class PhysGrabHinge : MonoBehaviour
{
    private Quaternion restRotation;
    internal bool broken, dead;
    /// <summary>Friction of the hinge, per second.</summary>
    public float hingeDrag = 1f;
    private HingeJoint joint;
    private Rigidbody rb;
    private Vector3 hingePoint;

    private void Awake()
    {
        joint = GetComponent<HingeJoint>();
        rb = GetComponent<Rigidbody>();
        restRotation = transform.rotation;
        if (joint != null) hingePoint = transform.TransformPoint(joint.anchor);
    }

    // Runs after other fixed-step code, standing in for the joint solver.
    private void FixedUpdate()
    {
        if (broken || dead || joint == null || rb == null || rb.isKinematic) return;
        Vector3 axis = transform.TransformDirection(joint.axis).normalized;
        Vector3 spin = axis * Vector3.Dot(rb.angularVelocity, axis) * Mathf.Clamp01(1f - hingeDrag * Time.fixedDeltaTime);
        rb.angularVelocity = spin;
        transform.position += hingePoint - transform.TransformPoint(joint.anchor);
        rb.linearVelocity = Vector3.Cross(spin, rb.worldCenterOfMass - hingePoint);
    }
}

/// <summary>Base class of the level's traps.</summary>
public partial class Trap : MonoBehaviour { }
