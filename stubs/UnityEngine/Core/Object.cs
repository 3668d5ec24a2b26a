// Stand-in for Unity (UnityEngine): Object (null semantics of destroyed objects, Destroy, Instantiate, Find*).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int s_NextId;
        internal int m_Id;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object() { m_Id = ++s_NextId; }

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) { m_Name = value ?? ""; }

        // ---- null semantics: a destroyed Object compares equal to null ----
        internal static bool IsNullOrDestroyed(Object o) => (object)o == null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNullOrDestroyed(x), yn = IsNullOrDestroyed(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (other as Object);
        }

        public override int GetHashCode() => m_Id;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj)) return;
            PlayerLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNullOrDestroyed(obj)) return;
            PlayerLoop.DestroyNow(obj);
        }

        // There is one scene and it is never unloaded, so there is nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate ----
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        internal Object CloneMemberwiseInternal()
        {
            var c = (Object)MemberwiseClone();
            c.m_Id = ++s_NextId;
            c.m_Destroyed = false;
            return c;
        }

        // ---- Find ----
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            Object best = null;
            foreach (Object o in CoreRegistry.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include))
                if ((object)best == null || o.m_Id < best.m_Id) best = o;
            return (T)best;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in CoreRegistry.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_Id.CompareTo(b.m_Id));
            return list.ToArray();
        }

        /// <summary>Every component of type T that exists and is not destroyed (active or not).</summary>
        internal static IEnumerable<T> LiveComponents<T>() where T : Component
        {
            foreach (var list in CoreRegistry.Buckets(typeof(T)))
                for (int i = 0; i < list.Count; i++)
                {
                    Component c = list[i];
                    if ((object)c != null && !c.m_Destroyed) yield return (T)c;
                }
        }
    }

    /// <summary>Registries of live GameObjects, components (bucketed by exact type) and root transforms.</summary>
    internal static class CoreRegistry
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Transform> Roots = new List<Transform>();
        static int s_DeadGameObjects;

        sealed class Bucket { internal Type type; internal readonly List<Component> items = new List<Component>(); internal int dead; }
        static readonly Dictionary<Type, Bucket> s_Buckets = new Dictionary<Type, Bucket>();
        static readonly List<Bucket> s_BucketList = new List<Bucket>();
        static readonly Dictionary<Type, List<Component>[]> s_Matching = new Dictionary<Type, List<Component>[]>();

        internal static void Add(GameObject go) { go.m_RegIndex = GameObjects.Count; GameObjects.Add(go); }

        internal static void Remove(GameObject go)
        {
            if (go.m_RegIndex < 0) return;
            GameObjects[go.m_RegIndex] = null;
            go.m_RegIndex = -1;
            s_DeadGameObjects++;
        }

        internal static void Add(Component c)
        {
            Type t = c.GetType();
            if (!s_Buckets.TryGetValue(t, out Bucket b))
            {
                b = new Bucket { type = t };
                s_Buckets[t] = b;
                s_BucketList.Add(b);
                s_Matching.Clear();
            }
            c.m_RegIndex = b.items.Count;
            b.items.Add(c);
        }

        internal static void Remove(Component c)
        {
            if (c.m_RegIndex < 0) return;
            Bucket b = s_Buckets[c.GetType()];
            b.items[c.m_RegIndex] = null;
            b.dead++;
            c.m_RegIndex = -1;
        }

        /// <summary>The component lists whose exact type is T or derives from it (cached per T).</summary>
        internal static List<Component>[] Buckets(Type t)
        {
            if (s_Matching.TryGetValue(t, out var lists)) return lists;
            var found = new List<List<Component>>();
            foreach (Bucket b in s_BucketList) if (t.IsAssignableFrom(b.type)) found.Add(b.items);
            lists = found.ToArray();
            s_Matching[t] = lists;
            return lists;
        }

        internal static IEnumerable<Object> Find(Type t, bool includeInactive)
        {
            if (t == typeof(GameObject))
            {
                for (int i = 0; i < GameObjects.Count; i++)
                {
                    GameObject g = GameObjects[i];
                    if ((object)g != null && !g.m_Destroyed && (includeInactive || g.activeInHierarchy)) yield return g;
                }
                yield break;
            }
            if (!typeof(Component).IsAssignableFrom(t) && !t.IsAssignableFrom(typeof(Component))) yield break;
            foreach (var list in Buckets(typeof(Component).IsAssignableFrom(t) ? t : typeof(Component)))
                for (int i = 0; i < list.Count; i++)
                {
                    Component c = list[i];
                    if ((object)c == null || c.m_Destroyed || !t.IsInstanceOfType(c)) continue;
                    if (includeInactive || c.m_GameObject.activeInHierarchy) yield return c;
                }
        }

        /// <summary>Drops the holes left by destroyed objects; called at the end of a frame only.</summary>
        internal static void Compact()
        {
            if (s_DeadGameObjects > 0)
            {
                int w = 0;
                for (int r = 0; r < GameObjects.Count; r++)
                {
                    GameObject g = GameObjects[r];
                    if ((object)g == null) continue;
                    g.m_RegIndex = w;
                    GameObjects[w++] = g;
                }
                GameObjects.RemoveRange(w, GameObjects.Count - w);
                s_DeadGameObjects = 0;
            }
            foreach (Bucket b in s_BucketList)
            {
                if (b.dead == 0) continue;
                var items = b.items;
                int w = 0;
                for (int r = 0; r < items.Count; r++)
                {
                    Component c = items[r];
                    if ((object)c == null) continue;
                    c.m_RegIndex = w;
                    items[w++] = c;
                }
                items.RemoveRange(w, items.Count - w);
                b.dead = 0;
            }
        }
    }
}
