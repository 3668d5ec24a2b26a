using System.Collections.Generic;
using Enterprise.Deck;
using Enterprise.Net;
using Enterprise.Player;
using UnityEngine;

namespace Enterprise.Access
{
    /// <summary>The single chokepoint between the player and a terminal. PlayerController's minigame panels and
    /// seats both ask here; nothing else has to know clearances exist.</summary>
    public class StationGate : MonoBehaviour
    {
        public static StationGate Instance { get; private set; }

        /// <summary>Creates the gate once the scene is up and hands PlayerController the seat-taken check.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Guards against a second gate if the boot runs again while one still exists.
            if (Instance != null) return;
            new GameObject("StationGate").AddComponent<StationGate>();
            // Hands PlayerController the check for whether a seat is taken, without
            // PlayerController referencing this class.
            PlayerController.SeatBlocked = SeatBlockedText;
        }

        void Awake() { Instance = this; MySeatPath = ""; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // What the player is at: the access point under the chair they're in, and whether they operate it.
        public static AccessPoint MyPoint { get; private set; }
        public static string MySeatPath { get; private set; }          // SeatPath of the seat we're sitting in ("" if none)
        public static bool LocalOperates { get; private set; }
        static float denyTime = -100f;
        static string denyId, denyTitle, denySub;
        Transform lastSeat;

        void Update()
        {
            var ns = NetSession.Instance;
            // Subscribes once, on the first frame a session exists; the hook is not undone if the
            // session is replaced.
            if (!hooked && ns != null) { ns.On("acc_req", OnRequest); hooked = true; }

            var seat = PlayerController.CurrentSeat;
            bool seatChanged = seat != lastSeat;
            if (seatChanged)
            {
                lastSeat = seat;
                MyPoint = AccessPoint.Above(seat);
                // Cached on a seat change so SeatPath's walk up the hierarchy doesn't run every
                // frame.
                MySeatPath = seat != null ? SeatPath(seat) : "";
            }
            // Worked out every frame, because remote operators and clearances can change while you
            // stay seated.
            LocalOperates = Operates();

            // The message and the request go out only on the frame you sit down, not again while
            // you stay in the seat.
            if (seatChanged && MyPoint != null)
            {
                var r = AccessCheck.Mine(MyPoint);
                if (!r.allowed) { Cross(r.DeniedText); Request(MyPoint); }
                else if (!LocalOperates)
                {
                    var who = RemoteOperator(MyPoint.Id);
                    if (who != null) Cross("Station in use by " + TagOf(who));
                }
            }

            pruneTimer -= Time.unscaledDeltaTime;
            if (pruneTimer <= 0f) { pruneTimer = 1f; AccessRequests.Prune(); }
        }

        /// <summary>We are operating this station: we may use it and nobody remote holds it.</summary>
        bool Operates()
        {
            if (MyPoint == null) return false;
            if (!AccessCheck.Check(Profiles.Local, MyPoint).allowed) return false;
            var who = RemoteOperator(MyPoint.Id);
            if (who == null) return true;
            // a remote claims the same station: we keep it only if we already held it and have the lower peer id.
            return LocalOperates && NetSession.Instance != null && NetSession.Instance.MyPeer < who.Peer;
        }

        // ----------------------------------------------------- the check before a panel opens ----

        /// <summary>False if this client can't open that minigame station (refused itself and said why).</summary>
        public static bool TryUse(string stationObjectName)
        {
            var ap = PointOfStation(stationObjectName);
            // A station with no access point is open to anyone.
            if (ap == null) return true;
            var r = AccessCheck.Mine(ap);
            if (!r.allowed)
            {
                Deny(ap.Id, "ACCESS DENIED", "NEEDS " + Profiles.ClearanceName(r.required).ToUpperInvariant() + " CLEARANCE");
                Request(ap);
                return false;
            }
            var who = RemoteOperator(ap.Id);
            // Refused unless this is your own seated point and you currently hold it.
            if (who != null && (!LocalOperates || MyPoint != ap))
            {
                Deny(ap.Id, "STATION IN USE", TagOf(who).ToUpperInvariant() + " IS OPERATING IT");
                return false;
            }
            return true;
        }

        /// <summary>The red banner for a station's panel this frame: the last refusal there, for BannerSeconds.
        /// False when there is none and the panel should draw as before.</summary>
        public static bool Banner(string stationObjectName, out string title, out string sub, out float age)
        {
            title = sub = null;
            age = Time.unscaledTime - denyTime;
            var ap = PointOfStation(stationObjectName);
            // Shows only for the last refusal; a newer refusal at another station replaces it
            // here.
            if (ap == null || ap.Id != denyId || age > BannerSeconds) return false;
            title = denyTitle; sub = denySub;
            return true;
        }

        public const float BannerSeconds = 2.5f;

        static void Deny(string id, string title, string sub) { denyId = id; denyTitle = title; denySub = sub; denyTime = Time.unscaledTime; }

        public static AccessPoint PointOfStation(string stationObjectName)
        {
            // A cached point that Unity has destroyed compares equal to null, so it is looked up
            // again.
            if (byStation.TryGetValue(stationObjectName, out var ap) && ap != null) return ap;
            var go = GameObject.Find(stationObjectName);
            ap = go != null ? go.GetComponent<AccessPoint>() : null;
            if (ap != null) byStation[stationObjectName] = ap;     // misses stay uncached (scripts may add a point later)
            return ap;
        }

        static void Request(AccessPoint ap)
        {
            var ns = NetSession.Instance;
            // Only clients send requests; on the host Request does nothing.
            if (ap == null || ns == null || !ns.IsClient) return;
            if (lastRequest.TryGetValue(ap.Id, out float t) && Time.unscaledTime - t < AccessRequests.MinGap) return;
            lastRequest[ap.Id] = Time.unscaledTime;            // ask once, then wait as long as the host's gap
            ns.Send("acc_req", JsonUtility.ToJson(new AccessReqMsg { id = ap.Id }));
        }

        static void OnRequest(int from, string json)
        {
            var ns = NetSession.Instance;
            if (ns == null || !ns.IsHost) return;
            AccessReqMsg m = null;
            // Bad JSON is swallowed and the message is ignored.
            try { m = JsonUtility.FromJson<AccessReqMsg>(json); } catch (System.Exception) { }
            if (m != null) AccessRequests.Add(from, m.id);
        }

        // -------------------------------------------------- who is at which seat / console ----

        /// <summary>The remote player operating that access point, or null.</summary>
        public static RemoteAvatar RemoteOperator(string accessId)
        {
            foreach (var a in Remotes())
                if (a.Last.op && a.Last.st == accessId) return a;
            return null;
        }

        public static List<AccessPoint> RemoteOperated()
        {
            var list = new List<AccessPoint>();
            foreach (var a in Remotes())
                if (a.Last.op)
                {
                    var ap = AccessPoint.Find(a.Last.st);
                    if (ap != null) list.Add(ap);
                }
            return list;
        }

        // ---------------------------------------------------------------------------- helpers ----

        static IEnumerable<RemoteAvatar> Remotes()
        {
            var ns = NetSession.Instance;
            // Offline, nobody remote is operating anything and no seat counts as taken.
            if (ns == null || !ns.IsOnline || NetAvatars.Instance == null) yield break;
            foreach (var a in NetAvatars.Instance.All)
                if (a != null && a.Last != null) yield return a;
        }

        static string SeatBlockedText(Transform seat)
        {
            string path = SeatPath(seat);
            foreach (var a in Remotes())
                if (a.Last.seated && a.Last.sp == path)
                    return "Seat taken - " + TagOf(a);
            return null;
        }

        static string TagOf(RemoteAvatar a)
        {
            var ns = NetSession.Instance;
            return Profiles.Tag(ns != null ? ns.Find(a.Peer) : null);
        }

        /// <summary>A seat's place in the hierarchy, as "Root#0/Child#2/Seat#1".</summary>
        public static string SeatPath(Transform t)
        {
            var sb = new System.Text.StringBuilder();
            for (; t != null; t = t.parent)
            {
                if (sb.Length > 0) sb.Insert(0, '/');
                // The sibling index tells apart objects that share a name, for example two
                // children both called "Seat".
                sb.Insert(0, t.name + "#" + t.GetSiblingIndex());
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ the refusal line ----

        string crossLine;
        float crossUntil;
        float pruneTimer;
        bool hooked;
        GUIStyle crossStyle;

        static readonly Dictionary<string, float> lastRequest = new Dictionary<string, float>();
        static readonly Dictionary<string, AccessPoint> byStation = new Dictionary<string, AccessPoint>();

        /// <summary>
        /// Each call replaces the line shown before and restarts its 3 s timer.
        /// </summary>
        void Cross(string text) { crossLine = text; crossUntil = Time.unscaledTime + 3f; }

        void OnGUI()
        {
            if (string.IsNullOrEmpty(crossLine) || Time.unscaledTime > crossUntil) return;
            if (crossStyle == null)
            {
                crossStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
                crossStyle.normal.textColor = new Color(1f, 0.45f, 0.38f);
            }
            // Fully visible until the last second, then fades linearly to nothing.
            float a = Mathf.Clamp01(crossUntil - Time.unscaledTime);
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            // Drawn 22 px below the middle of the screen, across its full width.
            GUI.Label(new Rect(0, Screen.height * 0.5f + 22f, Screen.width, 28), crossLine, crossStyle);
            GUI.color = prev;
        }
    }
}
