using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Net;

namespace Enterprise.Access
{
    /// <summary>What a client sends to ask for access to a point.</summary>
    [Serializable]
    public class AccessReqMsg
    {
        public string id;
    }

    /// <summary>A "request access" from a PADD, waiting for whoever may grant it.</summary>
    public class AccessRequest
    {
        public int peer;
        public string name;
        public string id;
        public float time;
    }

    /// <summary>The buffer of open requests and the one event the PADD listens to. The host owns the list.</summary>
    public static class AccessRequests
    {
        public static event Action Changed;

        /// <summary>
        /// Shared with the client's own throttle in StationGate.Request, so both sides wait the
        /// same 60 s.
        /// </summary>
        public const float MinGap = 60f;     // a player may not re-ask for the same thing more often than this

        public static readonly List<AccessRequest> Open = new List<AccessRequest>();
        /// <summary>
        /// Keyed by "peer|id"; it is only cleared when this client stops being host.
        /// </summary>
        static readonly Dictionary<string, float> lastAsked = new Dictionary<string, float>();

        /// <summary>Host only: record a request (deduplicated, throttled, and only if it still needs granting).</summary>
        public static void Add(int peer, string id)
        {
            var ns = NetSession.Instance;
            // Only the host keeps the list, so calls on clients are ignored.
            if (ns == null || !ns.IsHost) return;
            var p = ns.Find(peer);
            var ap = AccessPoint.Find(id);
            if (p == null || ap == null) return;
            // Checked again on the host, because the client's answer may be out of date.
            if (AccessCheck.Check(p, ap).allowed) return;                  // asking is a no-op when granted

            for (int i = 0; i < Open.Count; i++)
                if (Open[i].peer == peer && Open[i].id == id) return;      // already open
            string key = peer + "|" + id;
            // Unscaled time keeps the throttle running while the game is paused or slowed.
            if (lastAsked.TryGetValue(key, out float last) && Time.unscaledTime - last < MinGap) return;
            // The stamp is set only once a request passes every check, so a request that was
            // refused doesn't restart the wait.
            lastAsked[key] = Time.unscaledTime;

            Open.Add(new AccessRequest { peer = peer, name = p.name, id = id, time = Time.unscaledTime });
            UnityEngine.Debug.Log("[Access] Request: " + Profiles.Tag(p) + " asks for " + ap.DisplayName + " (" + Open.Count + " open)");
            Raise();
        }

        /// <summary>Host only: an answer was handed out - drop the request whoever answered.</summary>
        public static void Remove(AccessRequest r)
        {
            if (Open.Remove(r)) Raise();
        }

        /// <summary>Host only: drop anything that's no longer needed (now allowed, point gone, or player left).</summary>
        public static void Prune()
        {
            var ns = NetSession.Instance;
            // A client that is not host drops everything it held and its throttle history.
            if (ns == null || !ns.IsHost) { if (Open.Count > 0) { Open.Clear(); Raise(); } lastAsked.Clear(); return; }
            int before = Open.Count;
            // A request is dropped when the player has left, the point is gone, or access is now
            // allowed.
            Open.RemoveAll(r =>
            {
                var p = ns.Find(r.peer);
                var ap = AccessPoint.Find(r.id);
                return p == null || ap == null || AccessCheck.Check(p, ap).allowed;
            });
            // Fires only when something was actually removed, so the PADD doesn't rebuild every
            // second.
            if (Open.Count != before) Raise();
        }

        static void Raise() { if (Changed != null) Changed(); }
    }
}
