// Stand-in for Unity (UnityEngine): Renderer and MeshRenderer (materials, shadows, world bounds) as data.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    // Implemented by components that build their renderer's mesh themselves (TextMesh): the object-space
    // box of what they draw, for Renderer.bounds and localBounds.
    internal interface IRendererBoundsSourceInternal
    {
        Bounds RendererLocalBoundsInternal();
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool[] instanced = new bool[0];
        MaterialPropertyBlock block;
        bool on = true;

        public bool enabled { get => on; set => on = value; }

        // A clone made by Instantiate shares its source's materials; .material then makes the clone's own copy.
        internal override void OnAttachedInternal()
        {
            base.OnAttachedInternal();
            instanced = new bool[mats.Length];
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) { mats = new Material[1]; instanced = new bool[1]; }
                mats[0] = value; instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set
            {
                mats = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = new bool[mats.Length];
            }
        }

        // Reading .material gives this renderer its own copy of its first material, as in Unity.
        public Material material
        {
            get
            {
                if (mats.Length == 0) return null;
                return Instance(0);
            }
            set => sharedMaterial = value;
        }

        Material Instance(int i)
        {
            if (mats[i] == null) return null;
            if (!instanced[i])
            {
                var copy = new Material(mats[i]);
                copy.name = mats[i].name + " (Instance)";
                mats[i] = copy; instanced[i] = true;
            }
            return mats[i];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            properties.CopyTo(block);
        }

        // The object-space box this renderer draws; a point at the pivot for renderers without a mesh.
        internal virtual Bounds LocalBoundsInternal()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) return mf.sharedMesh.bounds;
            foreach (var c in GetComponents<Component>())
                if (c is IRendererBoundsSourceInternal src) return src.RendererLocalBoundsInternal();
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        public Bounds localBounds => LocalBoundsInternal();

        // The world-space box around the mesh bounds' eight corners through the transform.
        public Bounds bounds
        {
            get
            {
                var lb = LocalBoundsInternal();
                var m = transform.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (i == 0) { min = max = p; } else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
