// Stand-in for Unity (UnityEngine): CharacterController, an upright capsule moved by Move(): it stops at and slides
// along non-trigger colliders (small sub-steps with depenetration), climbs ledges up to stepOffset, and stands on
// surfaces within slopeLimit (isGrounded).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool enableOverlapRecovery { get; set; } = true;

        public bool isGrounded => (collisionFlags & CollisionFlags.Below) != 0;
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override void Prepare() => SetCapsule(m_Center, m_Radius, m_Height, 1, true);

        // ---- state of one Move ----
        readonly List<Collider> m_Near = new List<Collider>();
        Vector3 m_Off;          // capsule centre relative to transform.position
        float m_Seg;            // half length of the capsule's core segment
        float m_R;              // contact radius: radius + skinWidth
        float m_R0;             // radius
        float m_CosSlope;
        float m_FeetY;          // bottom of the contact capsule when the move began
        Vector3 m_HorizDir;
        CollisionFlags m_Flags;
        bool m_BlockedSide;
        bool m_Walkable;

        /// <summary>
        /// Unlike Unity, which sends OnControllerColliderHit to the object's scripts for each
        /// collider a move touches, this Move sends no such message, and the stub offers no
        /// SimpleMove beside it.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy)
            {
                Debug.LogError("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            Transform t = transform;
            Vector3 start = t.position;
            if (float.IsNaN(motion.x) || float.IsNaN(motion.y) || float.IsNaN(motion.z)) return collisionFlags;
            if (motion.magnitude < minMoveDistance)
            {
                velocity = Vector3.zero;
                collisionFlags = CollisionFlags.None;
                return CollisionFlags.None;
            }

            Prepare();
            m_Off = (p0 + p1) * 0.5f - start;
            m_Seg = (p1 - p0).magnitude * 0.5f;
            m_R0 = wr;
            m_R = wr + Math.Max(0f, skinWidth);
            m_CosSlope = (float)Math.Cos(Math.Clamp(slopeLimit, 0f, 90f) * Math.PI / 180.0);
            Vector3 horiz = new Vector3(motion.x, 0f, motion.z);
            m_HorizDir = horiz.sqrMagnitude > 1e-12f ? horiz.normalized : Vector3.zero;
            m_FeetY = start.y + m_Off.y - m_Seg - m_R;
            GatherNear(start, motion);

            bool wasGrounded = isGrounded;
            Vector3 pos = start;
            m_Flags = CollisionFlags.None;
            if (enableOverlapRecovery) Resolve(ref pos);

            // The plain move.
            m_Flags = CollisionFlags.None; m_BlockedSide = false; m_Walkable = false;
            Vector3 posA = Slide(pos, motion);
            CollisionFlags flags = m_Flags;
            Vector3 final = posA;

            // Blocked sideways while on the ground: try up by stepOffset, across, and back down onto a walkable top.
            float step = stepOffset;
            if (step > 0f && m_HorizDir != Vector3.zero && m_BlockedSide && motion.y <= 1e-4f
                && (wasGrounded || (flags & CollisionFlags.Below) != 0))
            {
                m_Flags = CollisionFlags.None;
                Vector3 p1s = Slide(pos, Vector3.up * step);
                float climbed = p1s.y - pos.y;
                if (climbed > 1e-3f)
                {
                    m_Flags = CollisionFlags.None;
                    Vector3 p2s = Slide(p1s, horiz);
                    CollisionFlags side = m_Flags & ~CollisionFlags.Below;
                    m_Flags = CollisionFlags.None; m_Walkable = false;
                    Vector3 p3s = Slide(p2s, Vector3.down * (climbed + Math.Max(0f, -motion.y)));
                    float progA = Geo.Dot(posA - pos, m_HorizDir), progB = Geo.Dot(p3s - pos, m_HorizDir);
                    if ((m_Flags & CollisionFlags.Below) != 0 && m_Walkable && progB > progA + 1e-4f && p3s.y - pos.y <= step + 1e-3f)
                    {
                        final = p3s;
                        flags = side | CollisionFlags.Below;
                    }
                }
            }

            t.position = final;
            collisionFlags = flags;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (final - start) / dt : Vector3.zero;
            return flags;
        }

        /// <summary>The non-trigger colliders near the path (the controller's own capsule and ignored pairs left out).</summary>
        void GatherNear(Vector3 start, Vector3 motion)
        {
            m_Near.Clear();
            float reach = m_Seg + m_R + Math.Max(0f, stepOffset) + motion.magnitude + 0.05f;
            Vector3 c = start + m_Off, e = new Vector3(reach, reach, reach);
            Vector3 mn = Geo.Min(c, c + motion) - e, mx = Geo.Max(c, c + motion) + e;
            foreach (Collider col in Object.LiveComponents<Collider>())
            {
                if (ReferenceEquals(col, this)) continue;
                if (!col.QueryableInternal(Physics.AllLayers, false)) continue;
                if (col is CharacterController other && !other.detectCollisions) continue;
                if (Physics.IsIgnoredInternal(this, col)) continue;
                col.Prepare();
                if (!Geo.AabbOverlap(mn, mx, col.wmin, col.wmax)) continue;
                Rigidbody rb = col.attachedRigidbody;
                if (rb != null && !rb.detectCollisions) continue;
                m_Near.Add(col);
            }
        }

        /// <summary>Moves pos by delta in sub-steps under half the radius, pushing out of what it enters.</summary>
        Vector3 Slide(Vector3 pos, Vector3 delta)
        {
            float len = delta.magnitude;
            if (len < 1e-9f) return pos;
            float stepLen = Math.Max(m_R0 * 0.5f, 0.01f);
            int n = Math.Min(256, Math.Max(1, (int)Math.Ceiling(len / stepLen)));
            Vector3 step = delta / n;
            for (int i = 0; i < n; i++)
            {
                pos += step;
                Resolve(ref pos);
            }
            return pos;
        }

        void Resolve(ref Vector3 pos)
        {
            for (int iter = 0; iter < 6; iter++)
            {
                bool pushed = false;
                for (int k = 0; k < m_Near.Count; k++)
                {
                    Collider col = m_Near[k];
                    Vector3 c = pos + m_Off;
                    Vector3 a = c - Vector3.up * m_Seg, b = c + Vector3.up * m_Seg;
                    float d = col.SegmentDistance(a, b, m_R, out Vector3 onShape, out Vector3 onSeg, out Vector3 n);
                    if (d >= m_R - 1e-5f) continue;
                    float depth = m_R - d;
                    Vector3 push;
                    // Ground within slopeLimit holds the controller up, and so does an edge of a walkable face
                    // no higher than stepOffset above the feet (that is how small ledges are climbed).
                    bool support = n.y > 1e-3f && (n.y >= m_CosSlope
                        || (onShape.y <= m_FeetY + Math.Max(0f, stepOffset) + 1e-4f && col.WalkableFaceAt(onShape, n, m_CosSlope)));
                    if (support)
                    {
                        // Resolved straight up, so the controller does not drift down slopes.
                        push = Vector3.up * (depth / n.y);
                        m_Flags |= CollisionFlags.Below;
                        m_Walkable = true;
                    }
                    else if (n.y > 0f)
                    {
                        // Too steep to stand on: treated as a wall.
                        Vector3 nh = new Vector3(n.x, 0f, n.z);
                        float nhm = nh.magnitude;
                        push = nhm > 0.05f ? nh * (depth / (nhm * nhm)) : n * depth;
                        m_Flags |= CollisionFlags.Sides;
                        if (Geo.Dot(nh, m_HorizDir) < 0f) m_BlockedSide = true;
                    }
                    else
                    {
                        push = n * depth;
                        if (n.y < -0.1f) m_Flags |= CollisionFlags.Above;
                        else
                        {
                            m_Flags |= CollisionFlags.Sides;
                            if (Geo.Dot(n, m_HorizDir) < 0f) m_BlockedSide = true;
                        }
                    }
                    pos += push;
                    pushed = true;
                }
                if (!pushed) break;
            }
        }
    }
}
