// Stand-in for Unity (UnityEngine): Transform hierarchy with real local/world math.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also defines World = 0. Only Self exists here, so Rotate's world-space branch runs
    /// only for a value cast from another number.
    /// </summary>
    public enum Space { Self = 1 }

    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        protected Transform() { }

        // ---- local pose ----
        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => m_LocalRotation = Quaternion.Euler(value);
        }

        Matrix4x4 LocalMatrix => Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);

        // ---- world pose ----
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = LocalMatrix;
                for (Transform p = m_Parent; (object)p != null; p = p.m_Parent) m = p.LocalMatrix * m;
                return m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => (object)m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = (object)m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get
            {
                Quaternion q = m_LocalRotation;
                for (Transform p = m_Parent; (object)p != null; p = p.m_Parent) q = p.m_LocalRotation * q;
                return q;
            }
            set => m_LocalRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                if ((object)m_Parent == null) return m_LocalScale;
                Matrix4x4 s = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(s.m00, s.m11, s.m22);
            }
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) m_LocalRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        // ---- hierarchy ----
        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (IsNullOrDestroyed(p)) p = null;
            if ((object)p == (object)m_Parent) return;
            if ((object)p != null && p.IsChildOf(this))
            {
                Debug.LogError("Can't set the parent of '" + name + "' to itself or one of its children.");
                return;
            }
            GameObject go = m_GameObject;
            bool was = go.activeInHierarchy;
            SetParentInternal(p, worldPositionStays);
            bool now = go.activeInHierarchy;
            if (was != now)
            {
                if (now) PlayerLoop.ActivateTree(go);
                else PlayerLoop.DeactivateTree(go);
            }
        }

        /// <summary>Re-parents without activation messages (Instantiate builds, then activates).</summary>
        internal void SetParentInternal(Transform p, bool worldPositionStays)
        {
            Matrix4x4 oldWorld = default;
            Quaternion oldRot = default;
            if (worldPositionStays) { oldWorld = localToWorldMatrix; oldRot = rotation; }
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            else RemoveFromRoots();
            m_Parent = p;
            if ((object)p != null) p.m_Children.Add(this);
            else CoreRegistry.Roots.Add(this);
            if (!worldPositionStays) return;
            Matrix4x4 local = (object)p == null ? oldWorld : p.worldToLocalMatrix * oldWorld;
            m_LocalPosition = new Vector3(local.m03, local.m13, local.m23);
            m_LocalRotation = (object)p == null ? oldRot : Quaternion.Inverse(p.rotation) * oldRot;
            Matrix4x4 s = Matrix4x4.Rotate(Quaternion.Inverse(m_LocalRotation)) * local;
            m_LocalScale = new Vector3(s.m00, s.m11, s.m22);
        }

        internal void RemoveFromRoots()
        {
            var roots = CoreRegistry.Roots;
            int i = roots.LastIndexOf(this);
            if (i >= 0) roots.RemoveAt(i);
        }

        List<Transform> Siblings => (object)m_Parent != null ? m_Parent.m_Children : CoreRegistry.Roots;

        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            int i = s.IndexOf(this);
            if (i < 0) return;
            s.RemoveAt(i);
            if (index < 0) index = 0;
            if (index > s.Count) index = s.Count;
            s.Insert(index, this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (Transform t = this; (object)t != null; t = t.m_Parent) if ((object)t == (object)parent) return true;
            return false;
        }

        /// <summary>Finds a child by name, or by a path of names like "a/b" (inactive children too).</summary>
        public Transform Find(string n)
        {
            if (n == null) throw new System.ArgumentNullException("n");
            Transform cur = this;
            int start = 0;
            while (start <= n.Length)
            {
                int slash = n.IndexOf('/', start);
                int end = slash < 0 ? n.Length : slash;
                if (end > start)
                {
                    Transform next = null;
                    var ch = cur.m_Children;
                    for (int i = 0; i < ch.Count; i++)
                        if (string.CompareOrdinal(ch[i].name, 0, n, start, end - start) == 0 && ch[i].name.Length == end - start) { next = ch[i]; break; }
                    if ((object)next == null) return null;
                    cur = next;
                }
                if (slash < 0) break;
                start = slash + 1;
            }
            return cur;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
        }
    }

    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
