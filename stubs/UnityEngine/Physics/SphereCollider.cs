// Stand-in for Unity (UnityEngine): SphereCollider (radius scaled by the largest lossy scale axis).
using System;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        /// <summary>The sphere encloses the mesh bounds' largest extent.</summary>
        internal override void FitToMesh(Mesh mesh)
        {
            Vector3 e = mesh.bounds.extents;
            m_Center = mesh.bounds.center;
            m_Radius = Math.Max(e.x, Math.Max(e.y, e.z));
        }

        internal override void Prepare() => SetSphere(m_Center, m_Radius);
    }
}
