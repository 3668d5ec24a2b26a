using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>
    /// Render and light culling for one cabin: the room is shown while the camera is inside it or
    /// near its door.  Interactables stay active while the room is hidden.
    /// </summary>
    public class CabinCull : MonoBehaviour
    {
        public const float Radius = 14f;                   // distance from the door that shows the room

        public Renderer interior;                          // the merged one-mesh shell
        public Renderer extra;                             // consoles, replicator
        public Light[] lights;
        public int[] groupOf;                              // the light's panel group
        public int allMask;                                // every group's bit
        public GameObject[] windows;                       // the starfield windows
        public Transform doorRef;                          // the door's position
        public float halfWidth, depth;                     // the cabin's footprint, for the inside check
        float timer;
        Camera cam;
        int offMask;                                       // groups switched off by the room controls
        bool dark;                                         // every group switched off at once
        Material[] origInterior, origExtra;                // to put a switched-off room right
        bool shown = true;

        void Start()
        {
            // A random first delay up to 0.3 s spreads the cabins' checks over different frames.
            timer = Random.value * 0.3f;                   // stagger
        }

        // Darkened copies of materials, shared by all cabins.
        static readonly Dictionary<Material, Material> darkOf = new Dictionary<Material, Material>();

        /// <summary>Sets which light groups are switched off, and applies it at once.</summary>
        public void SetOffMask(int mask)
        {
            offMask = mask;
            ApplyLights();
        }

        /// <summary>The material when a room is switched off: the base colour at a tenth, no
        /// emission, smoothness and metallic capped low.</summary>
        static Material DarkOf(Material m)
        {
            if (m == null) return null;
            // Only material properties the shader has are changed, so a material lacking any of
            // them is copied with that one untouched.
            if (darkOf.TryGetValue(m, out Material unlit)) return unlit;
            unlit = new Material(m);
            unlit.name = m.name + "_off";
            if (unlit.HasProperty("_BaseColor"))
            {
                var c = unlit.GetColor("_BaseColor");
                unlit.SetColor("_BaseColor", new Color(c.r * 0.1f, c.g * 0.1f, c.b * 0.1f, c.a));
            }
            if (unlit.HasProperty("_EmissionColor"))
                unlit.SetColor("_EmissionColor", Color.black);
            if (unlit.HasProperty("_Smoothness"))
                unlit.SetFloat("_Smoothness", Mathf.Min(unlit.GetFloat("_Smoothness"), 0.12f));
            if (unlit.HasProperty("_Metallic"))
                unlit.SetFloat("_Metallic", Mathf.Min(unlit.GetFloat("_Metallic"), 0.15f));
            darkOf[m] = unlit;
            return unlit;
        }

        static Material[] DarkSet(Material[] orig)
        {
            var set = new Material[orig.Length];
            for (int i = 0; i < set.Length; i++) set[i] = DarkOf(orig[i]);
            return set;
        }

        void Darken(bool on)
        {
            if (interior != null)
            {
                // The original materials are captured once, on first darkening, and used to undo
                // it.
                if (origInterior == null) origInterior = interior.sharedMaterials;
                interior.sharedMaterials = on ? DarkSet(origInterior) : origInterior;
            }
            if (extra != null)
            {
                if (origExtra == null) origExtra = extra.sharedMaterials;
                extra.sharedMaterials = on ? DarkSet(origExtra) : origExtra;
            }
        }

        /// <summary>Lamps are on while the room is shown and their group is not switched off;
        /// with every group off the room's materials are darkened too.</summary>
        void ApplyLights()
        {
            // An empty allMask never counts as all off, so the room is never darkened then.
            bool allOff = allMask != 0 && (offMask & allMask) == allMask;
            if (allOff != dark)
            {
                dark = allOff;
                Darken(dark);
            }
            for (int i = 0; i < lights.Length; i++)
            {
                int g = groupOf != null && i < groupOf.Length ? groupOf[i] : 0;
                // A light is lit only when the room is shown and its group's bit is clear in
                // offMask.
                if (lights[i] != null) lights[i].enabled = shown && (offMask & (1 << g)) == 0;
            }
        }

        void Update()
        {
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f) return;
            // The camera check runs only once every 0.3 s of unscaled time, so it goes on while
            // the game is paused.
            timer = 0.3f;

            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            var camPos = cam.transform.position;
            var local = transform.InverseTransformPoint(camPos);
            // The inside box is in the cabin's local space: the cabin's depth from 1 m before the
            // root, and 1 m below to 5 m above the floor.
            bool inside = Mathf.Abs(local.x) < halfWidth
                          && local.z > -1f && local.z < depth && local.y > -1f && local.y < 5f;
            bool atDoor = (camPos - doorRef.position).sqrMagnitude < Radius * Radius;
            bool want = inside || atDoor;

            // Nothing changes while the state holds, so renderers, lights and windows are only
            // touched on a change.
            if (want == shown) return;
            shown = want;
            if (interior != null) interior.enabled = want;
            if (extra != null) extra.enabled = want;
            ApplyLights();

            for (int i = 0; i < windows.Length; i++)
                if (windows[i] != null) windows[i].SetActive(want);
        }
    }
}
