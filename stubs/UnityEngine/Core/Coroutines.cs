// Stand-in for Unity (UnityEngine): coroutines and yield instructions (Coroutine, WaitForSecondsRealtime, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly List<IEnumerator> m_Stack = new List<IEnumerator>(2);
        internal bool m_Done;
        internal Coroutines.Wait m_Wait;
        internal int m_YieldFrame;
        internal AsyncOperation m_Op;
        internal List<Coroutine> m_Waiters;

        internal Coroutine() { }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    /// <summary>
    /// Unity's AsyncOperation is a concrete class whose isDone reports the underlying operation.
    /// Here the class is abstract and isDone stays false unless a subclass overrides it, so a
    /// coroutine that yields a plain one is never resumed.
    /// </summary>
    public abstract class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => false;
    }

    /// <summary>Runs coroutines: started at once up to the first yield, then resumed by the frame loop.</summary>
    internal static class Coroutines
    {
        internal enum Wait { NextFrame, Async, Coroutine }

        static readonly List<Coroutine> s_Running = new List<Coroutine>();
        static readonly Predicate<Coroutine> s_IsDone = c => c.m_Done;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Add(routine);
            (owner.m_Coroutines ??= new List<Coroutine>()).Add(co);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co.m_Done) { co.m_Owner.m_Coroutines?.Remove(co); return; }
            co.m_Done = true;
            co.m_Owner.m_Coroutines?.Remove(co);
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Owner.m_Coroutines?.Remove(co);
            List<Coroutine> waiters = co.m_Waiters;
            co.m_Waiters = null;
            if (waiters == null) return;
            foreach (Coroutine w in waiters)
                if (!w.m_Done && w.m_Wait == Wait.Coroutine) Step(w);
        }

        /// <summary>Advances a coroutine until it yields something to wait for, or ends.</summary>
        static void Step(Coroutine co)
        {
            while (true)
            {
                if (co.m_Done) return;
                int top = co.m_Stack.Count - 1;
                IEnumerator e = co.m_Stack[top];
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return; // stopped from inside
                if (!more)
                {
                    co.m_Stack.RemoveAt(top);
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = e.Current;
                co.m_YieldFrame = Time.s_FrameCount;
                co.m_Op = null;
                switch (y)
                {
                    case null:
                        co.m_Wait = Wait.NextFrame;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_Wait = Wait.Coroutine;
                        (other.m_Waiters ??= new List<Coroutine>()).Add(co);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_Wait = Wait.Async;
                        co.m_Op = op;
                        return;
                    case IEnumerator nested: // includes CustomYieldInstruction: run at once, as a nested coroutine
                        co.m_Stack.Add(nested);
                        continue;
                    default:
                        co.m_Wait = Wait.NextFrame;
                        return;
                }
            }
        }

        /// <summary>The frame loop's coroutine pass, after Update.</summary>
        internal static void Tick()
        {
            int frame = Time.s_FrameCount;
            int n = s_Running.Count;
            for (int i = 0; i < n; i++)
            {
                Coroutine co = s_Running[i];
                if (co.m_Done) continue;
                bool resume;
                switch (co.m_Wait)
                {
                    case Wait.NextFrame: resume = co.m_YieldFrame < frame; break;
                    case Wait.Async: resume = IsDone(co.m_Op); break;
                    default: resume = false; break;
                }
                if (resume) Step(co);
            }
        }

        static bool IsDone(AsyncOperation op)
        {
            try { return op.isDone; }
            catch (Exception e) { Debug.LogException(e); return true; }
        }

        /// <summary>Drops finished coroutines; end of frame only.</summary>
        internal static void Compact() => s_Running.RemoveAll(s_IsDone);
    }
}
