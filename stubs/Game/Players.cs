// Stand-in for the game's player classes (avatar, tumble body, controller, grounding, voice chat). Not the real game.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerPhysPusher playerPhysPusher;
    internal PlayerTumble tumble;
    internal bool isDisabled, isTumbling;
    /// <summary>While above zero, enemies cannot see this player.</summary>
    private float enemyVisionFreezeTimer;

    public void EnemyVisionFreezeTimerSet(float time) => enemyVisionFreezeTimer = time;

    /// <summary>Host-side: the player dies (disabled) or is revived.</summary>
    public void DisabledSet(bool disabled) => isDisabled = disabled;

    private void Update()
    {
        if (enemyVisionFreezeTimer > 0f) enemyVisionFreezeTimer = Mathf.Max(0f, enemyVisionFreezeTimer - Time.deltaTime);
    }
}

public partial class PlayerAvatarVisuals : MonoBehaviour { }

public partial class PlayerVisionTarget : MonoBehaviour
{
    /// <summary>Where enemies look at the player (head height).</summary>
    public Transform VisionTransform;
}

public partial class PlayerPhysPusher : MonoBehaviour { }

/// <summary>The player's ragdoll body used while tumbling.</summary>
public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public partial class PlayerDeathHead : MonoBehaviour { }

/// <summary>The local player's controller.</summary>
public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Sits under the player's feet and tells whether something other than the player is under them.</summary>
public partial class PlayerCollisionGrounded : MonoBehaviour
{
    public bool Grounded;
    public float radius = 0.2f;
    public int layerMask = ~0;
    public PlayerAvatar playerAvatar;

    private void Update() => GroundedCheck();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GroundedCheck()
    {
        bool grounded = false;
        Collider[] hits = Physics.OverlapSphere(transform.position, radius, layerMask, QueryTriggerInteraction.Ignore);
        foreach (Collider c in hits)
            if (c != null && (playerAvatar == null || c.GetComponentInParent<PlayerAvatar>() != playerAvatar)) { grounded = true; break; }
        Grounded = grounded;
    }
}

/// <summary>A player's voice, kept outside the avatar's hierarchy.</summary>
public partial class PlayerVoiceChat : MonoBehaviour
{
    internal PlayerAvatar playerAvatar;
    public AudioSource audioSource;
}
