using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Padd
{
    /// <summary>
    /// One app on the PADD. PaddHost makes it a root in the app area, calls Attach, and then
    /// drives it with OnOpen, Tick, OnClose and the key hooks.
    /// </summary>
    public abstract class PaddApp
    {
        public const float AreaW = PaddHost.AreaW;
        public const float AreaH = PaddHost.AreaH;

        public PaddHost Host { get; private set; }
        public RectTransform Root { get; private set; }

        public abstract string Id { get; }
        public abstract string Title { get; }
        public abstract string Code { get; }
        public virtual Color Tint { get { return UiKit.Orange; } }
        /// <summary>Tall apps draw at the area size; others at 1140 x 640, scaled to fit.</summary>
        public virtual bool Tall { get { return false; } }
        public virtual bool Attention { get { return false; } }
        public virtual int Badge { get { return 0; } }
        public virtual string HudNotice { get { return null; } }
        public virtual bool HudDanger { get { return false; } }
        public virtual bool CapturesTyping { get { return false; } }

        public void Attach(PaddHost host, RectTransform root)
        {
            Host = host;
            Root = root;
            Build();
        }

        protected abstract void Build();
        public virtual void OnOpen() { }
        public virtual void OnClose() { }
        public virtual void Tick(PaddFrame f) { }
        public virtual void OnSpeech(string text) { }
        /// <summary>True when the app used Escape itself; false lets the PADD close.</summary>
        public virtual bool OnEscape() { return false; }
        /// <summary>True when the app went back a level itself; false returns home.</summary>
        public virtual bool OnBack() { return false; }
    }

    /// <summary>
    /// Apps from optional modules, registered by id from their own boot methods (as early as
    /// SubsystemRegistration) and added by PaddHost in registration order.
    /// </summary>
    public static class PaddRegistry
    {
        public static readonly List<string> Ids = new List<string>();
        public static readonly Dictionary<string, Func<PaddApp>> Factories = new Dictionary<string, Func<PaddApp>>();

        public static void Register(string id, Func<PaddApp> factory)
        {
            if (!Factories.ContainsKey(id)) Ids.Add(id);
            Factories[id] = factory;
        }
    }
}
