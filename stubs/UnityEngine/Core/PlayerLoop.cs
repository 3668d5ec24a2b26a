// Stand-in for Unity (UnityEngine): the script lifecycle (Awake/OnEnable/Start/Update.../OnDisable/OnDestroy, Destroy queue).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        /// <summary>Behaviours of one DefaultExecutionOrder value, in creation order (holes until the frame ends).</summary>
        internal sealed class OrderBucket
        {
            internal int order;
            internal readonly List<MonoBehaviour> items = new List<MonoBehaviour>();
            internal int dead;
        }

        static OrderBucket[] s_Buckets = new OrderBucket[0];
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartWork = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartKeep = new List<MonoBehaviour>();
        static readonly Comparison<MonoBehaviour> s_ByOrder = (a, b) =>
        {
            int c = a.m_Messages.Order.CompareTo(b.m_Messages.Order);
            return c != 0 ? c : a.m_Id.CompareTo(b.m_Id);
        };
        static readonly Dictionary<Type, Type[]> s_Required = new Dictionary<Type, Type[]>();

        struct PendingDestroy { internal Object obj; internal double due; }
        static readonly List<PendingDestroy> s_DestroyQueue = new List<PendingDestroy>();
        static readonly List<PendingDestroy> s_DestroyKeep = new List<PendingDestroy>();
        static readonly List<Object> s_DestroyWork = new List<Object>();

        internal enum Pass { FixedUpdate, Update, LateUpdate, OnGUI }

        internal static Type[] RequiredComponents(Type type)
        {
            if (s_Required.TryGetValue(type, out Type[] req)) return req;
            var list = new List<Type>();
            foreach (RequireComponent rc in Attribute.GetCustomAttributes(type, typeof(RequireComponent), true))
            {
                if (rc.m_Type0 != null) list.Add(rc.m_Type0);
                if (rc.m_Type1 != null) list.Add(rc.m_Type1);
                if (rc.m_Type2 != null) list.Add(rc.m_Type2);
            }
            req = list.ToArray();
            s_Required[type] = req;
            return req;
        }

        // ---- registration and activation ----
        internal static void Register(MonoBehaviour mb, bool active)
        {
            Messages m = Messages.For(mb.GetType());
            mb.m_Messages = m;
            OrderBucket b = BucketFor(m.Order);
            mb.m_Bucket = b;
            mb.m_BucketIndex = b.items.Count;
            b.items.Add(mb);
            if (active) AwakeAndEnable(mb);
        }

        static OrderBucket BucketFor(int order)
        {
            foreach (OrderBucket ob in s_Buckets) if (ob.order == order) return ob;
            var b = new OrderBucket { order = order };
            var list = new List<OrderBucket>(s_Buckets) { b };
            list.Sort((x, y) => x.order.CompareTo(y.order));
            s_Buckets = list.ToArray(); // a new array, so a pass in progress keeps its own
            return b;
        }

        internal static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                s_PendingStart.Add(mb);
                Messages.Call(mb.m_Messages.Awake, mb);
            }
            UpdateEnabledState(mb);
        }

        /// <summary>Sends OnEnable or OnDisable when the behaviour's effective state changed.</summary>
        internal static void UpdateEnabledState(MonoBehaviour mb)
        {
            if (mb.m_Messages == null) return; // not attached yet
            GameObject go = mb.m_GameObject;
            bool should = mb.m_Enabled && mb.m_Awoken && !mb.m_Destroyed && !mb.m_BeingDestroyed
                          && !go.m_Destroying && go.activeInHierarchy;
            if (should == mb.m_EnabledCalled) return;
            mb.m_EnabledCalled = should;
            Messages.Call(should ? mb.m_Messages.OnEnable : mb.m_Messages.OnDisable, mb);
        }

        /// <summary>The object became active in the hierarchy: Awake (first time) and OnEnable, then children.</summary>
        internal static void ActivateTree(GameObject go)
        {
            var comps = go.m_Components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (!go.activeInHierarchy) return;
                if (comps[i] is MonoBehaviour mb && !mb.m_Destroyed) AwakeAndEnable(mb);
            }
            var ch = go.m_Transform.m_Children;
            for (int i = 0; i < ch.Count; i++)
            {
                GameObject c = ch[i].m_GameObject;
                if (c.m_ActiveSelf && !c.m_Destroyed) ActivateTree(c);
            }
        }

        /// <summary>The object stopped being active in the hierarchy: OnDisable, coroutines stop, then children.</summary>
        internal static void DeactivateTree(GameObject go)
        {
            var comps = go.m_Components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is MonoBehaviour mb)
                {
                    UpdateEnabledState(mb);
                    mb.StopAllCoroutines();
                }
            }
            var ch = go.m_Transform.m_Children;
            for (int i = 0; i < ch.Count; i++)
            {
                GameObject c = ch[i].m_GameObject;
                if (c.m_ActiveSelf) DeactivateTree(c);
            }
        }

        internal static void InitScriptable(ScriptableObject so)
        {
            Messages m = Messages.For(so.GetType());
            Messages.Call(m.Awake, so);
            if (so.m_Destroyed) return;
            so.m_EnabledCalled = true;
            Messages.Call(m.OnEnable, so);
        }

        // ---- per-frame passes ----
        internal static void RunStarts()
        {
            for (int round = 0; round < 100 && s_PendingStart.Count > 0; round++)
            {
                s_StartWork.Clear();
                s_StartWork.AddRange(s_PendingStart);
                s_PendingStart.Clear();
                if (s_StartWork.Count > 1) s_StartWork.Sort(s_ByOrder);
                bool ran = false;
                for (int i = 0; i < s_StartWork.Count; i++)
                {
                    MonoBehaviour mb = s_StartWork[i];
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.m_EnabledCalled) { s_StartKeep.Add(mb); continue; }
                    mb.m_Started = true;
                    ran = true;
                    Messages.CallStart(mb);
                }
                if (!ran) break;
            }
            s_PendingStart.AddRange(s_StartKeep);
            s_StartKeep.Clear();
            s_StartWork.Clear();
        }

        internal static void RunPass(Pass pass)
        {
            OrderBucket[] buckets = s_Buckets;
            for (int bi = 0; bi < buckets.Length; bi++)
            {
                var items = buckets[bi].items;
                int n = items.Count;
                for (int i = 0; i < n; i++)
                {
                    MonoBehaviour mb = items[i];
                    if ((object)mb == null || !mb.m_Started || !mb.m_EnabledCalled) continue;
                    Messages m = mb.m_Messages;
                    Action<Object> a = pass switch
                    {
                        Pass.Update => m.Update,
                        Pass.LateUpdate => m.LateUpdate,
                        Pass.FixedUpdate => m.FixedUpdate,
                        _ => m.OnGUI,
                    };
                    if (a != null) Messages.Call(a, mb);
                }
            }
        }

        /// <summary>Every live behaviour that has been awake, in execution order (for application messages).</summary>
        internal static List<MonoBehaviour> AwakeBehaviours()
        {
            var res = new List<MonoBehaviour>();
            foreach (OrderBucket b in s_Buckets)
                foreach (MonoBehaviour mb in b.items)
                    if ((object)mb != null && !mb.m_Destroyed && mb.m_Awoken) res.Add(mb);
            return res;
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj, float t)
        {
            s_DestroyQueue.Add(new PendingDestroy { obj = obj, due = Time.s_Time + (t > 0f ? t : 0f) });
        }

        /// <summary>End of frame: destroys what Destroy queued and is due (and what their OnDestroy queues).</summary>
        internal static void ProcessDestroys()
        {
            for (int round = 0; round < 1000 && s_DestroyQueue.Count > 0; round++)
            {
                foreach (PendingDestroy p in s_DestroyQueue)
                {
                    if (p.due <= Time.s_Time + 1e-9) s_DestroyWork.Add(p.obj);
                    else s_DestroyKeep.Add(p);
                }
                s_DestroyQueue.Clear();
                s_DestroyQueue.AddRange(s_DestroyKeep);
                s_DestroyKeep.Clear();
                if (s_DestroyWork.Count == 0) break;
                var work = s_DestroyWork.ToArray();
                s_DestroyWork.Clear();
                foreach (Object o in work) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    if (t.m_GameObject.m_Destroying) return;
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    Messages m = Messages.For(so.GetType());
                    if (so.m_EnabledCalled) { so.m_EnabledCalled = false; Messages.Call(m.OnDisable, so); }
                    Messages.Call(m.OnDestroy, so);
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            GameObject go = c.m_GameObject;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_BeingDestroyed) return;
                mb.m_BeingDestroyed = true;
                UpdateEnabledState(mb);
                mb.StopAllCoroutines();
                if (mb.m_Awoken && mb.m_Messages != null) Messages.Call(mb.m_Messages.OnDestroy, mb);
            }
            if (c.m_Destroyed) return;
            Finish(c);
            go.m_Components.Remove(c);
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroying) return;
            bool active = go.activeInHierarchy;
            MarkDestroying(go);
            if (active) DeactivateTree(go);
            SendOnDestroy(go);
            Transform t = go.m_Transform;
            if ((object)t.m_Parent != null)
            {
                if (!t.m_Parent.m_GameObject.m_Destroying) t.m_Parent.m_Children.Remove(t);
            }
            else t.RemoveFromRoots();
            FinishTree(go);
        }

        static void MarkDestroying(GameObject go)
        {
            go.m_Destroying = true;
            foreach (Transform ch in go.m_Transform.m_Children) MarkDestroying(ch.m_GameObject);
        }

        static void SendOnDestroy(GameObject go)
        {
            var comps = go.m_Components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is MonoBehaviour mb && !mb.m_BeingDestroyed)
                {
                    mb.m_BeingDestroyed = true;
                    mb.StopAllCoroutines();
                    if (mb.m_Awoken) Messages.Call(mb.m_Messages.OnDestroy, mb);
                }
            }
            var ch = go.m_Transform.m_Children;
            for (int i = 0; i < ch.Count; i++) SendOnDestroy(ch[i].m_GameObject);
        }

        static void FinishTree(GameObject go)
        {
            var comps = go.m_Components;
            for (int i = comps.Count - 1; i >= 0; i--) Finish(comps[i]);
            comps.Clear();
            CoreRegistry.Remove(go);
            go.m_Destroyed = true;
            var ch = go.m_Transform.m_Children;
            for (int i = 0; i < ch.Count; i++) FinishTree(ch[i].m_GameObject);
        }

        static void Finish(Component c)
        {
            if (c.m_Destroyed) return;
            try { c.OnDetachedInternal(); }
            catch (Exception e) { Debug.LogException(e); }
            CoreRegistry.Remove(c);
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb)
            {
                mb.m_EnabledCalled = false;
                if (mb.m_Bucket != null && mb.m_BucketIndex >= 0)
                {
                    mb.m_Bucket.items[mb.m_BucketIndex] = null;
                    mb.m_Bucket.dead++;
                    mb.m_BucketIndex = -1;
                }
            }
        }

        /// <summary>Drops holes in the behaviour lists; end of frame only.</summary>
        internal static void Compact()
        {
            foreach (OrderBucket b in s_Buckets)
            {
                if (b.dead == 0) continue;
                var items = b.items;
                int w = 0;
                for (int r = 0; r < items.Count; r++)
                {
                    MonoBehaviour mb = items[r];
                    if ((object)mb == null) continue;
                    mb.m_BucketIndex = w;
                    items[w++] = mb;
                }
                items.RemoveRange(w, items.Count - w);
                b.dead = 0;
            }
            CoreRegistry.Compact();
        }

        /// <summary>Quitting: every root object is destroyed (OnDisable, OnDestroy).</summary>
        internal static void DestroyAll()
        {
            foreach (Transform root in CoreRegistry.Roots.ToArray())
                if ((object)root != null && !root.m_Destroyed) DestroyNow(root.m_GameObject);
        }
    }
}
