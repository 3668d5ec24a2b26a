// Stand-in for Unity (UnityEngine): Object.Instantiate (deep clone of a GameObject hierarchy, fields copied and remapped).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Clones objects for Instantiate. For a GameObject or Component, CloneTree rebuilds the whole
    /// hierarchy and records each source-to-clone pair in a reference-keyed map. Each cloned
    /// component then gets its fields copied through Remap, so references inside the hierarchy
    /// point at the clones. Attach and ActivateTree run only after pose and parent are set.
    /// ScriptableObjects are copied field by field, and other objects memberwise.
    /// </summary>
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (Object.IsNullOrDestroyed(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (Object.IsNullOrDestroyed(parent)) parent = null;
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)original).m_GameObject;
                var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
                GameObject clone = CloneTree(src, map);
                clone.name = src.name + "(Clone)";
                foreach (var pair in map)
                    if (pair.Key is Component sc) CopyFields(sc, pair.Value, map);

                Transform st = src.m_Transform, ct = clone.m_Transform;
                if ((object)st.m_Parent != null && (parent == null || worldSpace))
                {
                    ct.m_LocalPosition = st.position;
                    ct.m_LocalRotation = st.rotation;
                    ct.m_LocalScale = st.lossyScale;
                }
                if (parent != null) ct.SetParentInternal(parent, worldSpace);
                if (setPose) { ct.position = position; ct.rotation = rotation; }

                Attach(clone);
                if (clone.activeInHierarchy) PlayerLoop.ActivateTree(clone);
                return original is Component oc ? map[oc] : clone;
            }
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, null);
                copy.name = so.name + "(Clone)";
                PlayerLoop.InitScriptable(copy);
                return copy;
            }
            Object c = original.CloneMemberwiseInternal();
            c.name = original.name + "(Clone)";
            return c;
        }

        // Objects and components first, no messages yet.
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src.m_Transform.GetType(), true);
            g.m_ActiveSelf = src.m_ActiveSelf;
            g.layer = src.layer;
            g.tag = src.tag;
            map[src] = g;
            Transform st = src.m_Transform, gt = g.m_Transform;
            map[st] = gt;
            gt.m_LocalPosition = st.m_LocalPosition;
            gt.m_LocalRotation = st.m_LocalRotation;
            gt.m_LocalScale = st.m_LocalScale;
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component sc = src.m_Components[i];
                Component cc = g.Construct(sc.GetType());
                if (sc is Behaviour sb) ((Behaviour)cc).m_Enabled = sb.m_Enabled;
                g.m_Components.Add(cc);
                CoreRegistry.Add(cc);
                map[sc] = cc;
            }
            foreach (Transform child in st.m_Children)
            {
                GameObject cg = CloneTree(child.m_GameObject, map);
                Transform cgt = cg.m_Transform;
                cgt.RemoveFromRoots();
                cgt.m_Parent = gt;
                gt.m_Children.Add(cgt);
            }
            return g;
        }

        static void Attach(GameObject g)
        {
            var comps = g.m_Components;
            for (int i = 1; i < comps.Count; i++)
            {
                comps[i].OnAttachedInternal();
                if (comps[i] is MonoBehaviour mb) PlayerLoop.Register(mb, false);
            }
            foreach (Transform ch in g.m_Transform.m_Children) Attach(ch.m_GameObject);
        }

        // Fields of engine-side classes are all copied; the game's own classes copy what Unity serializes
        // (public or [SerializeField], not readonly, not [NonSerialized]). Arrays and lists are copied; references into the
        // cloned hierarchy point to the clones.
        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
                f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(Transform) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == s_Engine;
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine && ((!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))) continue;
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out Object c) ? c : o;
                case Array a:
                {
                    var copy = (Array)a.Clone();
                    if (map != null && a.Rank == 1 && !a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) copy.Add(e is Object ? Remap(e, map) : e);
                    return copy;
                }
                // Any other reference, such as an instance of one of the game's [Serializable]
                // classes, is shared between original and clone here; Unity clones through
                // serialization, so serialized nested class instances come out as separate copies.
                default: return v;
            }
        }
    }
}
