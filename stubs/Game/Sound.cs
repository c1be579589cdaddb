// Stand-in for the game's sound classes (Sound, Materials) and enemy hearing (EnemyDirector, SemiFunc.EnemyInvestigate). Not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A sound the game plays: through its own AudioSource when it has one, otherwise as a one-shot.</summary>
[System.Serializable]
public partial class Sound
{
    public AudioSource Source;
    public float Volume = 0.5f;
    /// <summary>Host-side: the final volume and position of the last sourceless one-shot.</summary>
    public float LastOneShotVolume;
    public Vector3 LastOneShotPosition;
    public int OneShotCount;
    private float loopFade;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float volumeMultiplier2 = 1f, float falloffMultiplier = 1f, float offscreenMultiplier = 1f)
    {
        float volume = Volume * volumeMultiplier * volumeMultiplier2;
        if (Source != null)
        {
            Source.volume = volume;
            Source.Play();
            return Source;
        }
        LastOneShotVolume = volume;
        LastOneShotPosition = position;
        OneShotCount++;
        return null;
    }

    /// <summary>Plays at the followed transform's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Transform followTransform, float volumeMultiplier = 1f, float volumeMultiplier2 = 1f, float falloffMultiplier = 1f, float offscreenMultiplier = 1f) =>
        Play(followTransform != null ? followTransform.position : Vector3.zero, volumeMultiplier, volumeMultiplier2, falloffMultiplier, offscreenMultiplier);

    /// <summary>Called every frame by the owner: fades the source in while playing, out while not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing, float fadeIn, float fadeOut, float pitchMultiplier = 1f)
    {
        if (Source == null) return;
        float fade = playing ? fadeIn : fadeOut;
        loopFade = fade <= 0f ? (playing ? 1f : 0f) : Mathf.Clamp01(loopFade + (playing ? 1f : -1f) * Time.deltaTime / fade);
        if (loopFade <= 0f)
        {
            if (Source.isPlaying) Source.Stop();
            return;
        }
        Source.volume = Volume * loopFade;
        if (!Source.isPlaying) Source.Play();
    }
}

/// <summary>Surface sounds for physics impulses.</summary>
public partial class Materials
{
    public static readonly Sound ImpulseSound = new Sound { Volume = 0.4f };

    /// <summary>Plays the surface sound for an impulse of the given strength (0..1) at a position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Impulse(Vector3 position, float strength) => ImpulseSound.Play(position, Mathf.Clamp01(strength));
}

/// <summary>Tells enemies where to look; keeps what they were told.</summary>
public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    /// <summary>Every investigate call enemies were given, in order.</summary>
    public readonly List<(Vector3 position, float radius)> investigations = new List<(Vector3 position, float radius)>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        investigations.Add((position, radius));
    }
}

public static partial class SemiFunc
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EnemyInvestigate(Vector3 position, float range)
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(position, range);
    }
}
