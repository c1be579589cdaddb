/*
 * Tests for the Silencer drone: while it is attached and powered, sound tied to its target (a
 * valuable's loop and impacts, enemy hearing radius, a cart's contents, a player's voice) is
 * scaled by the factor, which the assertions take as 0.08 by default. Everything must return to
 * full once the drone is switched off. A probe reads the loop volume early each frame to show that
 * the scaling is undone at frame start and applied again later. The last test drives
 * SilencerTargets and SilencerAudioScope directly.
 */
using Lorrato.RepoUtilityDrones;
using UnityEngine;
using Xunit;

public class SilencerTests
{
    /// <summary>Reads a source's volume early in Update: after the plug-in's frame restore (-10000), before the game's own scripts.</summary>
    [DefaultExecutionOrder(-5000)]
    sealed class FrameStartProbe : MonoBehaviour
    {
        /// <summary>
        /// Source is assigned before the first frame because Update reads it unguarded; Seen stays
        /// -1 until then.
        /// </summary>
        public AudioSource Source;
        public float Seen = -1f;
        void Update() => Seen = Source.volume;
    }

    /// <summary>
    /// Radius reads the most recent investigation, so it must follow the impact that raised it.
    /// </summary>
    static float Radius() => EnemyDirector.instance.investigations[EnemyDirector.instance.investigations.Count - 1].radius;

    [Fact]
    public void SilencerScalesItsValuablesLoopImpactsAndHearingThenRestores()
    {
        Host.Level();
        // The emitter scope's static TargetCount is read by reflection, and it must be above zero
        // before any silencing is checked.
        var scan = typeof(Plugin).Assembly.GetType("Lorrato.RepoUtilityDrones.SilencerEmitterScope")!.GetProperty("TargetCount")!;
        Assert.True((int)scan.GetValue(null)! > 0);
        var valuable = GameHost.SpawnValuable(new Vector3(0f, 1f, 0f), 1000f);
        var other = GameHost.SpawnValuable(new Vector3(5f, 1f, 0f), 1000f);
        var hum = valuable.loopSound.Source;
        var probe = new GameObject("Probe").AddComponent<FrameStartProbe>();
        probe.Source = hum;
        var drone = Host.Attached(DroneKind.Silencer, valuable);
        // For three frames the probe must see the unscaled 0.8 while the end-of-frame volume is
        // 0.8 × 0.08, so the factor does not stack across frames; a valuable 5 units away keeps
        // 0.8.
        for (int i = 0; i < 3; i++)
        {
            EngineLoop.Frame();
            Assert.Equal(0.8f, probe.Seen, 4);
            Assert.Equal(0.8f * 0.08f, hum.volume, 4);
        }
        Assert.Equal(0.8f, other.loopSound.Source.volume, 4);

        var impact = valuable.GetComponent<PhysGrabObjectImpactDetector>();
        impact.ImpactHeavy();
        // A heavy impact's 0.7 one-shot volume and the investigation radius of 12 are scaled by
        // the same factor, only for the silenced valuable.
        Assert.Equal(0.7f * 0.08f, impact.impactSound.LastOneShotVolume, 4);
        Assert.Equal(12f * 0.08f, Radius(), 4);
        var otherImpact = other.GetComponent<PhysGrabObjectImpactDetector>();
        otherImpact.ImpactHeavy();
        Assert.Equal(0.7f, otherImpact.impactSound.LastOneShotVolume, 4);
        Assert.Equal(12f, Radius(), 4);

        // A new SilencerFactor of 0.2 must reach the loop, impacts and hearing within eleven
        // frames.
        Plugin.SilencerFactor.Value = 0.2f;
        EngineLoop.Frames(11);
        Assert.Equal(0.8f * 0.2f, hum.volume, 4);
        impact.ImpactHeavy();
        Assert.Equal(0.7f * 0.2f, impact.impactSound.LastOneShotVolume, 4);
        Assert.Equal(12f * 0.2f, Radius(), 4);

        // Three frames after toggling off, loop volume, impact volume and radius must be back at
        // 0.8, 0.7 and 12.
        drone.GetComponent<ItemToggle>().ToggleItem(false);
        EngineLoop.Frames(3);
        Assert.Equal(0.8f, hum.volume, 4);
        impact.ImpactHeavy();
        Assert.Equal(0.7f, impact.impactSound.LastOneShotVolume, 4);
        Assert.Equal(12f, Radius(), 4);
    }

    [Fact]
    public void SilencerOnACartQuietsItsContentsAndOnAPlayerItsVoice()
    {
        Host.Level();
        var cart = GameHost.SpawnCart(Vector3.zero);
        // The valuable 0.9 above the cart's origin counts as its contents and is scaled; the one 4
        // units away is not.
        var inside = GameHost.SpawnValuable(new Vector3(0f, 0.9f, 0f), 500f);
        var outside = GameHost.SpawnValuable(new Vector3(4f, 1f, 0f), 500f);
        Host.Attached(DroneKind.Silencer, cart.GetComponent<PhysGrabObject>());
        EngineLoop.Frame();
        Assert.Equal(0.8f * 0.08f, inside.loopSound.Source.volume, 4);
        Assert.Equal(0.8f, outside.loopSound.Source.volume, 4);

        // Only the silenced player's voice drops from 1 to 0.08; the other player's stays at 1.
        var player = GameHost.SpawnPlayer(new Vector3(10f, 0f, 0f));
        var otherPlayer = GameHost.SpawnPlayer(new Vector3(14f, 0f, 0f), false);
        var voice = VoiceOf(player).audioSource;
        var otherVoice = VoiceOf(otherPlayer).audioSource;
        Host.Attached(DroneKind.Silencer, player);
        EngineLoop.Frame();
        Assert.Equal(0.08f, voice.volume, 4);
        Assert.Equal(1f, otherVoice.volume, 4);
    }

    static PlayerVoiceChat VoiceOf(PlayerAvatar player)
    {
        // VoiceOf returns the voice chat whose SilencerTargets root is the given player and fails
        // the test when none matches.
        foreach (var voice in Object.FindObjectsOfType<PlayerVoiceChat>())
            if (SilencerTargets.Root(voice) == player) return voice;
        throw new Xunit.Sdk.XunitException("no voice chat for " + player.name);
    }

    [Fact]
    public void ScopesOnlyLowerTheFactorAndRootsResolveToTheSilencedObject()
    {
        Host.Level();
        var valuable = GameHost.SpawnValuable(new Vector3(0f, 1f, 0f), 1000f);
        var other = GameHost.SpawnValuable(new Vector3(5f, 1f, 0f), 1000f);
        var player = GameHost.SpawnPlayer(new Vector3(10f, 0f, 0f));
        var enemy = GameHost.SpawnEnemy(new Vector3(20f, 0f, 0f), 1);
        var physics = valuable.GetComponent<PhysGrabObject>();
        // Root maps a collider, voice source or tumble child to its owning PhysGrabObject, player
        // or enemy, and returns null for null.
        Assert.Same(physics, SilencerTargets.Root(valuable.GetComponentInChildren<PhysGrabObjectCollider>()));
        Assert.Same(player, SilencerTargets.Root(VoiceOf(player).audioSource));
        Assert.Same(player, SilencerTargets.Root(player.GetComponentInChildren<PlayerTumble>()));
        Assert.Same(enemy, SilencerTargets.Root(enemy.GetComponentInChildren<PhysGrabObjectCollider>()));
        Assert.Null(SilencerTargets.Root(null));
        Assert.False(SilencerTargets.Same(valuable, other));

        // Nested Enter calls keep the lower factor: 0.3 then 0.5 leaves 0.3, and restoring in
        // reverse order returns it to 1.
        var outer = SilencerAudioScope.Enter(0.3f);
        var inner = SilencerAudioScope.Enter(0.5f);
        Assert.Equal(0.3f, SilencerAudioScope.Factor, 4);
        SilencerAudioScope.Restore(inner);
        SilencerAudioScope.Restore(outer);
        Assert.Equal(1f, SilencerAudioScope.Factor);

        Host.Attached(DroneKind.Silencer, valuable);
        // EnterEmitter for the silenced valuable gives 0.08, and a nested one for an unrelated
        // valuable resets the factor to 1. Restoring that scope puts the silenced emitter back,
        // and the outer restore clears Emitter and the factor.
        var silenced = SilencerAudioScope.EnterEmitter(valuable);
        Assert.Equal(0.08f, SilencerAudioScope.Factor, 4);
        var unrelated = SilencerAudioScope.EnterEmitter(other);
        Assert.Equal(1f, SilencerAudioScope.Factor);
        SilencerAudioScope.Restore(unrelated);
        Assert.Same(physics, SilencerAudioScope.Emitter);
        SilencerAudioScope.Restore(silenced);
        Assert.Null(SilencerAudioScope.Emitter);
        Assert.Equal(1f, SilencerAudioScope.Factor);
    }
}
