/*
 * Holds a per-thread silencing scope: the volume factor and resolved emitter in effect while
 * patched game code runs. Callers keep the State or factor returned on entry and pass it back to
 * Restore on exit, so nested scopes unwind in reverse order.
 */
namespace Lorrato.RepoUtilityDrones;

public static class SilencerAudioScope
{
    [System.ThreadStatic] private static float factor;
    [System.ThreadStatic] private static UnityEngine.Component emitter;

    /// <summary>
    /// An unset field reads 0, so zero or negative means 1, which is no attenuation.
    /// </summary>
    public static float Factor => factor > 0 ? factor : 1f;
    public static UnityEngine.Component Emitter => emitter;

    public static State Capture() => new(factor, emitter);
    public static float Enter(float next)
    {
        var previous = factor;
        factor = System.Math.Min(Factor, DroneRules.Noise(next));
        return previous;
    }
    public static void Restore(float previous) => factor = previous;

    public static State EnterEmitter(UnityEngine.Component source)
    {
        var previous = new State(factor, emitter);
        var root = SilencerTargets.Root(source);
        if (root != null)
        {
            // Re-entering the same emitter keeps the lower factor; a different emitter replaces it
            // outright. A null root leaves the scope unchanged.
            factor = root == emitter ? System.Math.Min(Factor, SilencerTargets.Factor(root)) : SilencerTargets.Factor(root);
            emitter = root;
        }
        return previous;
    }

    public static void Restore(State state)
    {
        factor = state.Factor;
        emitter = state.Emitter;
    }

    public readonly struct State
    {
        public readonly float Factor;
        public readonly UnityEngine.Component Emitter;
        public State(float previous, UnityEngine.Component owner)
        {
            Factor = previous;
            Emitter = owner;
        }
    }
}
