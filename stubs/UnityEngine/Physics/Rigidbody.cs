// Stand-in for Unity (UnityEngine): Rigidbody (gravity, damping; its colliders swept along the motion so it
// stops and rests on the colliders it meets; no bounce; sleeps when at rest).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        Vector3 m_Velocity, m_AngularVelocity;
        float m_Mass = 1f;
        bool m_Kinematic;
        bool m_Sleeping;
        int m_CalmSteps;

        /// <summary>
        /// The mass is stored but Step never reads it, so it changes nothing in the motion here,
        /// whereas in Unity it decides how bodies that collide share momentum.
        /// </summary>
        public float mass { get => m_Mass; set => m_Mass = Math.Max(value, 1e-7f); }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// Kept only as set: Step reads neither interpolation nor collisionDetectionMode, while
        /// Unity uses them to smooth the drawn pose between steps and to pick continuous collision
        /// checks.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public bool isKinematic
        {
            get => m_Kinematic;
            set { if (m_Kinematic != value) { m_Kinematic = value; m_Sleeping = false; m_CalmSteps = 0; } }
        }

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set { m_Velocity = value; if (value.sqrMagnitude > 0f) WakeUp(); }
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set { m_AngularVelocity = value; if (value.sqrMagnitude > 0f) WakeUp(); }
        }

        public void Sleep() { m_Sleeping = true; m_Velocity = m_AngularVelocity = Vector3.zero; }
        public void WakeUp() { m_Sleeping = false; m_CalmSteps = 0; }

        // ---- simulation ----
        const float Skin = 0.01f;
        const float Friction = 0.6f;   // Unity's default material
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly List<Collider> s_Own = new List<Collider>();
        static readonly List<Collider> s_Others = new List<Collider>();
        static readonly List<Vector3> s_Samples = new List<Vector3>();

        internal static void StepAllInternal(float dt)
        {
            if (dt <= 0f) return;
            s_Bodies.Clear();
            foreach (Rigidbody rb in Object.LiveComponents<Rigidbody>())
                if (rb.gameObject.activeInHierarchy) s_Bodies.Add(rb);
            foreach (Rigidbody rb in s_Bodies)
                if (rb) rb.Step(dt);
        }

        void Step(float dt)
        {
            Transform t = transform;
            if (m_Kinematic) return;

            if (m_Sleeping)
            {
                // Stays asleep while something still holds it up.
                if (Sweep(Vector3.down * (2f * Skin), out _, out _)) return;
                m_Sleeping = false;
            }

            Vector3 v = m_Velocity;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + Math.Max(0f, linearDamping) * dt);
            Vector3 w = m_AngularVelocity * (1f / (1f + Math.Max(0f, angularDamping) * dt));
            RigidbodyConstraints k = constraints;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;

            float wm = w.magnitude;
            if (wm > 1e-6f) t.rotation = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * t.rotation;

            // Move along v*dt, stopping at what is met and sliding along it, up to three contacts.
            bool grounded = false;
            Vector3 move = v * dt;
            for (int iter = 0; iter < 3 && move.sqrMagnitude > 1e-14f; iter++)
            {
                if (!Sweep(move, out float frac, out Vector3 n))
                {
                    t.position += move;
                    break;
                }
                t.position += move * frac;
                // Contact: the velocity into the surface goes; friction takes from the sliding part.
                float into = Geo.Dot(v, n);
                if (into < 0f)
                {
                    v -= n * into;
                    Vector3 vt = v - n * Geo.Dot(v, n);
                    float vtm = vt.magnitude;
                    if (vtm > 1e-7f) v -= vt * (Math.Min(vtm, Friction * -into) / vtm);
                }
                // A body on ground steeper-facing than the threshold loses all its spin here, and
                // contacts never add spin; in Unity contacts and friction apply torque to the body
                // instead.
                if (n.y > 0.7f) { grounded = true; w = Vector3.zero; }
                Vector3 rest = move * (1f - frac);
                move = rest - n * Math.Min(0f, Geo.Dot(rest, n));
            }

            m_Velocity = v;
            m_AngularVelocity = w;

            // Unity sleeps a body whose mass-normalized kinetic energy stays under the threshold.
            float energy = 0.5f * (v.sqrMagnitude + w.sqrMagnitude);
            if (grounded && energy < Physics.sleepThreshold)
            {
                if (++m_CalmSteps >= 5) Sleep();
            }
            else m_CalmSteps = 0;
        }

        /// <summary>
        /// Sweeps the body's colliders by delta against the other non-trigger colliders: points of its shapes are
        /// cast along the motion. frac is the free part of the move; n the normal of what stops it.
        /// </summary>
        bool Sweep(Vector3 delta, out float frac, out Vector3 n)
        {
            frac = 1f; n = Vector3.up;
            float len = delta.magnitude;
            if (len < 1e-9f) return false;
            Vector3 d = delta / len;

            s_Own.Clear();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) s_Own.Add(c);
            if (s_Own.Count == 0) return false;

            s_Samples.Clear();
            Vector3 mn = Vector3.zero, mx = Vector3.zero;
            for (int i = 0; i < s_Own.Count; i++)
            {
                Collider c = s_Own[i];
                c.Prepare();
                c.SamplePoints(s_Samples);
                mn = i == 0 ? c.wmin : Geo.Min(mn, c.wmin);
                mx = i == 0 ? c.wmax : Geo.Max(mx, c.wmax);
            }
            Vector3 e = new Vector3(Skin, Skin, Skin);
            Vector3 smin = Geo.Min(mn, mn + delta) - e, smax = Geo.Max(mx, mx + delta) + e;

            s_Others.Clear();
            if (detectCollisions)
            {
                foreach (Collider c in Object.LiveComponents<Collider>())
                {
                    if (!c.QueryableInternal(Physics.AllLayers, false)) continue;
                    if (c is CharacterController cc && !cc.detectCollisions) continue;
                    c.Prepare();
                    if (!Geo.AabbOverlap(smin, smax, c.wmin, c.wmax)) continue;
                    Rigidbody rb = c.attachedRigidbody;
                    // A collider on another dynamic body is treated as a fixed obstacle: this body
                    // stops against it and neither is pushed, unlike Unity, where the two bodies
                    // exchange momentum.
                    if (rb == this || (rb != null && !rb.detectCollisions)) continue;
                    if (IgnoredWithOwn(c)) continue;
                    s_Others.Add(c);
                }
            }
            if (s_Others.Count == 0) return false;

            // Each point is cast from a skin behind itself, so surfaces it already touches are found.
            float best = float.MaxValue;
            foreach (Vector3 p in s_Samples)
            {
                Vector3 from = p - d * Skin;
                foreach (Collider c in s_Others)
                {
                    if (!Geo.RayHitsAabb(from, d, len + Skin, c.wmin, c.wmax)) continue;
                    if (c.RaycastInternal(from, d, len + Skin, out RaycastHit h) && h.m_Distance - Skin < best)
                    {
                        best = h.m_Distance - Skin;
                        n = h.m_Normal;
                    }
                }
            }
            if (best == float.MaxValue) return false;
            frac = Math.Clamp((best - 0.001f) / len, 0f, 1f);
            return true;
        }

        bool IgnoredWithOwn(Collider other)
        {
            for (int i = 0; i < s_Own.Count; i++) if (Physics.IsIgnoredInternal(s_Own[i], other)) return true;
            return false;
        }
    }
}
