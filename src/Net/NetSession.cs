using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Data;

namespace Enterprise.Net
{
    /// <summary>
    /// Sent as JSON through JsonUtility, so only public fields go over the wire.
    /// </summary>
    [Serializable] class ShipPacket
    {
        public ShipState state;
        public float now;
        public int scanTarget;
        public float scanProgress;
        public string sciMsg; public bool sciDanger; public int sciCount;
        public string alert; public bool alertDanger; public int alertCount;
        public string ap;
        public string engMsg; public bool engDanger; public int engCount;
    }
    [Serializable] class CmdMsg { public string m, a; }
    [Serializable] class DockMsg { public bool docked; public string name; }

    // The connection and the roster. Press F10 and co-op is there, in the lobby
    // window: type a name, put in the relay address, host a game or join one with
    // the host's code. Every message goes through the relay server at that address.
    [DefaultExecutionOrder(-200)]
    public class NetSession : MonoBehaviour
    {
        public static NetSession Instance { get; private set; }

        /// <summary>
        /// Awake overwrites this with the saved name.
        /// </summary>
        public string LocalName = "Crewman";
        public int LocalDivision;

        // The relay the window starts with; the address you type replaces it, and is
        // remembered across sessions.
        public string RelayAddress = DefaultRelay; const string DefaultRelay = "127.0.0.1:7777";
        /// <summary>
        /// Null whenever offline; every use checks for null first.
        /// </summary>
        RelayClient relay;

        // The build everyone has to share; the host kicks a client whose hello carries
        // another, rather than failing obscurely mid-mission.
        public static int Version { get { return Enterprise.Update.BuildInfo.Number; } }

        // Everyone in the room, host included.
        public readonly List<NetPlayer> Roster = new List<NetPlayer>();

        public enum Mode { Offline, Connecting, Host, Client }
        public Mode Current { get; private set; }
        public bool IsHost { get { return Current == Mode.Host; } }
        public bool IsClient { get { return Current == Mode.Client; } }
        public bool IsOnline { get { return IsHost || IsClient; } }
        public string RoomCode { get; private set; }
        public string Status { get; private set; }

        public event Action Changed;

        readonly Dictionary<string, Action<int, string>> handlers = new Dictionary<string, Action<int, string>>();
        /// <summary>
        /// Connecting hides whether we host or join; OnConnected reads this to choose.
        /// </summary>
        Mode wanted; // the mode the pending connect will become on success

        // Message types ONLY the host may originate. A client sending one has no
        // legitimate reason to, so the host never relays any of these to the others.
        public readonly HashSet<string> HostOnly = new HashSet<string>();

        public int MyPeer { get; private set; }

        /// <summary>
        /// Runs after the first scene loads and builds the whole network object once; the Instance
        /// check stops a second copy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Because of DefaultExecutionOrder(-200), Instance is set in Awake before other
            // scripts run.
            if (Instance != null) return;
            var go = new GameObject("Net");
            go.AddComponent<NetSession>();
            go.AddComponent<NetLobby>();
            go.AddComponent<NetAvatars>();
            go.AddComponent<NetChat>();
            go.AddComponent<TestPlayers>();
            go.AddComponent<NetShip>();
            go.AddComponent<NetItems>();
            go.AddComponent<NetCrew>();
        }

        void Awake()
        {
            Instance = this;
            // Without this the relay would stop being polled when the window loses focus, and
            // peers would stall.
            Application.runInBackground = true; // keep running when the window loses focus
            MyPeer = -1;
            Status = "Not connected.";
            LocalName = PlayerPrefs.GetString("net_name", "Crewman");
            // Division is kept in 0..2 to match the three division buttons, even if the saved
            // value is bad.
            LocalDivision = Mathf.Clamp(PlayerPrefs.GetInt("net_div", 0), 0, 2);
            LoadRelay();
        }

        void Start()
        {
            // Command-line overrides for scripted sessions.
            var args = Environment.GetCommandLineArgs();
            string joinCode = null;
            bool autoHost = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                // Each value flag uses the next argument; a flag at the end with nothing after it
                // is ignored.
                if (a == "-netname" && next != null) LocalName = Clean(next);
                else if (a == "-netdiv" && next != null)
                {
                    int d;
                    if (int.TryParse(next, out d)) LocalDivision = Mathf.Clamp(d, 0, 2);
                }
                else if (a == "-netrelay" && next != null) RelayAddress = next;
                else if (a == "-nethost") autoHost = true;
                else if (a == "-netjoin" && next != null) joinCode = next;
            }
            // Hosting wins over joining when both flags are given.
            if (autoHost) { StartHost(); return; }
            if (joinCode != null) StartJoin(joinCode);
        }

        void OnDestroy()
        {
            if (relay != null) relay.Close();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Closing here as well as in OnDestroy drops the relay link on quit; a second Close goes
        /// to the same client.
        /// </summary>
        void OnApplicationQuit() { if (relay != null) relay.Close(); }

        // --------------------------------------------------------------- the relay

        // The address lives in Config/relay.txt beside the game's data folder: one line,
        // host:port, changed without a build. If the file is absent, one is written with
        // the default.
        public static string RelayFile { get { return System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "Config", "relay.txt")); } }

        /// <summary>
        /// Only the first line that is neither blank nor a comment is used; a failure keeps the
        /// address already set.
        /// </summary>
        void LoadRelay()
        {
            try
            {
                string path = RelayFile;
                if (!System.IO.File.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    System.IO.File.WriteAllText(path,
                        "# Address of the relay server, host:port (see Relay/relay.py)\n" + DefaultRelay + "\n");
                }
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    RelayAddress = l;
                    break;
                }
            }
            catch (Exception e) { Debug.LogWarning("[Net] Could not read " + RelayFile + ": " + e.Message); }
        }

        // Called by the window when it closes: remember the name, the division, and the
        // relay, so the next session starts where this one ended.
        public void SaveSettings()
        {
            // An empty or blank name becomes the default, and a longer one is cut to 20
            // characters.
            LocalName = Clean(LocalName);
            PlayerPrefs.SetString("net_name", LocalName);
            PlayerPrefs.SetInt("net_div", LocalDivision);
            PlayerPrefs.Save();
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RelayFile));
                System.IO.File.WriteAllText(RelayFile,
                    "# Address of the relay server, host:port (see Relay/relay.py)\n" + RelayAddress.Trim() + "\n");
            }
            catch (Exception) { }
        }

        static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Crewman";
            s = s.Trim();
            return s.Length > 20 ? s.Substring(0, 20) : s;
        }

        /// <summary>
        /// Escapes only backslash and double quote for the hand-built hello JSON; null becomes an
        /// empty string.
        /// </summary>
        static string J(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        // "host:port" into its parts; false if the address is not that shape.
        static bool ParseRelay(string addr, out string host, out int port)
        {
            host = null; port = 0;
            if (string.IsNullOrWhiteSpace(addr)) return false;
            addr = addr.Trim();
            // The last colon is used, so "example.com:7777" gives host "example.com" and port
            // 7777; port must be 1..65535.
            int c = addr.LastIndexOf(':');
            if (c <= 0) return false;
            host = addr.Substring(0, c).Trim();
            return host.Length > 0 && int.TryParse(addr.Substring(c + 1).Trim(), out port) && port > 0 && port < 65536;
        }

        // --------------------------------------------------------------- lifecycle

        public void StartHost() { Begin(Mode.Host, null); }

        public void StartJoin(string code) { Begin(Mode.Client, code); }

        void Begin(Mode m, string code)
        {
            // Ignored unless offline, so a second click while connecting or online starts nothing.
            if (Current != Mode.Offline) return;
            string host; int port;
            if (!ParseRelay(RelayAddress, out host, out port))
            {
                SetStatus("The relay address must look like host:port, for example 203.0.113.5:7777.");
                return;
            }
            if (m == Mode.Client)
            {
                if (string.IsNullOrWhiteSpace(code)) { SetStatus("Type the join code first."); return; }
            }
            // Saving before connecting also cleans the name that goes into the hello.
            SaveSettings();
            wanted = m;
            Current = Mode.Connecting;
            // Say who we are to the relay, and which room to join.
            string hello = m == Mode.Host
                ? "{\"t\":\"host\",\"name\":\"" + J(LocalName) + "\",\"pw\":\"\"}"
                : "{\"t\":\"join\",\"room\":\"" + J(code.Trim().ToUpperInvariant()) + "\",\"name\":\"" + J(LocalName) + "\",\"pw\":\"\"}";
            relay = new RelayClient();
            relay.Connect(host, port, hello);
            SetStatus("Connecting to the relay at " + RelayAddress + " ...");
        }

        public void Leave(string reason)
        {
            if (relay != null) relay.Close();
            relay = null;
            // Leave also works as a reset: it returns to offline whatever state came before.
            Current = Mode.Offline;
            Roster.Clear();
            RoomCode = null;
            MyPeer = -1;
            SetStatus(string.IsNullOrEmpty(reason) ? "Not connected." : reason);
        }

        // Both ends are through the relay by the time this runs; what differs is that
        // the host is given a code, while a client already holds one and just announces
        // itself by name.
        void OnConnected()
        {
            RoomCode = relay.RoomCode;
            MyPeer = relay.MyId;
            // The roster is rebuilt from scratch. The host seats itself, while a client waits for
            // the host's roster.
            Roster.Clear();
            if (wanted == Mode.Host)
            {
                Current = Mode.Host;
                Roster.Add(Me());
                SetStatus("Hosting. Give this join code to the others: " + RoomCode);
                Debug.Log("[Net] Hosting room " + RoomCode + " as " + LocalName);
            }
            else
            {
                Current = Mode.Client;
                // The relay gives no roster to a client; the host learns of it only through this
                // hello.
                SendRaw(0, "hello", JsonUtility.ToJson(new HelloMsg { name = LocalName, div = LocalDivision }), 0);
                SetStatus("Joined " + RoomCode + ". Waiting for the host...");
                Debug.Log("[Net] Joined room " + RoomCode + " as peer " + MyPeer);
            }
        }

        NetPlayer Me()
        {
            var p = new NetPlayer { peer = MyPeer, name = LocalName, div = LocalDivision };
            // The host always takes the captain's role.
            Profiles.ApplyRole(p, Role.Captain);
            return p;
        }

        void Update()
        {
            if (relay == null) return;

            // Still waiting for the relay to seat us: just watch for the verdict.
            if (relay.State == RelayState.Handshake) relay.FinishHandshake();
            if (Current == Mode.Connecting)
            {
                if (relay.State == RelayState.Connected) OnConnected();
                else if (relay.State == RelayState.Failed)
                {
                    string why = relay.Error;
                    relay.Close(); relay = null;
                    Current = Mode.Offline;
                    SetStatus(string.IsNullOrEmpty(why) ? "Could not connect." : why);
                    Debug.Log("[Net] Connect failed: " + Status);
                }
                return;
            }

            // At most 500 messages are handled per frame; the rest wait for the next frame. The
            // relay check repeats because a RoomClosed message calls Leave and nulls it.
            for (int guard = 0; guard < 500; guard++) // drain, but never stall a frame
            {
                RelayIncoming inc;
                if (relay == null || !relay.TryDequeue(out inc)) break;
                Process(inc);
            }
        }

        void Process(RelayIncoming inc)
        {
            switch (inc.kind)
            {
                case RelayKind.PeerLeft:
                    // The host prunes here: a crewman who closes the game without leaving
                    // must not stay on the roster.
                    if (IsHost && Roster.RemoveAll(p => p.peer == inc.peer) > 0) BroadcastRoster();
                    break;
                case RelayKind.RoomClosed:
                    // The relay's close reason is shown as the status when it gives one.
                    Leave(inc.data != null && inc.data.Length > 0
                        ? System.Text.Encoding.UTF8.GetString(inc.data)
                        : "The host left the game.");
                    break;
                case RelayKind.Data:
                    NetMsg m = null;
                    try { m = JsonUtility.FromJson<NetMsg>(System.Text.Encoding.UTF8.GetString(inc.data)); }
                    catch (Exception) { }
                    if (m != null && !string.IsNullOrEmpty(m.t)) Receive(inc.peer, m);
                    break;
            }
        }

        void Receive(int relayPeer, NetMsg m)
        {
            if (IsHost)
            {
                int from = relayPeer; // the relay, not the payload, decides who sent this
                if (m.t == "hello") { HandleHello(from, m.j); return; }
                // Until a peer's hello is accepted, the host neither relays nor handles its
                // messages.
                if (Find(from) == null) return; // nobody who has not said hello

                // Host-only types are handled by the host but never fanned out.
                for (int i = 0; i < Roster.Count && !HostOnly.Contains(m.t); i++)
                {
                    int peer = Roster[i].peer;
                    // Fan the message out to everyone else through the relay, marked
                    // with the sender the relay reported.
                    if (peer > 0 && peer != from) SendRaw(peer, m.t, m.j, from);
                }
                Dispatch(from, m.t, m.j);
            }
            else if ((m.t == "roster" || m.t == "kick") && (relayPeer != 0 || m.f != 0)) return; // only the host's own seat issues these
            else if (m.t == "roster") ApplyRoster(m.j);
            else if (m.t == "kick") { Leave(m.j); if (m.j != null && m.j.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0) Enterprise.Update.UpdateChecker.CheckNow(true); }
            else if (m.f == MyPeer) return; // the host echoes a crewman's own packet back
            else Dispatch(m.f, m.t, m.j);
        }

        // ------------------------------------------------------------ message bus

        // One handler per message type; registering again replaces it. A handler that
        // throws is logged and does not stop the others.
        void Dispatch(int from, string type, string json)
        {
            Action<int, string> h;
            if (handlers.TryGetValue(type, out h))
            {
                try { h(from, json); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void On(string type, Action<int, string> handler) { handlers[type] = handler; }

        public void SendTo(int peer, string type, string json)
        {
            // Peer 0 is the host's own seat, so it is never a target here.
            if (!IsHost || peer <= 0) return; // a client talks to the host, through Send
            SendRaw(peer, type, json, MyPeer);
        }

        // A host sends to everyone; a client sends to the host, which relays each
        // message on to the other players.
        public void Send(string type, string json)
        {
            // Target 65535 is used for everyone in the room and target 0 for the host.
            if (IsHost) SendRaw(RelayClient.All, type, json, MyPeer);
            else if (IsClient) SendRaw(0, type, json, MyPeer);
        }

        void SendRaw(int target, string type, string json, int from = 0)
        {
            if (relay == null) return;
            var m = new NetMsg { t = type, f = from, j = json };
            relay.SendData(target, System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(m)));
        }

        public NetPlayer Find(int peer)
        {
            for (int i = 0; i < Roster.Count; i++)
                if (Roster[i].peer == peer) return Roster[i];
            return null;
        }

        void HandleHello(int peer, string json)
        {
            HelloMsg h = null;
            try { h = JsonUtility.FromJson<HelloMsg>(json); }
            catch (Exception) { }
            if (h == null) return;
            // A missing or wrong version is answered with a kick, and the peer is not added.
            if (h.version != Version)
            {
                SendRaw(peer, "kick", "Your game version does not match the host's. Get the latest build.");
                return;
            }
            var p = Find(peer);
            bool fresh = p == null;
            // A repeated hello updates the same entry instead of adding a duplicate.
            if (p == null) { p = new NetPlayer { peer = peer }; Roster.Add(p); }
            p.name = Clean(h.name);
            p.div = Mathf.Clamp(h.div, 0, 2);
            // The saved card is loaded only on the first hello, so a later hello does not reset
            // role or clearance.
            if (fresh) Profiles.Restore(p); // first hello: give them their saved card
            BroadcastRoster();
        }

        public void PushRoster() { if (IsHost) BroadcastRoster(); }

        // The host sends the whole roster to everyone.
        void BroadcastRoster()
        {
            var msg = new RosterMsg();
            // The live roster list is sent as it is; nothing is copied first.
            msg.players = Roster;

            Debug.Log("[Net] Roster: " + Roster.Count + " aboard");
            SendRaw(RelayClient.All, "roster", JsonUtility.ToJson(msg));
            Raise();
        }

        void ApplyRoster(string json)
        {
            RosterMsg msg = null;
            try { msg = JsonUtility.FromJson<RosterMsg>(json); }
            catch (Exception) { }
            if (msg == null) return;
            Roster.Clear();
            // The host's list replaces ours whole, including our own entry.
            Roster.AddRange(msg.players);
            foreach (var p in Roster)
                if (p.grants == null) p.grants = new List<string>(); // never leave a player without a grants list
            Debug.Log("[Net] Roster: " + Roster.Count + " aboard");
            // Roster.Count - 1 excludes ourselves; a roster of 2 gives "1 other".
            SetStatus("In room " + RoomCode + " with " + (Roster.Count - 1) + " other" + (Roster.Count == 2 ? "" : "s") + ".");
        }

        void SetStatus(string s) { Status = s; Raise(); }
        void Raise() { if (Changed != null) Changed(); }
    }
}
