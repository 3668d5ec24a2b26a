/*
 * Builds deck scenery from code: cached materials, cube boxes, collider-only solids, a one-mesh
 * star field, empty nodes, shadowless point lights and self-hiding text labels, plus a shared
 * colour palette. Materials and the cube mesh are built once and reused through static caches, so
 * repeated calls with the same colour return the same material instance. Every builder creates a
 * new GameObject, parents it with SetParent(parent, false) so the given position, size and yaw are
 * read in the parent's local space, and returns it for further setup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck
{
    // Small constructors that keep every deck area readable: a box with a colored
    // material, a collider-only solid, and a text mesh that hides when seen from
    // behind.
    public static class DeckKit
    {
        /// <summary>
        /// Material cache keyed by a prefix, the colour as RGB hex and, for plain materials, the
        /// smoothness and metal values as text; alpha is not in the key, so colours that differ
        /// only in alpha, or by less than one 8-bit step, share one material.
        /// </summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        public static Material Mat(Color c, float smooth = 0.4f, float metal = 0f)
        {
            // The "m" prefix keeps plain and glowing materials of the same colour apart; for
            // example, pure red with the defaults gets a key starting "mFF0000" followed by the
            // two float values.
            return Get("m" + ColorUtility.ToHtmlStringRGB(c) + smooth + metal, c, false, smooth, metal);
        }

        public static Material Glow(Color c)
        {
            return Get("g" + ColorUtility.ToHtmlStringRGB(c), c, true, 0.5f, 0f);
        }

        static Material Get(string key, Color c, bool emissive, float smooth, float metal)
        {
            Material m;
            // The "&& m" test uses Unity's destroyed-object check, so a cached material that was
            // destroyed is rebuilt and its entry overwritten below.
            if (mats.TryGetValue(key, out m) && m) return m;
            // Tries the URP Lit shader and falls back to Standard; each property below is set only
            // if the chosen shader has it: _BaseColor and _Smoothness for URP, _Glossiness for
            // Standard, _Metallic for both.
            Shader sh = Shader.Find("Universal Render Pipeline/Lit");
            if (!sh) sh = Shader.Find("Standard");
            m = new Material(sh);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (emissive)
            {
                m.EnableKeyword("_EMISSION");
                // Emission is 1.5 times the colour, so a channel at 0.8 or above goes past 1.0,
                // the threshold of the bloom in DeckPostFx, and glows.
                m.SetColor("_EmissionColor", c * 1.5f);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            mats[key] = m;
            return m;
        }

        static Mesh cube;
        static Mesh CubeMesh
        {
            get
            {
                // The primitive exists only to reach its shared mesh; the mesh reference is kept
                // after the temporary object is destroyed.
                if (!cube)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cube = g.GetComponent<MeshFilter>().sharedMesh;
                    Object.Destroy(g);
                }
                return cube;
            }
        }

        /// <summary>
        /// The unit cube scaled by size, so size is the full extent in parent space; when collide
        /// is set, the BoxCollider keeps its default unit size and is scaled to match the mesh.
        /// </summary>
        public static GameObject Box(string name, Transform parent, Vector3 pos,
                                     Vector3 size, Material mat, bool collide = false)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.AddComponent<MeshFilter>().sharedMesh = CubeMesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            if (collide) g.AddComponent<BoxCollider>();
            return g;
        }

        /// <summary>
        /// No mesh or renderer; the scale stays 1 and the collider size carries the extent, so it
        /// blocks movement and raycasts without being drawn.
        /// </summary>
        public static GameObject Solid(string name, Transform parent, Vector3 pos, Vector3 size)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }

        // One mesh of upright quads scattered over a volume in parent space, so a
        // whole sky or floor dust field is one draw call rather than a few hundred
        // objects.
        public static GameObject Stars(string name, Transform parent, Vector3 min, Vector3 max,
                                       int count, float sizeMin, float sizeMax,
                                       Material mat, int seed)
        {
            // A fixed seed gives the same layout on every run; count 0 produces an empty mesh.
            var rng = new System.Random(seed);
            var v = new Vector3[count * 4];
            var tri = new int[count * 6];
            for (int i = 0; i < count; i++)
            {
                float x = Mathf.Lerp(min.x, max.x, (float)rng.NextDouble());
                float y = Mathf.Lerp(min.y, max.y, (float)rng.NextDouble());
                float z = Mathf.Lerp(min.z, max.z, (float)rng.NextDouble());
                // s is half the quad's side, so sizes 0.01 to 0.03 give quads 0.02 to 0.06 wide.
                float s = Mathf.Lerp(sizeMin, sizeMax, (float)rng.NextDouble());
                int b = i * 4;
                // Each quad lies in the XY plane at its own z; vertices go bottom-left, top-left,
                // top-right, bottom-right, and both triangles wind clockwise seen from -z, so the
                // quads face -z and the recalculated normals point that way.
                v[b] = new Vector3(x - s, y - s, z);
                v[b + 1] = new Vector3(x - s, y + s, z);
                v[b + 2] = new Vector3(x + s, y + s, z);
                v[b + 3] = new Vector3(x + s, y - s, z);
                int o = i * 6;
                tri[o] = b; tri[o + 1] = b + 1; tri[o + 2] = b + 2;
                tri[o + 3] = b; tri[o + 4] = b + 2; tri[o + 5] = b + 3;
            }
            Mesh m = new Mesh();
            m.vertices = v;
            m.triangles = tri;
            m.RecalculateNormals();
            m.RecalculateBounds();
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Shadows are off both ways, since hundreds of tiny quads would only add cost to the
            // shadow pass.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return g;
        }

        // An empty node at a position and yaw to hang an area's parts on.
        public static Transform Node(string name, Transform parent, Vector3 pos, float yaw = 0f)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            // Only yaw around Y is applied; pitch and roll stay zero.
            g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return g.transform;
        }

        // A fill for an area: a local point light without shadows.
        public static Light PointLight(Transform parent, Vector3 pos, float range,
                                       float intensity, Color color)
        {
            GameObject g = new GameObject("Light");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            return l;
        }

        static Font font;
        static Font F
        {
            get
            {
                // Cached once for all labels; the "!font" test reloads the font if the cached one
                // was destroyed.
                if (!font) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return font;
            }
        }

        // An in-world text. A normal TextMesh draws on both sides: from behind it
        // shows the glyphs mirrored and the text looks wrong. The SurfaceLabel
        // checks for a wall between the player and the sign each tenth of a
        // second.
        public static TextMesh Label(Transform parent, string text, Vector3 pos,
                                     float charSize, Color c)
        {
            GameObject g = new GameObject("Label");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            TextMesh t = g.AddComponent<TextMesh>();
            t.text = text;
            // A fixed font size of 64 sets the glyph resolution, and charSize alone scales the
            // text in the world.
            t.fontSize = 64;
            t.characterSize = charSize;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.color = c;
            // Without this the mesh falls back to the engine's Arial, absent on
            // this build, and the sign reads as empty space.
            if (F != null)
            {
                t.font = F;
                // The renderer must use the font's own material, because it samples that font's
                // glyph atlas; keeping the old material would draw from the wrong texture.
                g.GetComponent<MeshRenderer>().sharedMaterial = F.material;
            }
            // SurfaceLabel switches the renderer off in its Awake, which runs during this call, so
            // a new label stays hidden until its first visibility check passes.
            g.AddComponent<SurfaceLabel>();
            return t;
        }

        /// <summary>
        /// Shared palette; emissive accents such as Orange, Teal, Amber, Green and Red are usually
        /// passed to Glow, and the greys and creams to Mat.
        /// </summary>
        public static readonly Color Cream = new Color(0.80f, 0.78f, 0.73f);
        public static readonly Color Slate = new Color(0.14f, 0.15f, 0.18f);
        public static readonly Color Dado = new Color(0.20f, 0.24f, 0.32f);
        public static readonly Color Grey = new Color(0.36f, 0.38f, 0.43f);
        public static readonly Color Ceiling = new Color(0.66f, 0.67f, 0.70f);
        public static readonly Color Dark = new Color(0.030f, 0.040f, 0.060f);
        public static readonly Color Orange = new Color(1.0f, 0.55f, 0.15f);
        public static readonly Color Teal = new Color(0.20f, 0.75f, 0.90f);
        public static readonly Color Amber = new Color(1.0f, 0.75f, 0.20f);
        public static readonly Color Warm = new Color(1.00f, 0.93f, 0.80f);
        public static readonly Color Green = new Color(0.25f, 1.00f, 0.45f);
        public static readonly Color Red = new Color(1.00f, 0.18f, 0.12f);
    }
}
