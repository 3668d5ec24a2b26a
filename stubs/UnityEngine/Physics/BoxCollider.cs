// Stand-in for Unity (UnityEngine): BoxCollider, an oriented box in the GameObject's local frame.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        /// <summary>The box takes the mesh bounds.</summary>
        internal override void FitToMesh(Mesh mesh)
        {
            m_Center = mesh.bounds.center;
            m_Size = mesh.bounds.size;
        }

        internal override void Prepare() => SetBox(m_Center, m_Size);
    }
}
