using System;
using System.Text;
using Enterprise.Crew;
using Enterprise.Padd;
using UnityEngine;

namespace Enterprise.Net
{
    [Serializable] class CrewLineMsg { public string s, t; public int k; public string id; }   // id: the speaking crew member's id, empty if none

    [Serializable] class CrewOrderMsg { public string t, src; }

    /// <summary>One shared crew. The host is the authority and clients mirror it: a full crew update
    /// (on any change and every fullEvery seconds), each crew chat line as it is spoken, and orders
    /// forwarded from clients to the host. Leaving a game hands control back (EndRemote).</summary>
    public class NetCrew : MonoBehaviour
    {
        [Tooltip("Seconds between full crew updates when nothing changed (the crew is about 40 KB; changes are sent at once anyway).")]
        public float fullEvery = 30f;

        bool hooked, wasClient, gotFirst, dirty;
        float timer;
        int lastRosterCount;
        public const int OrderClearance = 4;   // only officers may give the crew orders

        /// <summary>True means this client handled the order (sent it to the host or refused it)
        /// instead of running it locally.</summary>
        public static bool ForwardOrder(string text, string source)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsClient) return false;
            // Clients below officer clearance who are not the captain are refused locally, with a
            // chat line explaining why, instead of sending an order the host would drop.
            if (Profiles.Local.clr < OrderClearance && !Profiles.IsCaptain(Profiles.Local))
            {
                // the host would refuse anyway; refuse here
                NetChat chat = ns.GetComponent<NetChat>();
                if (chat != null) chat.AddLine(UiKit.Dm("Only officers (clearance " + OrderClearance + ") can give the crew orders."));
                return true;
            }
            ns.Send("crewcmd", JsonUtility.ToJson(new CrewOrderMsg { t = text, src = source ?? "" }));
            // Returning true stops the caller from also running the order locally, so only the
            // host's crew acts on it.
            return true;   // the host answers for the whole ship
        }

        void OnOrder(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsHost || CrewOrders.Instance == null) return;
            var p = ns.Find(from);
            // The host checks clearance again from its own roster; a captain may order below
            // clearance 4, and orders from unknown peers are dropped.
            if (p == null || (p.clr < OrderClearance && !Profiles.IsCaptain(p))) return;
            CrewOrderMsg o = null;
            try { o = JsonUtility.FromJson<CrewOrderMsg>(json); } catch (Exception) { }
            if (o == null || string.IsNullOrWhiteSpace(o.t)) return;
            // Order text is capped at 200 characters before it reaches CrewOrders.
            string t = o.t.Length > 200 ? o.t.Substring(0, 200) : o.t;
            Debug.Log("[Net] Order from " + Profiles.Tag(p) + ": " + t);
            CrewOrders.Instance.SubmitAs(Profiles.Tag(p), t, o.src);
        }

        void OnDestroy()
        {
            if (!hooked) return;
            if (CrewManager.Instance != null)
            {
                CrewManager.Instance.OccupantChanged -= OnOccupant;
                CrewManager.Instance.RosterChanged -= MarkDirty;
                CrewManager.Instance.AlertChanged -= OnAlert;
            }
            if (CrewChat.Instance != null) CrewChat.Instance.LineSpoken -= OnLocalLine;
            // Clearing RemoteOnly keeps the crew chat from staying in mirror mode once this
            // component is gone.
            CrewChat.RemoteOnly = false;
        }

        void Update()
        {
            var ns = NetSession.Instance;
            var cm = CrewManager.Instance;
            if (ns == null || cm == null || cm.Data == null) return;

            if (!hooked)
            {
                // wait until the crew chat exists
                if (CrewChat.Instance == null) return;
                ns.On("crew", OnCrew);
                ns.On("crewline", OnRemoteLine);
                ns.On("crewcmd", OnOrder);
                cm.OccupantChanged += OnOccupant;
                cm.RosterChanged += MarkDirty;
                cm.AlertChanged += OnAlert;
                CrewChat.Instance.LineSpoken += OnLocalLine;
                hooked = true;
            }

            bool isClient = ns.IsClient;
            if (isClient != wasClient)
            {
                wasClient = isClient;
                // Switching between client and non-client resets gotFirst so the next host update
                // is applied as a first, full copy.
                gotFirst = false;
                CrewChat.RemoteOnly = isClient;
                // Leaving client mode hands the local crew back from mirroring.
                if (!isClient) cm.EndRemote();
            }

            if (!ns.IsHost) { lastRosterCount = 0; return; }

            // A growing roster marks the crew dirty, so a new joiner gets a copy within about 0.5
            // s instead of waiting for fullEvery.
            if (ns.Roster.Count > lastRosterCount) dirty = true; // a new joiner gets a fresh copy
            lastRosterCount = ns.Roster.Count;
            // The timer does not run while solo, so the first full update goes out only once
            // someone else is in the game.
            if (ns.Roster.Count < 2) return;                     // solo: nobody to tell
            timer += Time.unscaledDeltaTime;
            // Changes are batched: a change sends at most every 0.5 s, and an unchanged crew is
            // still resent every fullEvery seconds.
            if (timer >= fullEvery || (dirty && timer >= 0.5f))
            {
                timer = 0f; dirty = false;
                ns.Send("crew", cm.ExportNet());
            }
        }

        void MarkDirty()
        {
            dirty = true;
        }

        void OnOccupant(CrewStation st, CrewMember old, CrewMember now, string reason)
        {
            dirty = true;
        }

        void OnAlert(ShipAlert a)
        {
            dirty = true;
        }

        void OnLocalLine(ChatLine l)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsHost || ns.Roster.Count < 2 || l == null) return;
            ns.Send("crewline", JsonUtility.ToJson(
                new CrewLineMsg { s = l.speaker, t = l.text, k = (int)l.kind, id = l.crew != null ? l.crew.id : "" }));
        }

        void OnCrew(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            var cm = CrewManager.Instance;
            // Only peer 0 is accepted as the source of crew updates and crew lines; anything else
            // is ignored.
            if (ns == null || !ns.IsClient || from != 0 || cm == null) return;
            // The second argument tells ApplyRemote whether this is the first copy since becoming
            // a client.
            cm.ApplyRemote(json, !gotFirst);
            if (!gotFirst)
            {
                var at = new StringBuilder();
                foreach (CrewStation st in Enum.GetValues(typeof(CrewStation)))
                {
                    var m = cm.GetOccupant(st);
                    if (m != null) at.Append(st).Append(": ").Append(m.name).Append("  ");
                }
                Debug.Log("[Net] Got the host's crew (" + cm.Roster.Count + "). On duty: " + at);
            }
            gotFirst = true;
        }

        void OnRemoteLine(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            var cm = CrewManager.Instance;
            if (ns == null || !ns.IsClient || from != 0 || CrewChat.Instance == null) return;
            CrewLineMsg m = null;
            try { m = JsonUtility.FromJson<CrewLineMsg>(json); } catch (Exception) { }
            if (m == null || string.IsNullOrEmpty(m.t)) return;
            // the speaking crew member, if the id names one
            CrewMember who = cm != null && !string.IsNullOrEmpty(m.id) ? cm.ByIdOrExtra(m.id) : null;
            Debug.Log("[Net] Crew line from the host: " + m.s + ": " + m.t);
            CrewChat.Instance.AddRemote(m.s, m.t, (ChatKind)m.k, who);
        }
    }
}
