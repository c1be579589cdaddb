/*
 * Builds drone visuals in code. Icon rasterizes a 128×128 shape mask per drone kind and fills it
 * with the kind's color. Tether and AnchorRing add LineRenderer children that share one lazily
 * created material. PairColor turns a pair token into a hue.
 */
using UnityEngine;

namespace Lorrato.RepoUtilityDrones {
    public static class DroneVisuals {
        static Material lineMaterial;
        public static Texture2D Icon(DroneKind kind) {
            const int S = 128;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            var pixels = new Color[S * S];
            for (int y = 0; y < S; y++) for (int x = 0; x < S; x++) {
                    // Pixel centers map to about −0.992 to 0.992 on each axis, with the origin at
                    // the image center.
                    float u = (x - (S - 1) / 2f) / (S / 2f), v = (y - (S - 1) / 2f) / (S / 2f), alpha;
                    if (DroneRules.Link(kind)) {
                        // Each ring is an annulus: pixels whose distance from the ring center is
                        // within .06 of radius .26.
                        bool ringLeft = Mathf.Abs(new Vector2(u + .25f, v).magnitude - .26f) < .06f;
                        bool ringRight = Mathf.Abs(new Vector2(u - .25f, v).magnitude - .26f) < .06f;
                        bool middle = Mathf.Abs(v) < .04f && Mathf.Abs(u) < .25f;
                        // The bars beneath the rings tell the two link kinds apart: LinkA has one
                        // centered bar, and LinkB has two bars centered at u = ±.16.
                        bool bars = Mathf.Abs(v + .62f) < .04f && (kind == DroneKind.LinkA ? Mathf.Abs(u) < .13f : Mathf.Abs(Mathf.Abs(u) - .16f) < .08f);
                        alpha = ringLeft || ringRight || middle || bars ? 1f : 0f;
                    } else if (kind == DroneKind.GhostValue) {
                        // A diamond outline between |u|+|v| of .49 and .62, crossed by a diagonal
                        // stroke along u = −v.
                        alpha = Mathf.Abs(u) + Mathf.Abs(v) < .62f && Mathf.Abs(u) + Mathf.Abs(v) > .49f ||
                                Mathf.Abs(u + v) < .055f && Mathf.Abs(u) < .52f ? 1f : 0f;
                    } else if (kind == DroneKind.Anchor) {
                        bool hook = Mathf.Abs(new Vector2(u, v - .39f).magnitude - .13f) < .05f;
                        bool shank = Mathf.Abs(u) < .052f && v >= -.47f && v <= .26f;
                        bool crossbar = Mathf.Abs(v - .13f) < .048f && Mathf.Abs(u) < .27f;
                        bool flukes = Mathf.Abs(new Vector2(u, v + .08f).magnitude - .39f) < .055f && v <= -.12f && Mathf.Abs(u) <= .41f;
                        bool ringLeft = new Vector2(u + .36f, v + .16f).magnitude < .08f;
                        bool ringRight = new Vector2(u - .36f, v + .16f).magnitude < .08f;
                        alpha = hook || shank || crossbar || flukes || ringLeft || ringRight ? 1f : 0f;
                    } else if (kind == DroneKind.Escort) {
                        bool wings = Mathf.Abs(Mathf.Abs(u) - (.30f - (v - .05f))) < .070f && v > -.25f && v < .45f && Mathf.Abs(u) < .42f;
                        // Repeat(v·6, 1) < .55 breaks the body into dashes with a period of 1/6 in
                        // v.
                        bool body = Mathf.Abs(u) < .07f && v < -.32f && v > -.72f && Mathf.Repeat(v * 6f, 1f) < .55f;
                        alpha = wings || body ? 1f : 0f;
                    } else {
                        bool cuff = u > -.55f && u < -.12f && Mathf.Abs(v) < .16f;
                        bool horn = u > -.14f && u < .17f && Mathf.Abs(v) < u + .35f;
                        bool stem = Mathf.Abs(v - u) < .07f && Mathf.Abs(u) < .6f;
                        alpha = cuff || horn || stem ? 1f : 0f;
                    }
                    // Alpha is binary, so edges are hard and the only colors are full kind color
                    // or transparent.
                    pixels[y * S + x] = alpha > 0f ? DroneAssets.Color(kind) : Color.clear;
                }
            // Apply(false, true) skips mipmaps and releases the CPU copy, so the pixels can no
            // longer be read or rewritten.
            tex.SetPixels(pixels); tex.Apply(false, true);
            tex.name = "Utility " + kind + " icon";
            return tex;
        }

        public static LineRenderer Tether(Transform parent) {
            EnsureLineMaterial();
            var obj = new GameObject("Link Drone physical tether");
            obj.transform.SetParent(parent, false);
            var line = obj.AddComponent<LineRenderer>();
            // Nine points are allocated, and the caller is expected to fill world-space positions
            // along the cable.
            line.sharedMaterial = lineMaterial; line.positionCount = 9; line.useWorldSpace = true;
            line.startWidth = line.endWidth = .035f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }

        public static LineRenderer AnchorRing(Transform parent) {
            EnsureLineMaterial();
            var obj = new GameObject("Anchor Drone stabilizer ring");
            obj.transform.SetParent(parent, false);
            var line = obj.AddComponent<LineRenderer>();
            // loop joins the last of the 16 points back to the first to close the ring.
            line.sharedMaterial = lineMaterial; line.loop = true; line.positionCount = 16; line.useWorldSpace = true;
            line.startWidth = line.endWidth = .024f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }

        static void EnsureLineMaterial() {
            // The material is created once and shared through sharedMaterial, so every line uses
            // the same instance.
            if (lineMaterial != null) return;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            // If neither shader exists, line creation fails with an exception instead of producing
            // an invisible renderer.
            if (shader == null) throw new System.InvalidOperationException("No supported world-line shader");
            lineMaterial = new Material(shader) { name = "Utility Drone tether material" };
        }
        /// <summary>
        /// Stepping hue by the golden-ratio fraction spreads consecutive tokens apart, so token 1
        /// gives .618 and token 2 gives .236.
        /// </summary>
        public static Color PairColor(int token) { return Color.HSVToRGB((token * .618034f) % 1f, .65f, 1f); }
    }
}
