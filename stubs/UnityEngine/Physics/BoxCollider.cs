// Stand-in for Unity (UnityEngine): BoxCollider, an oriented box in the GameObject's local frame.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        /// <summary>Added next to a MeshFilter with a mesh, the box takes the mesh bounds, as in Unity.</summary>
        internal override void OnAttachedInternal()
        {
            base.OnAttachedInternal();
            if (!FirstAttachInternal()) return;
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Bounds b = mf.sharedMesh.bounds;
                m_Center = b.center;
                m_Size = b.size;
            }
        }

        internal override void Prepare() => SetBox(m_Center, m_Size);
    }
}
