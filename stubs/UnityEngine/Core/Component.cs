// Stand-in for Unity (UnityEngine): Component, Behaviour, MonoBehaviour (messages, coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject m_GameObject;
        internal int m_RegIndex = -1;

        public Component() { m_GameObject = s_Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => (object)m_GameObject == null ? null : m_GameObject.m_Transform;

        internal override string GetNameInternal() => (object)m_GameObject != null ? m_GameObject.name : base.GetNameInternal();
        internal override void SetNameInternal(string value)
        {
            if ((object)m_GameObject != null) m_GameObject.name = value;
            else base.SetNameInternal(value);
        }

        /// <summary>Called right after the component is added to its GameObject (before Awake).</summary>
        internal virtual void OnAttachedInternal() { }

        /// <summary>Called when the component is destroyed (also when its GameObject is).</summary>
        internal virtual void OnDetachedInternal() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                OnEnabledChangedInternal();
            }
        }

        /// <summary>Called after `enabled` changed.</summary>
        internal virtual void OnEnabledChangedInternal() { }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal Messages m_Messages;
        internal bool m_Awoken, m_Started, m_EnabledCalled, m_BeingDestroyed;
        internal PlayerLoop.OrderBucket m_Bucket;
        internal int m_BucketIndex = -1;
        internal List<Coroutine> m_Coroutines;

        public MonoBehaviour() { }

        internal override void OnEnabledChangedInternal() => PlayerLoop.UpdateEnabledState(this);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if ((object)m_GameObject == null || !m_GameObject.activeInHierarchy || m_BeingDestroyed || m_Destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            while (m_Coroutines.Count > 0) Coroutines.Stop(m_Coroutines[m_Coroutines.Count - 1]);
        }
    }

    public class ScriptableObject : Object
    {
        internal bool m_EnabledCalled;

        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + (type == null ? "null" : type.Name) + " couldn't be created because it is not a ScriptableObject.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            PlayerLoop.InitScriptable(so);
            return so;
        }
    }
}
