// Stand-in for Unity (UnityEngine): GameObject (components, activation, tags, Find).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        /// <summary>
        /// Keeps the components in m_Components with the Transform at index 0: Init adds it first,
        /// and ReplaceTransform swaps it in place there. The object and each component it adds are
        /// registered with CoreRegistry, and new MonoBehaviours are handed to PlayerLoop.
        /// activeInHierarchy is recomputed on every read by walking up the parent chain.
        /// </summary>
        internal readonly List<Component> m_Components = new List<Component>(2);
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_Destroying;
        internal int m_RegIndex = -1;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Init(typeof(Transform));
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            if (components != null)
                foreach (Type t in components)
                    if (t != null && typeof(Transform).IsAssignableFrom(t) && transformType.IsAssignableFrom(t)) transformType = t;
            Init(transformType);
            if (components != null)
                foreach (Type t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Used by Instantiate: a bare object with the given kind of Transform.
        internal GameObject(string name, Type transformType, bool forClone)
        {
            // forClone is never read; it only tells this overload apart from the public
            // constructors, and no component besides the Transform is added here.
            this.name = name;
            Init(transformType);
        }

        void Init(Type transformType)
        {
            CoreRegistry.Add(this);
            m_Transform = (Transform)Construct(transformType);
            m_Components.Add(m_Transform);
            CoreRegistry.Add(m_Transform);
            CoreRegistry.Roots.Add(m_Transform);
            m_Transform.OnAttachedInternal();
        }

        internal Component Construct(Type type)
        {
            GameObject prev = Component.s_Constructing;
            Component.s_Constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = this;
                return c;
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally { Component.s_Constructing = prev; }
        }

        public Transform transform => m_Transform;

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                m_Layer = value;
            }
        }

        public string tag
        {
            get => m_Tag;
            // Any string is stored as the tag, and null or empty becomes "Untagged"; Unity instead
            // refuses a tag that is not defined in the project's tag list.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        // ---- activation ----
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) PlayerLoop.ActivateTree(this);
            else PlayerLoop.DeactivateTree(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) { Debug.LogError("Cannot add a component to a destroyed GameObject."); return null; }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + (componentType == null ? "null" : componentType.FullName));
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                if (!m_Transform.GetType().IsAssignableFrom(componentType))
                {
                    Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because it already has a " + m_Transform.GetType().Name);
                    return null;
                }
                return ReplaceTransform(componentType);
            }
            foreach (Type req in PlayerLoop.RequiredComponents(componentType))
                if (GetComponent(req) == null)
                {
                    if (req.IsAbstract || req.IsInterface) Debug.LogError("Can't add the required component " + req.Name + " (abstract) for " + componentType.Name);
                    else AddComponent(req);
                }

            Component c = Construct(componentType);
            m_Components.Add(c);
            CoreRegistry.Add(c);
            c.OnAttachedInternal();
            if (c is MonoBehaviour mb) PlayerLoop.Register(mb, activeInHierarchy);
            return c;
        }

        // AddComponent<RectTransform>() swaps the Transform in place: parent, children, sibling index and pose kept.
        Transform ReplaceTransform(Type type)
        {
            Transform old = m_Transform;
            var nt = (Transform)Construct(type);
            nt.m_LocalPosition = old.m_LocalPosition;
            nt.m_LocalRotation = old.m_LocalRotation;
            nt.m_LocalScale = old.m_LocalScale;
            nt.m_Parent = old.m_Parent;
            nt.m_Children.AddRange(old.m_Children);
            foreach (Transform ch in nt.m_Children) ch.m_Parent = nt;
            old.m_Children.Clear();
            var siblings = (object)old.m_Parent != null ? old.m_Parent.m_Children : CoreRegistry.Roots;
            int i = siblings.IndexOf(old);
            if (i >= 0) siblings[i] = nt;
            m_Components[0] = nt;
            m_Transform = nt;
            old.OnDetachedInternal();
            CoreRegistry.Remove(old);
            old.m_Destroyed = true;
            CoreRegistry.Add(nt);
            nt.OnAttachedInternal();
            return nt;
        }

        public T GetComponent<T>()
        {
            var list = m_Components;
            for (int i = 0; i < list.Count; i++) if (list[i] is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            var list = m_Components;
            for (int i = 0; i < list.Count; i++) if (type.IsInstanceOfType(list[i])) return list[i];
            return null;
        }

        public T[] GetComponents<T>()
        {
            var res = new List<T>();
            foreach (Component c in m_Components) if (c is T t) res.Add(t);
            return res.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            return FirstInChildren<T>(this, includeInactive);
        }

        static T FirstInChildren<T>(GameObject go, bool includeInactive)
        {
            var list = go.m_Components;
            for (int i = 0; i < list.Count; i++) if (list[i] is T t) return t;
            var ch = go.m_Transform.m_Children;
            for (int i = 0; i < ch.Count; i++)
            {
                GameObject c = ch[i].m_GameObject;
                if (!includeInactive && !c.m_ActiveSelf) continue;
                T r = FirstInChildren<T>(c, includeInactive);
                if (r != null) return r;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<T>();
            if (includeInactive || activeInHierarchy) CollectInChildren(this, includeInactive, res);
            return res.ToArray();
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> res)
        {
            var list = go.m_Components;
            for (int i = 0; i < list.Count; i++) if (list[i] is T t) res.Add(t);
            var ch = go.m_Transform.m_Children;
            for (int i = 0; i < ch.Count; i++)
            {
                GameObject c = ch[i].m_GameObject;
                if (includeInactive || c.m_ActiveSelf) CollectInChildren(c, includeInactive, res);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                var list = g.m_Components;
                for (int i = 0; i < list.Count; i++) if (list[i] is T r) return r;
            }
            return default;
        }

        // ---- finding objects ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.IndexOf('/') < 0)
            {
                var all = CoreRegistry.GameObjects;
                for (int i = 0; i < all.Count; i++)
                {
                    GameObject g = all[i];
                    if ((object)g != null && !g.m_Destroyed && g.name == name && g.activeInHierarchy) return g;
                }
                return null;
            }
            bool rootOnly = name[0] == '/';
            string path = rootOnly ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? null : path.Substring(slash + 1);
            var candidates = CoreRegistry.GameObjects;
            for (int i = 0; i < candidates.Count; i++)
            {
                GameObject g = candidates[i];
                if ((object)g == null || g.m_Destroyed || g.name != first) continue;
                if (rootOnly && (object)g.m_Transform.m_Parent != null) continue;
                Transform t = rest == null ? g.m_Transform : g.m_Transform.Find(rest);
                if ((object)t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
            }
            return null;
        }
    }
}
