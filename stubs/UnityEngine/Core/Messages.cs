// Stand-in for Unity (UnityEngine): per-type lookup of script messages (Awake, Update, ...) by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The messages a MonoBehaviour or ScriptableObject type defines, as compiled delegates.</summary>
    internal sealed class Messages
    {
        /// <summary>
        /// Builds a per-type table of message delegates. For finds each named parameterless method
        /// on the type or its non-engine base classes and compiles a delegate that casts the target
        /// and calls it, falling back to reflection if compiling fails. It also reads
        /// DefaultExecutionOrder into Order and caches the result. Call and CallStart log
        /// exceptions, and CallStart starts a coroutine when Start returns an IEnumerator.
        /// </summary>
        internal Action<Object> Awake, OnEnable, OnDisable, OnDestroy, Update, LateUpdate, FixedUpdate, OnGUI, OnApplicationQuit;
        internal Func<Object, object> Start;
        internal int Order;

        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            if (s_Cache.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Void(type, "Awake"),
                OnEnable = Void(type, "OnEnable"),
                OnDisable = Void(type, "OnDisable"),
                OnDestroy = Void(type, "OnDestroy"),
                Update = Void(type, "Update"),
                LateUpdate = Void(type, "LateUpdate"),
                FixedUpdate = Void(type, "FixedUpdate"),
                OnGUI = Void(type, "OnGUI"),
                OnApplicationQuit = Void(type, "OnApplicationQuit"),
                Start = Returning(type, "Start"),
            };
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m.Order = order != null ? order.order : 0;
            s_Cache[type] = m;
            return m;
        }

        static bool IsEngineBase(Type t) =>
            t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object)
            || t == typeof(ScriptableObject) || t == typeof(object);

        // The most derived declaration wins (private ones of base classes too), as Unity finds them.
        static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, flags, null, parameters, null);
                if (mi != null && !mi.IsGenericMethodDefinition) return mi;
            }
            return null;
        }

        static Action<Object> Void(Type type, string name)
        {
            MethodInfo mi = Find(type, name, Type.EmptyTypes);
            if (mi == null) return null;
            var p = Expression.Parameter(typeof(Object), "o");
            Expression call = Expression.Call(Expression.Convert(p, mi.DeclaringType), mi);
            if (mi.ReturnType != typeof(void)) call = Expression.Block(typeof(void), call);
            try { return Expression.Lambda<Action<Object>>(call, p).Compile(); }
            catch (Exception) { return o => Invoke(mi, o, null); }
        }

        static Func<Object, object> Returning(Type type, string name)
        {
            MethodInfo mi = Find(type, name, Type.EmptyTypes);
            if (mi == null) return null;
            var p = Expression.Parameter(typeof(Object), "o");
            Expression call = Expression.Call(Expression.Convert(p, mi.DeclaringType), mi);
            Expression body = mi.ReturnType == typeof(void)
                ? Expression.Block(call, Expression.Constant(null, typeof(object)))
                : mi.ReturnType.IsValueType ? Expression.Convert(call, typeof(object)) : Expression.TypeAs(call, typeof(object));
            try { return Expression.Lambda<Func<Object, object>>(body, p).Compile(); }
            catch (Exception) { return o => Invoke(mi, o, null); }
        }

        static object Invoke(MethodInfo mi, object target, object[] args)
        {
            try { return mi.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // ---- calling, with exceptions logged and the loop going on ----
        internal static void Call(Action<Object> message, Object target)
        {
            if (message == null) return;
            try { message(target); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Start may be a coroutine (IEnumerator Start()), as Unity allows.</summary>
        internal static void CallStart(MonoBehaviour mb)
        {
            var start = mb.m_Messages.Start;
            if (start == null) return;
            object r;
            try { r = start(mb); }
            catch (Exception e) { Debug.LogException(e); return; }
            if (r is IEnumerator routine && mb.m_GameObject.activeInHierarchy && !mb.m_Destroyed) mb.StartCoroutine(routine);
        }
    }
}
