// Stand-in for Unity (UnityEngine): CapsuleCollider (center, radius, height, direction 0=x 1=y 2=z).
using System;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        float m_Height = 2f;
        int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        /// <summary>The capsule runs along the mesh bounds' longest axis.</summary>
        internal override void FitToMesh(Mesh mesh)
        {
            Vector3 e = mesh.bounds.extents;
            int dir = e.y >= e.x && e.y >= e.z ? 1 : e.x >= e.z ? 0 : 2;
            m_Center = mesh.bounds.center;
            m_Direction = dir;
            m_Height = e[dir] * 2f;
            m_Radius = Math.Max(e[(dir + 1) % 3], e[(dir + 2) % 3]);
        }

        internal override void Prepare() => SetCapsule(m_Center, m_Radius, m_Height, Math.Clamp(m_Direction, 0, 2), false);
    }
}
