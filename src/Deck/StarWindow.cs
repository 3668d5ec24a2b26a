/*
 * Draws a drifting starfield behind a window pane as one two-submesh mesh of camera-facing quads
 * rebuilt on the CPU. Build seeds the stars, placing white stars before warm ones in three depth
 * slices, each slice with its own drift speed. It then sets up the index buffers, fixed bounds and
 * materials. Place recomputes every quad for a given time by wrapping each star's drifted x into
 * the pane width. Update checks about every 0.3 s whether the camera is inside the footprint in
 * the parent's frame, and only then rewrites the vertices.
 */
using System;
using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>
    /// Drifting starfield behind a cabin window: small star quads in three depth layers that
    /// drift sideways at three speeds.  The mesh is only updated while the camera is in the room.
    /// </summary>
    public class StarWindow : MonoBehaviour
    {
        float xl, period;                                  // the pane's left edge and its wrap width
        static readonly float[] speeds = { 0.12f, 0.06f, 0.025f };         // m/s, one per depth layer
        /// <summary>
        /// Used by Update's proximity test against the parent's local frame.
        /// </summary>
        float inside, insideD;                             // the footprint's half-width and depth

        float[] x0, layerSpeed;                            // per-star home x, layer speed
        int count;
        Vector3[] verts;                                   // the CPU-built quads
        Mesh whiteMesh;
        Mesh tintMesh;
        int whiteCount;
        float[] sizes, ys, zs;                             // per-star quad half-sizes and plane height/depth
        Camera cam;
        float timer;
        bool near;

        /// <summary>Seeded stars, white ones then warm ones, as flat quads with two glow
        /// materials at varying depth, swept one way at three rates by CPU vertex updates.
        /// The star count scales with the pane's width.</summary>
        public void Build(float xl, float xr, float y0, float y1, float z0, float z1, int seed,
                          float depth, float footprint)
        {
            this.xl = xl;
            period = xr - xl;
            // The footprint test is padded 0.3 m sideways, and the depth test runs 0.6 m past the
            // room.
            inside = footprint * 0.5f + 0.30f;
            insideD = depth + 0.6f;
            var rng = new System.Random(seed);
            // Star counts scale with pane width, with a floor of 0.8; a 2.2 m pane gives scale 1,
            // while a 1.1 m pane still gets 0.8.
            float widthScale = Mathf.Max(0.8f, period / 2.2f);
            var whiteTier = new[] { Mathf.RoundToInt(30f * widthScale), Mathf.RoundToInt(55f * widthScale), Mathf.RoundToInt(90f * widthScale) };
            var warmTier = new[] { Mathf.RoundToInt(6f * widthScale), Mathf.RoundToInt(10f * widthScale), Mathf.RoundToInt(16f * widthScale) };
            count = 0;
            // At scale 1 this gives 30 + 55 + 90 white and 6 + 10 + 16 warm stars, 207 in total.
            for (int t = 0; t < 3; t++) count += whiteTier[t] + warmTier[t];
            x0 = new float[count];
            ys = new float[count];
            zs = new float[count];
            sizes = new float[count];
            layerSpeed = new float[count];
            int si = 0;
            // White stars first, then warm ones, so the two materials are single submeshes.
            for (int pass = 0; pass < 2; pass++)
                for (int ti = 0; ti < 3; ti++)
                {
                    int n = pass == 0 ? whiteTier[ti] : warmTier[ti];
                    // Each layer takes its own third of the z range. Layer 0 lies nearest z0, has
                    // the fewest stars and the fastest speed.
                    float za = Mathf.Lerp(z0, z1, ti / 3f);
                    float zb = Mathf.Lerp(z0, z1, (ti + 1) / 3f);
                    for (int n2 = 0; n2 < n; n2++, si++)
                    {
                        x0[si] = xl + (float)rng.NextDouble() * period;
                        ys[si] = Mathf.Lerp(y0, y1, (float)rng.NextDouble());
                        zs[si] = Mathf.Lerp(za, zb, (float)rng.NextDouble());
                        // `sizes` holds half-sizes, so the quads are 0.008 to 0.024 m across.
                        sizes[si] = pass == 0 ? Mathf.Lerp(0.004f, 0.011f, (float)rng.NextDouble())
                                              : Mathf.Lerp(0.005f, 0.012f, (float)rng.NextDouble());
                        layerSpeed[si] = speeds[ti];
                    }
                    if (pass == 0) whiteCount = si;
                }
            // The white stars fill the first whiteCount slots, which lets their triangles be split
            // off as one contiguous block.
            whiteCount = whiteTier[0] + whiteTier[1] + whiteTier[2];
            verts = new Vector3[count * 4];
            var norms = new Vector3[count * 4];
            var tris = new int[count * 6];
            for (int s = 0; s < count; s++)
            {
                for (int v = 0; v < 4; v++) norms[s * 4 + v] = new Vector3(0f, 0f, -1f);
                // Each star owns four vertices and six indices forming two triangles, 0-1-2 and
                // 0-2-3.
                int b = s * 4, i = s * 6;
                tris[i] = b; tris[i + 1] = b + 1; tris[i + 2] = b + 2;
                tris[i + 3] = b; tris[i + 4] = b + 2; tris[i + 5] = b + 3;
            }
            // Fills `verts` before it is first assigned to the mesh.
            Place(0f);
            var mesh = new Mesh();
            mesh.name = "Stars";
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.subMeshCount = 2;
            var whiteTris = new int[whiteCount * 6];
            var warmTris = new int[(count - whiteCount) * 6];
            System.Array.Copy(tris, whiteTris, whiteTris.Length);
            // Indices past the white block become submesh 1, matching the warm material's slot.
            System.Array.Copy(tris, whiteCount * 6, warmTris, 0, warmTris.Length);
            mesh.SetTriangles(whiteTris, 0);
            mesh.SetTriangles(warmTris, 1);
            // Bounds are fixed rather than recalculated. Place keeps every x inside [xl, xl +
            // period), so the padded box always covers the stars.
            mesh.bounds = new Bounds(new Vector3((xl + xr) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f),
                                     new Vector3(period + 0.5f, y1 - y0 + 0.5f, z1 - z0 + 0.5f));
            mesh.MarkDynamic();
            whiteMesh = mesh;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { DeckKit.Glow(new Color(0.95f, 0.97f, 1f)),
                                         DeckKit.Glow(new Color(1f, 0.82f, 0.55f)) };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        void Place(float t)
        {
            for (int s = 0; s < count; s++)
            {
                // Stars drift toward -x and wrap. With xl -1, period 2, home 0.5 and speed 0.12, t
                // = 10 gives -0.7 and t = 20 wraps to 0.1.
                float x = xl + Mathf.Repeat(x0[s] - xl - t * layerSpeed[s], period);
                float h = sizes[s];
                int b = s * 4;
                verts[b] = new Vector3(x - h, ys[s] - h, zs[s]);
                verts[b + 1] = new Vector3(x - h, ys[s] + h, zs[s]);
                verts[b + 2] = new Vector3(x + h, ys[s] + h, zs[s]);
                verts[b + 3] = new Vector3(x + h, ys[s] - h, zs[s]);
            }
        }

        void Update()
        {
            timer -= Time.unscaledDeltaTime;
            if (timer <= 0f)
            {
                timer = 0.3f;
                if (cam == null) cam = Camera.main;
                if (cam != null && transform.parent != null)
                {
                    var l = transform.parent.InverseTransformPoint(cam.transform.position);
                    // Tests in the parent's local frame, which is the cabin root for the windows
                    // CabinBuilder creates.
                    near = Mathf.Abs(l.x) < inside && l.z > -1f && l.z < insideD && l.y > -0.5f && l.y < 4f;
                }
                else near = false;
            }
            if (!near || whiteMesh == null) return;
            // Uses absolute time rather than accumulated steps, so stars resume at their correct
            // positions after the camera has been away.
            Place(Time.time);
            // Writing the vertex array back to the mesh updates both submeshes, since they share
            // one vertex buffer.
            whiteMesh.vertices = verts;
        }
    }
}
