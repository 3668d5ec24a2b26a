/*
 * Builds a low-poly jointed person from Unity primitive meshes hung on empty pivot transforms,
 * then poses it by rotating only those pivots. Build creates the hierarchy (body root, pelvis,
 * neck, two shoulders, two hips with a knee under each) and stores the pivots in the fields.
 * Animate must run after Build, once per frame, and blends walking, crouching and sitting as
 * weights while the arms and head ease toward their targets. Materials come from a static cache
 * keyed by colour, so figures with the same colours share one material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Player
{
    // A little human instead of a capsule: jointed body with shirt, trousers and skin,
    // walks on foot, sits on a seat, crouches, and can hold something out with one or both
    // arms. Everything is built from plain Unity primitives on pivots, so it reads as a
    // human at a glance and costs almost nothing to render. Other colleagues wear the same
    // shape in their own colours.
    public class HumanFigure
    {
        public Transform bodyRoot;
        public Transform pelvis;
        public Transform hipL, hipR;
        public Transform kneeL, kneeR;
        public Transform shoulderL, shoulderR;
        public Transform neck;

        /// <summary>
        /// Gait angle in radians, accumulated by Animate; it is never reset and only advances while
        /// the walk weight is above 0.02.
        /// </summary>
        float walkPhase;

        // Pelvis height when seated.
        public const float SeatedPelvis = 0.98f;

        /// <summary>
        /// Static, so every figure shares this cache for the life of the program; it is keyed by
        /// exact colour value.
        /// </summary>
        static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();

        public static readonly Color DefaultSkin = new Color(0.85f, 0.68f, 0.55f);
        public static readonly Color DefaultHair = new Color(0.08f, 0.08f, 0.1f);

        public static Material SharedMat(Color c)
        {
            Material m;
            if (mats.TryGetValue(c, out m) && m != null)
            {
                return m;
            }
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null)
            {
                sh = Shader.Find("Standard");
            }
            m = new Material(sh) { color = c };
            // URP Lit takes its tint from _BaseColor, and the two shaders name smoothness
            // differently, so each value is set only where the shader has it.
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", c);
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", 0.35f);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", 0.35f);
            }
            mats[c] = m;
            return m;
        }

        /// <summary>
        /// Trousers and the small strip use fixed colours; only shirt, skin and hair follow the
        /// arguments. Turning a pivot carries every part placed under it.
        /// </summary>
        public static HumanFigure Build(Transform parent, Color uniform, Color skin, Color hair)
        {
            var f = new HumanFigure();
            var uni = SharedMat(uniform);
            var pants = SharedMat(new Color(0.08f, 0.08f, 0.1f));
            var skinMat = SharedMat(skin);
            var hairMat = SharedMat(hair);
            var strip = SharedMat(new Color(0.85f, 0.7f, 0.3f));

            f.bodyRoot = new GameObject("BodyRoot").transform;
            f.bodyRoot.SetParent(parent, false);

            // Pelvis at ninety-two cm is the standing height.
            f.pelvis = Pivot("Pelvis", f.bodyRoot, new Vector3(0f, 0.92f, 0f));
            Part(PrimitiveType.Cube, f.pelvis, new Vector3(0f, 0.02f, 0f), new Vector3(0.34f, 0.16f, 0.22f), pants);
            Part(PrimitiveType.Capsule, f.pelvis, new Vector3(0f, 0.32f, 0f), new Vector3(0.42f, 0.3f, 0.26f), uni);
            Part(PrimitiveType.Cube, f.pelvis, new Vector3(-0.1f, 0.42f, 0.13f), new Vector3(0.05f, 0.06f, 0.01f), strip);

            // Neck; the head is its own pivot so it can nod in conversation.
            Part(PrimitiveType.Cylinder, f.pelvis, new Vector3(0f, 0.6f, 0f), new Vector3(0.11f, 0.05f, 0.11f), skinMat);
            // Head and hair spheres hang under this pivot, so a nod turns both while the neck
            // cylinder stays on the pelvis.
            f.neck = Pivot("Neck", f.pelvis, new Vector3(0f, 0.62f, 0f));
            Part(PrimitiveType.Sphere, f.neck, new Vector3(0f, 0.12f, 0f), new Vector3(0.23f, 0.26f, 0.24f), skinMat);
            Part(PrimitiveType.Sphere, f.neck, new Vector3(0f, 0.18f, -0.02f), new Vector3(0.245f, 0.18f, 0.25f), hairMat);

            // Arms hang from the shoulders.
            f.shoulderL = Limb("ShoulderL", f.pelvis, new Vector3(-0.27f, 0.5f, 0f), 0.27f, 0.1f, uni, skinMat);
            f.shoulderR = Limb("ShoulderR", f.pelvis, new Vector3(0.27f, 0.5f, 0f), 0.27f, 0.1f, uni, skinMat);

            // Hips sit 0.1 m either side of the pelvis origin. Foot check: 0.92 pelvis, minus 0.46
            // to the knee, minus 0.43 to the foot, leaves the foot centre 0.03 m above the root.
            f.hipL = Pivot("HipL", f.pelvis, new Vector3(-0.1f, 0f, 0f));
            f.hipR = Pivot("HipR", f.pelvis, new Vector3(0.1f, 0f, 0f));
            f.kneeL = Leg(f.hipL, pants);
            f.kneeR = Leg(f.hipR, pants);
            return f;
        }

        // Walks the legs and arms along the travel speed, folds the legs for a seat, and
        // nods the head while talking. The spine never tilts over.
        public void Animate(float speed, float sit, bool talking,
            bool holdL = false, bool raisedL = false, bool holdR = false, bool raisedR = false,
            bool both = false, float crouch = 0f)
        {
            if (pelvis == null)
            {
                return;
            }
            var dt = Time.deltaTime;
            // Walk weight is full at 2.5 m/s or more and zero when fully seated; at 1.25 m/s
            // standing it is 0.5.
            var walk = Mathf.Clamp01(speed / 2.5f) * (1f - sit);
            // Phase speed grows with travel speed; at 1.25 m/s the cycle turns at 6.75 rad/s.
            // Below a weight of 0.02 the phase holds still.
            walkPhase += dt * (4f + speed * 2.2f) * (walk > 0.02f ? 1f : 0f);
            // Peak leg swing is 28 degrees scaled by the walk weight, so 14 degrees at a weight of
            // 0.5.
            var swing = Mathf.Sin(walkPhase) * 28f * walk;
            crouch = Mathf.Clamp01(crouch) * (1f - sit);
            // Crouching drops the pelvis and folds both legs under the body.
            var standY = Mathf.Lerp(0.92f, 0.62f, crouch);
            pelvis.localPosition = new Vector3(0f,
                Mathf.Lerp(standY, SeatedPelvis, sit)
                + (Mathf.Abs(Mathf.Cos(walkPhase)) * 0.02f * walk), 0f);

            // At full crouch the hips pitch to -62 degrees and the knees bend 105, while the swing
            // is halved.
            var fold = Mathf.Lerp(0f, -62f, crouch);
            var knee = Mathf.Lerp(0f, 105f, crouch);
            if (hipL != null)
            {
                // Straight forward when seated.
                hipL.localRotation = Quaternion.Euler(Mathf.Lerp(swing * (1f - crouch * 0.5f) + fold, -88f, sit), 0f, 0f);
            }
            if (hipR != null)
            {
                hipR.localRotation = Quaternion.Euler(Mathf.Lerp(-swing * (1f - crouch * 0.5f) + fold, -88f, sit), 0f, 0f);
            }
            if (kneeL != null)
            {
                // A knee bends only while its own hip swing is negative, by 0.8 of that angle, and
                // goes to 88 degrees when seated.
                kneeL.localRotation = Quaternion.Euler(Mathf.Lerp(Mathf.Max(0f, -swing) * 0.8f + knee, 88f, sit), 0f, 0f);
            }
            if (kneeR != null)
            {
                kneeR.localRotation = Quaternion.Euler(Mathf.Lerp(Mathf.Max(0f, swing) * 0.8f + knee, 88f, sit), 0f, 0f);
            }

            // Arm negates the swing of the same-side leg, so the arms swing against the legs; side
            // mirrors the sideways tilt.
            Arm(shoulderL, holdL, raisedL, both, swing, -1f, dt);
            Arm(shoulderR, holdR, raisedR, both, -swing, 1f, dt);

            if (neck != null)
            {
                // Sines at 7 and 2.3 rad/s with amplitudes of 4 and 3 degrees give an irregular
                // nod of at most 7 degrees.
                var nod = talking ? (Mathf.Sin(Time.time * 7f) * 4f) + (Mathf.Sin(Time.time * 2.3f) * 3f) : 0f;
                // 1 - exp(-12 dt) keeps the easing independent of frame rate: at 30 fps each frame
                // covers about a third of the gap.
                neck.localRotation = Quaternion.Slerp(neck.localRotation, Quaternion.Euler(nod, 0f, 0f),
                    1f - Mathf.Exp(-12f * dt));
            }
        }

        /// <summary>
        /// Holding pitches the arm to -38 degrees, or -60 when raised, spread 18 degrees for a
        /// two-handed hold and 6 otherwise; side mirrors the left arm.
        /// </summary>
        static void Arm(Transform shoulder, bool holding, bool raised, bool both, float swing, float side, float dt)
        {
            if (shoulder == null)
            {
                return;
            }
            Quaternion target;
            if (holding)
            {
                var pitch = raised ? -60f : -38f;
                var spread = both ? 18f : 6f;
                target = Quaternion.Euler(pitch, 0f, spread * side);
            }
            else
            {
                target = Quaternion.Euler(-swing * 0.8f, 0f, 4f * side);
            }
            shoulder.localRotation = Quaternion.Slerp(shoulder.localRotation, target, 1f - Mathf.Exp(-12f * dt));
        }

        static Transform Pivot(string name, Transform parent, Vector3 pos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            return t;
        }

        /// <summary>
        /// Removing the collider leaves the figure with no colliders; Destroy takes effect at the
        /// end of the frame. sharedMaterial uses the cached material without making a per-renderer
        /// copy.
        /// </summary>
        static void Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat)
        {
            var g = GameObject.CreatePrimitive(type);
            Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().sharedMaterial = mat;
        }

        // Shoulder pivot with a sleeve down to a hand. half is the upper-arm length.
        static Transform Limb(string name, Transform parent, Vector3 pos, float half, float thick,
            Material sleeve, Material skin)
        {
            var p = Pivot(name, parent, pos);
            Part(PrimitiveType.Capsule, p, new Vector3(0f, -half, 0f), new Vector3(thick, half, thick), sleeve);
            Part(PrimitiveType.Sphere, p, new Vector3(0f, -half * 2f - 0.03f, 0f), Vector3.one * 0.085f, skin);
            return p;
        }

        static Transform Leg(Transform hip, Material mat)
        {
            Part(PrimitiveType.Capsule, hip, new Vector3(0f, -0.23f, 0f), new Vector3(0.15f, 0.24f, 0.15f), mat);
            var knee = Pivot("Knee", hip, new Vector3(0f, -0.46f, 0f));
            Part(PrimitiveType.Capsule, knee, new Vector3(0f, -0.22f, 0f), new Vector3(0.13f, 0.23f, 0.13f), mat);
            Part(PrimitiveType.Cube, knee, new Vector3(0f, -0.43f, 0.05f), new Vector3(0.12f, 0.07f, 0.24f), mat);
            return knee;
        }
    }
}
