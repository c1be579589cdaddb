/*
 * Patches game methods that play a Sound, alert enemies or trigger a material impulse, so that
 * such calls run with the method's owning component as the current emitter. TargetMethods finds
 * them once by reading their instructions, Prefix enters the emitter scope and Finalizer unwinds
 * it. The smaller patch classes use that scope to scale investigate calls and one-shot volumes, or
 * to bind a playing AudioSource to its owner for per-frame attenuation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Lorrato.RepoUtilityDrones;

[HarmonyPatch]
internal static class SilencerEmitterScope
{
    public static int TargetCount { get; private set; }

    /// <summary>
    /// Matches Trap subclasses and type names starting with a listed prefix, compared ordinally;
    /// "EnemyRunner" matches, "RunEnemy" does not.
    /// </summary>
    private static bool SourceType(Type type) =>
        typeof(Trap).IsAssignableFrom(type) ||
        new[] { "Enemy", "Item", "Player", "Valuable", "PhysGrab", "Musical" }.Any(prefix => type.Name.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Yields the MonoBehaviour a method body runs for: the type itself, or the declaring type of a
    /// nested helper that keeps its outer instance in a &lt;&gt;4__this field. Any other type
    /// yields null and is skipped.
    /// </summary>
    private static Type OwnerType(Type type)
    {
        if (typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(type))
        {
            return type;
        }
        return type.IsNested && type.DeclaringType is not null && typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(type.DeclaringType) &&
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => f.Name == "<>4__this") ? type.DeclaringType : null;
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        var methods = new HashSet<MethodBase>();
        var sw = Stopwatch.StartNew();
        foreach (var type in typeof(ItemDrone).Assembly.GetTypes().Where(t => { var s = OwnerType(t); return s is not null && SourceType(s); }))
        {
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() is null)
                {
                    continue;
                }
                // Only direct call or callvirt instructions to these four members count; calls
                // reached through other methods are not seen.
                if (PatchProcessor.GetOriginalInstructions(method).Where(i => i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt).Select(i => i.operand as MethodInfo)
                    .Any(m => m is not null && ((m.DeclaringType == typeof(Sound) && (m.Name == "Play" || m.Name == "PlayLoop")) ||
                    (m.DeclaringType == typeof(EnemyDirector) && m.Name == "SetInvestigate") ||
                    (m.DeclaringType == typeof(SemiFunc) && m.Name == "EnemyInvestigate") ||
                    (m.DeclaringType == typeof(Materials) && m.Name == "Impulse"))))
                {
                    methods.Add(method);
                }
            }
        }
        TargetCount = methods.Count;
        Plugin.Log.LogInfo("Silencer emitting-call scan: " + TargetCount + " native methods in " + sw.ElapsedMilliseconds + " ms (startup only).");
        return methods;
    }

    /// <summary>
    /// Stores the &lt;&gt;4__this lookup per helper type, null results included, so reflection runs
    /// once per type.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo> capturedOwners = new();

    private static void Prefix(object __instance, out SilencerAudioScope.State __state)
    {
        var component = __instance as UnityEngine.Component;
        // Instances that are not components are the nested helpers, so their outer component is
        // read from the cached field.
        if (component == null)
        {
            var type = __instance.GetType();
            if (!capturedOwners.TryGetValue(type, out var field))
            {
                capturedOwners[type] = field = AccessTools.Field(type, "<>4__this");
            }
            component = field?.GetValue(__instance) as UnityEngine.Component;
        }
        __state = SilencerAudioScope.EnterEmitter(component);
    }
    /// <summary>
    /// Runs even when the patched method throws, so the thread's scope is always unwound. Returning
    /// the exception lets it propagate unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, SilencerAudioScope.State __state)
    {
        SilencerAudioScope.Restore(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
internal static class SilencerHearing
{
    /// <summary>
    /// Scales the second argument by the current factor; a factor of 0.25 turns 10 into 2.5.
    /// Outside any scope the factor is 1.
    /// </summary>
    private static void Prefix(ref float __1) => __1 *= SilencerAudioScope.Factor;
}

[HarmonyPatch(typeof(Sound), nameof(Sound.Play), new[] { typeof(UnityEngine.Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
internal static class SilencerOneShot
{
    private static void Prefix(Sound __instance, ref float volumeMultiplier)
    {
        // A sound with its own AudioSource is attenuated through that source's lease. Its
        // multiplier is therefore left alone so it is not scaled twice.
        if (__instance.Source != null)
        {
            SilencerSources.Bind(__instance.Source, SilencerAudioScope.Emitter ?? SilencerTargets.Root(__instance.Source));
            return;
        }
        volumeMultiplier *= SilencerAudioScope.Factor;
    }
}

[HarmonyPatch(typeof(Sound), nameof(Sound.PlayLoop))]
internal static class SilencerLoop
{
    private static void Prefix(Sound __instance) => SilencerSources.Bind(__instance.Source, SilencerAudioScope.Emitter ?? SilencerTargets.Root(__instance.Source));
}

[HarmonyPatch]
internal static class SilencerFollowTarget
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        typeof(Sound).GetMethods().Where(m => m.Name == "Play" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(UnityEngine.Transform));
    private static void Prefix(UnityEngine.Transform __0, out SilencerAudioScope.State __state)
    {
        // An enclosing emitter takes precedence; otherwise the followed transform's root becomes
        // the emitter. Capture still yields a State, so Finalizer restores in both cases.
        __state = SilencerAudioScope.Emitter == null ? SilencerAudioScope.EnterEmitter(__0) : SilencerAudioScope.Capture();
    }
    private static Exception Finalizer(Exception __exception, SilencerAudioScope.State __state)
    {
        SilencerAudioScope.Restore(__state);
        return __exception;
    }
}
