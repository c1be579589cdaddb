// Stand-in for the game's enemy classes (parent, enemy, nav agent, body, a simple AI). Not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public partial class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public Difficulty difficulty;
    internal bool Spawned;
    internal Enemy Enemy;

    /// <summary>Host-side: brings the enemy into the level.</summary>
    public void Spawn() { Spawned = true; if (Enemy != null) Enemy.gameObject.SetActive(true); }
}

public partial class Enemy : MonoBehaviour
{
    internal EnemyNavMeshAgent NavMeshAgent;
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    internal NavMeshAgent Agent;
}

/// <summary>The enemy's physical body that players and drones can grab.</summary>
public partial class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
}

/// <summary>A simple enemy AI: runs its agent at its own speed every frame and makes footstep noise.</summary>
public partial class EnemyStalker : MonoBehaviour
{
    public Enemy enemy;
    public float moveSpeed = 4f;
    public float stepInterval = 0.5f;
    public Sound stepSound = new Sound { Volume = 0.6f };
    private float stepTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        NavMeshAgent agent = enemy != null && enemy.NavMeshAgent != null ? enemy.NavMeshAgent.Agent : null;
        if (agent != null) agent.speed = moveSpeed;
        stepTimer -= Time.deltaTime;
        if (stepTimer > 0f) return;
        stepTimer = stepInterval;
        stepSound.Play(transform.position);
    }
}
