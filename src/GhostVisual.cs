/*
 * Makes the renderers of objects targeted by GhostValue drones translucent, and puts their
 * materials back once no drone targets them. Each Refresh rebuilds the set of wanted renderer IDs
 * from the live drones and swaps each wanted renderer's shared materials for ghost copies. Any
 * renderer that was owned but is no longer wanted gets its recorded originals restored. Ghost
 * materials are cached per source material, so renderers that share a source also share one ghost.
 * Every call reuses the same static buffers, and Clear restores everything at once.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Lorrato.RepoUtilityDrones
{
    public static class GhostVisual
    {
        /// <summary>
        /// Alpha is written into every ghost material's colour, which leaves objects at roughly 38%
        /// opacity.
        /// </summary>
        public const float Alpha = 0.38f;
        public static int OwnedRenderers => owned.Count;
        private static Shader shader;
        private static Material fallbackKey;

        /// <summary>
        /// Original holds the materials to put back. Applied holds the ghost array last assigned,
        /// which is used to tell whether the renderer still shows ghosts.
        /// </summary>
        private sealed class Owned
        {
            public Renderer Renderer;
            public Material[] Original, Applied;
        }

        /// <summary>
        /// Keyed by Renderer.GetInstanceID, so the same renderer maps to the same entry across
        /// calls.
        /// </summary>
        private static readonly Dictionary<int, Owned> owned = new Dictionary<int, Owned>();
        /// <summary>
        /// Maps a source material, or the fallback key, to its ghost, so each source gets exactly
        /// one ghost material.
        /// </summary>
        private static readonly Dictionary<Material, Material> ghostMaterials = new Dictionary<Material, Material>();
        private static readonly HashSet<int> desired = new HashSet<int>();
        /// <summary>
        /// These buffers are reused on every call to avoid allocations.
        /// </summary>
        private static readonly List<int> remove = new List<int>();
        private static readonly List<Material> scratch = new List<Material>();
        private static readonly List<Renderer> renderers = new List<Renderer>();

        /// <summary>
        /// Ghost materials are recognised only by this name prefix, which Ghost puts on every
        /// material it creates.
        /// </summary>
        public static bool IsGhostMaterial(Material m) => m != null && m.name.StartsWith("Utility Ghost ", System.StringComparison.Ordinal);

        public static void Refresh()
        {
            var director = DroneDirector.Instance;
            desired.Clear();
            // With no director, desired stays empty and every owned renderer is restored below.
            if (director != null && (DroneDirector.AnyGhostActive || owned.Count > 0))
                foreach (var drone in UtilityDrone.Active)
                {
                    if (drone == null || drone.Kind != DroneKind.GhostValue) continue;
                    var target = director.GhostTarget(drone);
                    if (target == null) continue;
                    // Players are ghosted through their visuals object when they have one. Physics
                    // objects are ghosted only if they carry ValuableObject, and any other target
                    // gives null and is skipped.
                    var root = target is PlayerAvatar avatar ? (avatar.playerAvatarVisuals != null ? avatar.playerAvatarVisuals.gameObject : avatar.gameObject)
                        : target is PhysGrabObject physics && physics.GetComponent<ValuableObject>() != null ? physics.gameObject : null;
                    if (root == null || !root.activeInHierarchy) continue;
                    renderers.Clear();
                    // Passing true includes inactive child renderers, so hidden parts are ghosted
                    // as well.
                    root.GetComponentsInChildren<Renderer>(true, renderers);
                    for (var i = 0; i < renderers.Count; i++)
                    {
                        var renderer = renderers[i];
                        // Only mesh and skinned mesh renderers are changed, and renderers under an
                        // ItemDrone keep their materials.
                        if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) && renderer.GetComponentInParent<ItemDrone>() == null)
                        {
                            Apply(renderer);
                            desired.Add(renderer.GetInstanceID());
                        }
                    }
                }
            if (owned.Count == 0) return;
            remove.Clear();
            // Removals are collected first, because a Dictionary cannot be modified while it is
            // being enumerated.
            foreach (var kv in owned) if (!desired.Contains(kv.Key)) remove.Add(kv.Key);
            for (var i = 0; i < remove.Count; i++) { Restore(owned[remove[i]]); owned.Remove(remove[i]); }
        }

        /// <summary>
        /// The first time a renderer is seen, its current shared materials are recorded as
        /// originals. Later, if some slot no longer holds a ghost, the originals are rebuilt: ghost
        /// slots keep the recorded original, and other slots take the new material. For example,
        /// originals [M0,M1] with slot 1 replaced by N give [M0,N], which is reapplied as
        /// [Ghost(M0),Ghost(N)].
        /// </summary>
        private static void Apply(Renderer renderer)
        {
            var key = renderer.GetInstanceID();
            scratch.Clear(); renderer.GetSharedMaterials(scratch);
            Owned entry;
            if (owned.TryGetValue(key, out entry))
            {
                if (AllGhost(scratch, entry.Applied)) return;
                var refreshed = new Material[scratch.Count];
                for (var i = 0; i < refreshed.Length; i++) refreshed[i] = IsGhostMaterial(scratch[i]) && i < entry.Original.Length ? entry.Original[i] : scratch[i];
                entry.Original = refreshed;
            }
            else { entry = new Owned { Renderer = renderer, Original = scratch.ToArray() }; owned.Add(key, entry); }
            var applied = new Material[entry.Original.Length];
            for (var i = 0; i < applied.Length; i++) applied[i] = Ghost(entry.Original[i]);
            entry.Applied = applied; renderer.sharedMaterials = applied;
        }

        /// <summary>
        /// Only slots that currently hold a ghost and fall within Original's length are put back,
        /// so materials the game set in the meantime survive. A destroyed renderer is skipped.
        /// </summary>
        private static void Restore(Owned entry)
        {
            if (entry.Renderer == null) return;
            scratch.Clear(); entry.Renderer.GetSharedMaterials(scratch);
            var restored = new Material[scratch.Count]; var changed = false;
            for (var i = 0; i < restored.Length; i++)
            {
                var current = scratch[i];
                if (IsGhostMaterial(current) && i < entry.Original.Length)
                {
                    restored[i] = entry.Original[i]; changed = true;
                    // Cached ghosts are shared between renderers and stay alive. Uncached ghost
                    // materials are destroyed here.
                    if (current != null && !IsCached(current)) Object.Destroy(current);
                }
                else restored[i] = current;
            }
            if (changed) entry.Renderer.sharedMaterials = restored;
        }

        private static bool AllGhost(List<Material> current, Material[] applied)
        {
            // Returns true when the counts match and every slot holds either the applied material
            // or some other ghost material.
            if (applied == null || current.Count != applied.Length) return false;
            for (var i = 0; i < applied.Length; i++) if (current[i] != applied[i] && !IsGhostMaterial(current[i])) return false;
            return true;
        }

        private static bool IsCached(Material m)
        {
            foreach (var cached in ghostMaterials.Values) if (cached == m) return true;
            return m == fallbackKey;
        }

        private static Material Ghost(Material original)
        {
            // A ghost passed in as the source is never wrapped again. A cached ghost is reused as
            // is, and an uncached one is replaced by the fallback ghost.
            if (original != null && IsGhostMaterial(original)) return IsCached(original) ? original : Ghost(null);
            var key = original ?? FallbackKey;
            // A cached ghost that has been destroyed compares equal to null in Unity, so it is
            // rebuilt and overwrites the entry.
            if (ghostMaterials.TryGetValue(key, out var cached) && cached != null) return cached;
            if (ReferenceEquals(shader, null)) shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            // Queue 3000 is where Unity's Transparent queue starts, so ghosts draw after opaque
            // geometry.
            var material = new Material(shader)
            {
                name = "Utility Ghost " + (original != null ? original.name : "fallback"),
                renderQueue = 3000
            };
            Texture texture = null;
            Color baseColor = Color.white;
            if (original != null)
            {
                // The texture and tint come from the built-in names (_MainTex, _Color) or the
                // URP-style names (_BaseMap, _BaseColor). If neither exists, the ghost gets white
                // and no texture.
                if (original.HasProperty("_MainTex")) texture = original.GetTexture("_MainTex");
                else if (original.HasProperty("_BaseMap")) texture = original.GetTexture("_BaseMap");
                if (original.HasProperty("_Color")) baseColor = original.GetColor("_Color");
                else if (original.HasProperty("_BaseColor")) baseColor = original.GetColor("_BaseColor");
            }
            if (texture != null && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            // The colour is 65% source colour and 35% of the GhostValue drone colour, and its
            // alpha is then forced to Alpha.
            var color = Color.Lerp(baseColor, DroneAssets.Color(DroneKind.GhostValue), 0.35f);
            color.a = Alpha;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            ghostMaterials[key] = material;
            return material;
        }

        /// <summary>
        /// Created on first use and used only as a dictionary key and in IsCached, never on a
        /// renderer.
        /// </summary>
        private static Material FallbackKey
        {
            get
            {
                if (ReferenceEquals(fallbackKey, null))
                    fallbackKey = new Material(Shader.Find("Sprites/Default")) { name = "Utility Ghost key" };
                return fallbackKey;
            }
        }

        /// <summary>Restore every live renderer owned by the mod so none keeps its transparent appearance.</summary>
        public static void Clear()
        {
            // Restore skips destroyed renderers, but their entries are dropped anyway.
            foreach (var entry in owned.Values) Restore(entry);
            owned.Clear();
            desired.Clear();
        }
    }
}
