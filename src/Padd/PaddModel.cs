using UnityEngine;
using UnityEngine.Rendering;

namespace Enterprise.Padd
{
    // PaddModel.cs
    //
    // The physical geometry of a PADD: a thin slate 29 centimetres long,
    // 17 centimetres wide and 1.2 centimetres deep, with a slot at the top,
    // a lower panel, four buttons, the inset display and an emblem, grooves
    // on the back and a small heel at the bottom.
    //
    // Every part is parented under one root. Parts are plain primitives
    // tinted a little from one another so the silhouette reads.
    public static class PaddModel
    {
        // All dimensions in metres.
        public const float W = 0.170f;   // width
        public const float T = 0.012f;   // thickness
        public const float L = 0.290f;   // length

        static readonly Color Body = new Color(0.80f, 0.82f, 0.83f);
        static readonly Color Edge = new Color(0.45f, 0.47f, 0.49f);
        static readonly Color Dark = new Color(0.23f, 0.25f, 0.27f);
        static readonly Color Button = new Color(0.12f, 0.13f, 0.14f);
        static readonly Color Gold = new Color(0.92f, 0.62f, 0.14f);
        static readonly Color Black = new Color(0.02f, 0.02f, 0.02f);

        // screenMat - the material of the display, handed back so its
        // contents can change with no geometry changes.
        public static GameObject Build(string name, out Material screenMat)
        {
            // The caller owns the root and its children; destroying the root removes every part,
            // but the materials made by Mat are not destroyed with it.
            GameObject root = new GameObject(name);

            // outer slate, a touch larger than the body so the edge shows.
            Cube(root.transform, "Edge", 0, 0, 0, W + 0.004f, T * 0.55f, L + 0.004f, Edge);
            // Raised 1.5 mm so the body's top stands above the edge slab, whose half height is
            // only 3.3 mm against the body's 4.8 mm.
            Cube(root.transform, "Body", 0, 0.0015f, 0, W, T * 0.80f, L, Body);

            // Half the nominal thickness, 6 mm, is the face every top part is centred on, so each
            // sits half sunk into the body.
            float top = T * 0.5f;

            // top slot
            Cube(root.transform, "TopSlot", 0, top, 0.1305f, 0.100f, 0.0015f, 0.016f, Dark);
            // Lifted 0.9 mm above the slot so its top face clears the slot's and does not z-fight
            // with it.
            Cube(root.transform, "TopSlotLine", 0, top + 0.0009f, 0.1305f, 0.085f, 0.0008f, 0.0025f, new Color(0.60f, 0.62f, 0.66f));
            // lower panel, the strip under the screen
            Cube(root.transform, "LowerPanel", 0, top, -0.1355f, 0.031f, 0.0015f, 0.005f, Dark);

            // four buttons
            for (int i = 0; i < 4; i++)
            {
                // All four buttons share one column; only z steps, 16.9 mm apart, starting 41.4 mm
                // below centre.
                float x = -0.0757f;
                float z = -0.0414f - i * 0.0169f;
                Cube(root.transform, "Button" + i, x, top, z, 0.0125f, 0.0026f, 0.0125f, Button);
            }

            // display: gold rim, then the black screen
            Cube(root.transform, "ScreenGold", 0.0060f, top, 0f, 0.1445f, 0.0015f, 0.2585f, Gold);
            // Lifted 0.6 mm over the gold rim so the black face wins the depth test, leaving a 3
            // mm gold band on each side.
            GameObject scr = Cube(root.transform, "Screen", 0.006f, top + 0.0006f, 0f, 0.1385f, 0.0015f, 0.2525f, Black);
            // Reading .material makes this renderer its own instance, so changing the screen never
            // touches other parts.
            screenMat = scr.GetComponent<Renderer>().material;
            // emission enabled up front so only the colour needs setting
            screenMat.EnableKeyword("_EMISSION");
            // Starts black so the screen is dark until a caller sets a colour.
            screenMat.SetColor("_EmissionColor", Color.black);

            // Placed 2.3 mm above the face so the flat emblem clears the screen's top at about
            // 6.75 mm.
            Delta(root.transform, 0.006f, top + 0.0023f, 0.10825f, 0.022f);

            // ribbed grip on the back, horizontal runs across the slate
            float back = -0.0033f;
            for (int i = 0; i < 6; i++)
            {
                // Six runs 40 mm apart, from z 0.10 down to -0.10, each 17 mm short of the slate's
                // width on either side.
                Cube(root.transform, "Groove" + i, 0, back, 0.10f - i * 0.040f, W - 0.034f, 0.0012f, 0.006f, Dark);
            }

            // the little raised heel at the bottom of the back
            Make(PrimitiveType.Cylinder, root.transform, "BackPad", 0, back - 0.0003f, -0.120f, Dark).transform.localScale = new Vector3(0.03f, 0.0008f, 0.03f);

            // The screen material has already been assigned through the out parameter by this
            // point.
            return root;
        }

        static GameObject Cube(Transform parent, string name, float x, float y, float z, float sx, float sy, float sz, Color c)
        {
            GameObject g = Make(PrimitiveType.Cube, parent, name, x, y, z, c);
            g.transform.localScale = new Vector3(sx, sy, sz);
            return g;
        }

        static GameObject Make(PrimitiveType type, Transform parent, string name, float x, float y, float z, Color c)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            g.name = name;
            Collider col = g.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, so the collider still exists for the
            // rest of this one.
            if (col != null) Object.Destroy(col);       // nothing to bump into
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(x, y, z);
            // Each part gets a fresh material, even when two parts share a colour.
            g.GetComponent<Renderer>().sharedMaterial = Mat(c);
            return g;
        }

        // Emblem, gold against the panel.
        static void Delta(Transform parent, float x, float y, float z, float size)
        {
            // CreatePrimitive for a quad would be 1x1 metre, so hand build one.
            Vector2[] u = new Vector2[] { new Vector2(0.50f, 0.97f), new Vector2(0.94f, 0.03f), new Vector2(0.50f, 0.34f), new Vector2(0.06f, 0.03f) };
            // The outline's unit coordinates are centred on 0.5 and scaled, so a size of 22 mm
            // spans about 19 by 20.5 mm.
            Vector3[] verts = new Vector3[4];
            for (int i = 0; i < 4; i++)
                verts[i] = new Vector3((u[i].x - 0.5f) * size, 0f, (u[i].y - 0.5f) * size);

            Mesh m = new Mesh();
            m.vertices = verts;
            // face up
            m.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateNormals();
            m.RecalculateBounds();

            GameObject g = new GameObject("Delta");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(x, y, z);
            g.AddComponent<MeshFilter>().sharedMesh = m;
            g.AddComponent<MeshRenderer>().sharedMaterial = Mat(Gold);
        }

        public static Material Mat(Color c)
        {
            // Falls back to the built-in shader when URP is absent; Shader.Find returns only
            // shaders included in the build.
            Shader sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            Material m = new Material(sh);
            m.color = c;
            // URP Lit reads _BaseColor rather than the colour set through m.color, so both are
            // written.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            // _Smoothness is the URP name and _Glossiness the Standard one; only the one present
            // is set.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.35f);
            return m;
        }
    }
}
