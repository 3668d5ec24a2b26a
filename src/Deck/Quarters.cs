using System.Collections.Generic;
using System.IO;
using Enterprise.Net;
using UnityEngine;

namespace Enterprise.Deck
{
    // Officer quarters, staff level:
    // * each tier has its own cabins, each cabin holds a number of officers; they share one lock and one light
    //   circuit, beds are fixed
    // * cabins are assigned automatically in the order the officers come aboard, and the captain may move or evict anyone
    // * the people assigned to a cabin are its owners; anyone else may ring the bell and must wait
    // * who has been assigned is saved, so assignments and locks survive a reload
    [DefaultExecutionOrder(-80)]
    public class Quarters : MonoBehaviour
    {
        // how long the door stands open after it has been let in
        public const float LetInSeconds = 10f;
        // minimum spacing between bell presses from one visitor, so a held key does not ring the occupants to death
        const float RingCooldown = 3f;

        Dictionary<string, CabinView> views;
        bool hooked;
        bool stateDirty;
        bool wasClient;
        float sendTimer;
        float sigTimer;
        float fullTimer;
        // time at which each cabin's door stops being held open by someone standing at it
        readonly Dictionary<string, float> holdUntil = new Dictionary<string, float>();
        // time of the last moment anyone stood at each cabin's door
        readonly Dictionary<string, float> lastNear = new Dictionary<string, float>();
        readonly Dictionary<int, float> lastRing = new Dictionary<int, float>();
        readonly List<NetPlayer> offlinePlayers = new List<NetPlayer>();
        bool viewsDirty = true;
        string lastSig = "";

        struct Body { public NetPlayer p; public Vector3 pos; }
        readonly List<Body> bodies = new List<Body>();

        public QState State = new QState();
        public static Quarters Instance { get; private set; }

        // -----------------------------------------------------------------
        // Wiring
        // -----------------------------------------------------------------

        public void Init(Dictionary<string, CabinView> v)
        {
            views = v;
            Instance = this;
            // Cabin entries are created before Load, because restored locks are applied only to
            // cabins already present.
            foreach (var d in CabinList.All)
                State.cab.Add(new QCab { id = d.id });
            Load();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        static bool Authority
        {
            get
            {
                var ns = NetSession.Instance;
                // With no session, or as host, this instance decides everything, including in solo
                // play.
                return ns == null || !ns.IsClient;
            }
        }

        QOcc FindOcc(string playerName)
        {
            for (int i = 0; i < State.occ.Count; i++)
                if (string.Equals(State.occ[i].name, playerName, System.StringComparison.OrdinalIgnoreCase)) return State.occ[i];
            return null;
        }

        QCab FindCab(string id)
        {
            for (int i = 0; i < State.cab.Count; i++)
                if (State.cab[i].id == id) return State.cab[i];
            return null;
        }

        int Count(string cabinId)
        {
            int n = 0;
            for (int i = 0; i < State.occ.Count; i++)
                if (State.occ[i].cabin == cabinId) n++;
            return n;
        }

        bool BedTaken(string cabinId, int bed)
        {
            for (int i = 0; i < State.occ.Count; i++)
                if (State.occ[i].cabin == cabinId && State.occ[i].bed == bed) return true;
            return false;
        }

        int FirstFreeBed(CabinDef def)
        {
            for (int b = 0; b < def.beds; b++) if (!BedTaken(def.id, b)) return b;
            return -1;
        }

        // -----------------------------------------------------------------
        // Queries
        // -----------------------------------------------------------------

        public CabinView CabinAt(Vector3 world)
        {
            if (views == null) return null;
            foreach (var kv in views)
            {
                if (kv.Value != null && kv.Value.Inside(world)) return kv.Value;
            }
            return null;
        }

        public bool IsLocked(string cabinId) =>
            FindCab(cabinId) is QCab c && c.locked;

        public bool IsOccupant(string cabinId, string playerName) =>
            FindOcc(playerName) is QOcc o && o.cabin == cabinId;

        /// <summary>
        /// Beds are stored from 0 but shown from 1. A single-bed cabin shows only its label.
        /// </summary>
        static string BedText(CabinDef def, int bed) =>
            def.label + (def.beds > 1 ? ", bed " + (bed + 1) : "");

        public string Describe(string playerName)
        {
            var o = FindOcc(playerName);
            var def = o != null ? CabinList.Find(o.cabin) : null;
            if (def == null) return null;
            return BedText(def, o.bed) + (o.manual ? " (chosen by the captain)" : "");
        }

        public List<KeyValuePair<CabinDef, int>> FreeBeds()
        {
            var res = new List<KeyValuePair<CabinDef, int>>();
            foreach (var d in CabinList.All)
                for (int b = 0; b < d.beds; b++)
                    if (!BedTaken(d.id, b)) res.Add(new KeyValuePair<CabinDef, int>(d, b));
            return res;
        }

        // -----------------------------------------------------------------
        // Assignment algorithm
        // -----------------------------------------------------------------

        List<NetPlayer> Players()
        {
            var ns = NetSession.Instance;
            if (ns != null && ns.IsOnline) return ns.Roster;
            offlinePlayers.Clear();
            offlinePlayers.Add(Profiles.Local);
            return offlinePlayers;
        }

        NetPlayer PlayerByName(string name)
        {
            var roster = Players();
            for (int i = 0; i < roster.Count; i++)
                if (string.Equals(roster[i].name, name, System.StringComparison.OrdinalIgnoreCase)) return roster[i];
            return null;
        }

        // Runs on the host, and alone when playing by oneself. Adds and removes occupants as people come and go and
        // as their rank changes.
        void Reconcile()
        {
            var roster = Players();
            bool changed = false;

            // people who have gone away are not shown for ever: a temporary occupant who is no longer here
            // is dropped; permanent occupants stay because their cabin was saved
            if (State.occ.RemoveAll(o => o.temp && PlayerByName(o.name) == null) > 0) changed = true;

            for (int i = 0; i < roster.Count; i++)
            {
                var p = roster[i];
                if (p == null || string.IsNullOrEmpty(p.name)) continue;

                int tier = CabinList.TierOfRank(p.rank);
                var existing = FindOcc(p.name);

                // keep the rank the roster reports up to date, and whether the person is here only for the session
                if (existing != null)
                {
                    if (existing.rank != p.rank) { existing.rank = p.rank; changed = true; }
                    // A negative peer marks someone present only for this session. Such occupants
                    // are never written to the save.
                    bool temp = p.peer < 0;
                    if (existing.temp != temp) { existing.temp = temp; changed = true; }
                }

                // Removing the entry outright, rather than keeping an empty one, means regaining a
                // ranked tier later leads to a fresh automatic placement.
                if (tier < 0)
                {
                    // ranks without a tier: no cabin
                    if (existing != null)
                    {
                        State.occ.Remove(existing);
                        changed = true;
                        if (!string.IsNullOrEmpty(existing.cabin))
                            Note(p, "You no longer have quarters.",
                                 Tag(p) + " no longer has quarters.");
                    }
                    continue;
                }

                // An automatic occupant is moved only when their cabin's tier no longer matches
                // their rank's tier. A captain's choice is compared against the tier stored at
                // assignment, so it survives until the rank itself changes tier.
                bool needs = existing == null || (existing.manual ? existing.tier != tier : CabinList.TierOf(existing.cabin) != tier);
                if (!needs) continue;

                bool moved = existing != null;
                // The old entry is removed before Place runs, so the person's own bed counts as
                // free. They may be put back into the same cabin if it is still the right tier.
                if (existing != null) State.occ.Remove(existing);

                var placed = Place(p, tier);
                changed = true;
                if (placed == null)
                {
                    Note(p, "No free " + CabinList.TypeName(tier) + " for you.",
                         "No free " + CabinList.TypeName(tier) + " for " + Tag(p) + ".");
                    continue;
                }
                var def = CabinList.Find(placed.cabin);
                string verb = moved ? "moved to " : "assigned to ";
                Note(p, "You are " + verb + BedText(def, placed.bed) + ".", Tag(p) + " " + verb + BedText(def, placed.bed) + ".");
            }

            if (changed)
            {
                stateDirty = true;
                viewsDirty = true;
                Save();
            }
        }

        // Picks the cabin for a person of the given tier: fill a cabin of that tier already in use before opening
        // another
        QOcc Place(NetPlayer p, int tier)
        {
            CabinDef target = null;

            // if a cabin of that tier already has somebody in it, put the new person in the same cabin, filling it
            // to its number of beds before another cabin is opened
            foreach (var def in CabinList.All)
            {
                // A partly filled cabin is preferred. For example, with two cabins of two beds and
                // one officer in the first, the next officer gets the first cabin's other bed, not
                // the empty second cabin.
                if ((int)def.type == tier && Count(def.id) > 0 && Count(def.id) < def.beds)
                { target = def; break; }
            }

            // otherwise start with the first empty cabin of that tier
            if (target == null)
            {
                foreach (var def in CabinList.All)
                {
                    // A full cabin and a partly used one are both skipped here. Only a cabin with
                    // nobody in it opens.
                    if ((int)def.type == tier && Count(def.id) == 0) { target = def; break; }
                }
            }
            // No cabin of the tier had room. The caller reports it and the person stays without an
            // entry, so the next reconcile tries again.
            if (target == null) return null;

            // The first free bed need not be bed 0. A cabin whose bed 0 was vacated by a move or
            // eviction refills that gap first.
            var o = new QOcc { name = p.name, cabin = target.id, bed = FirstFreeBed(target), manual = false, tier = tier, rank = p.rank, temp = p.peer < 0 };
            State.occ.Add(o);
            return o;
        }

        // -----------------------------------------------------------------
        // Captain actions (host only)
        // -----------------------------------------------------------------

        public bool AssignManual(string playerName, string cabinId, int bed)
        {
            if (!Authority) return false;
            var def = CabinList.Find(cabinId);
            var p = PlayerByName(playerName);
            // The bed must lie in 0 to beds-1 of the chosen cabin, and the player must be on the
            // current roster, so absent officers cannot be placed by hand.
            if (def == null || p == null || bed < 0 || bed >= def.beds) return false;
            // An occupied bed is refused rather than swapped. The captain has to move or evict its
            // occupant first.
            if (BedTaken(cabinId, bed)) return false;

            // Whether the player had an entry decides the wording "moved" or "assigned". An
            // evicted officer's cabinless entry also counts as having one.
            bool was = FindOcc(playerName) != null;
            var ex = FindOcc(playerName);
            if (ex != null) State.occ.Remove(ex);
            State.occ.Add(new QOcc { name = p.name, cabin = cabinId, bed = bed, manual = true, tier = CabinList.TierOfRank(p.rank), rank = p.rank, temp = p.peer < 0 });
            stateDirty = true;
            viewsDirty = true;
            Save();
            string where = BedText(def, bed);
            Note(p, "You are " + (was ? "moved to " : "assigned to ") + where + ".", Tag(p) + " " + (was ? "moved to " : "assigned to ") + where + ".");
            return true;
        }

        public bool Evict(string playerName)
        {
            if (!Authority) return false;
            var o = FindOcc(playerName);
            var def = o != null ? CabinList.Find(o.cabin) : null;
            if (o == null || def == null) return false;
            var p = PlayerByName(playerName);
            State.occ.Remove(o);
            string where = BedText(def, o.bed);
            // kept without a cabin as a manual entry of their tier, so the next reconcile does not place them again
            if (p != null)
            {
                // The empty cabin and manual flag together make this entry survive Reconcile and
                // Load without being placed again.
                State.occ.Add(new QOcc { name = p.name, cabin = "", bed = 0, manual = true, tier = CabinList.TierOfRank(p.rank), rank = p.rank, temp = p.peer < 0 });
                Note(p, "You were evicted from " + where + ".", Tag(p) + " was evicted from " + where + ".");
            }
            else AddLine(playerName + " was evicted from " + where + ".");
            stateDirty = true;
            viewsDirty = true;
            Save();
            return true;
        }

        // Officers who were assigned permanently and are no longer on the ship: kept where they were in case they come back
        public List<QOcc> Absent()
        {
            var res = new List<QOcc>();
            foreach (var o in State.occ)
                if (!string.IsNullOrEmpty(o.cabin) && !o.temp && PlayerByName(o.name) == null) res.Add(o);
            return res;
        }

        public string CabinLabel(string cabinId)
        {
            var def = CabinList.Find(cabinId);
            return def == null ? cabinId : def.label;
        }

        static string Tag(NetPlayer p) => Profiles.Tag(p);

        void AddLine(string text)
        {
            var ns = NetSession.Instance;
            var chat = ns != null ? ns.GetComponent<NetChat>() : null;
            if (chat != null) chat.AddLine("<color=#9FD0F2>[QUARTERS]</color> " + Padd.UiKit.Esc(text));
        }

        // a result of an action, told to the person it is about: on their own screen when it concerns themselves,
        // otherwise on the host's screen and to that person as a private notice
        void Note(NetPlayer p, string forPlayer, string forHost)
        {
            var ns = NetSession.Instance;
            // When playing alone, or when the player is the host themself, the player's line is
            // shown locally and nothing is sent.
            if (ns == null || !ns.IsOnline || p.peer == ns.MyPeer) { AddLine(forPlayer); return; }
            AddLine(forHost);
            // Only positive peers receive a private notice. Peer 0 is the host and negative peers
            // are never messaged.
            if (p.peer > 0) ns.SendTo(p.peer, "q_note", JsonUtility.ToJson(new QTextMsg { text = forPlayer }));
        }

        // -----------------------------------------------------------------
        // Intercom
        // -----------------------------------------------------------------

        // a short caption in the middle of the screen
        public void ShowHint(string text)
        {
            hint = text;
            hintUntil = Time.unscaledTime + 2.5f;
        }

        // the answer goes back to whoever asked: shown here if that is this player, otherwise sent to their
        // screen as a caption
        void Reply(int peer, string text)
        {
            var ns = NetSession.Instance;
            if (ns == null || !ns.IsOnline || peer == ns.MyPeer) { ShowHint(text); return; }
            // A non-positive peer that is not the local one gets no caption at all.
            if (peer > 0) ns.SendTo(peer, "q_hint", JsonUtility.ToJson(new QTextMsg { text = text }));
        }

        // where everybody is: the local player, and the others by their avatars
        void CollectBodies()
        {
            bodies.Clear();
            var ns = NetSession.Instance;
            if (pc == null) pc = Missions.ShipLink.Player();
            if (pc != null) bodies.Add(new Body { p = Profiles.Local, pos = pc.transform.position });
            if (ns != null && ns.IsOnline && NetAvatars.Instance != null)
                foreach (var a in NetAvatars.Instance.All)
                {
                    if (a == null) continue;
                    var pl = ns.Find(a.Peer);
                    if (pl != null) bodies.Add(new Body { p = pl, pos = a.transform.position });
                }
        }

        // Runs on the host. Horizontal distance is what makes the door open: the frame is a doorway,
        // not a point you must stand exactly on.
        void HostDoors()
        {
            CollectBodies();
            float now = Time.time;
            for (int i = 0; i < State.cab.Count; i++)
            {
                var c = State.cab[i];
                if (!views.TryGetValue(c.id, out var v)) continue;
                var door = v.DoorWorld;

                bool near = false;
                for (int j = 0; j < bodies.Count && !near; j++)
                {
                    Vector3 d = bodies[j].pos - door;
                    // A body more than 2.5 units above or below the door never counts, so someone
                    // on another deck does not open it.
                    if (Mathf.Abs(d.y) > 2.5f) continue;
                    d.y = 0f;
                    // Squared lengths are compared, so the horizontal radius here is 1.4 units.
                    if (d.sqrMagnitude > CabinDoor.Radius * CabinDoor.Radius) continue;
                    // Only occupants who also pass the cabin's access check open the door by
                    // standing near it. A visitor must ring and be let in.
                    if (!IsOccupant(c.id, bodies[j].p.name)) continue;
                    if (!Access.AccessCheck.Check(bodies[j].p, v.access).allowed) continue;
                    near = true;
                }
                if (near) lastNear[c.id] = now;

                lastNear.TryGetValue(c.id, out float last);
                holdUntil.TryGetValue(c.id, out float until);
                // The door stays open 0.7 s after the last nearby occupant steps away, which keeps
                // it from flickering at the edge of the radius. It also stays open until any
                // let-in or exit hold runs out.
                bool open = near || now < last + 0.7f || now < until;
                // The state is marked for sending only when a door actually changes, not every
                // frame.
                if (open != c.open) { c.open = open; stateDirty = true; }
            }
        }

        // the bell at this cabin was pressed: occupants who are inside the cabin hear the chime and see the note;
        // the ringer is told whether anyone was reached, or that the door is locked
        void Ring(string cabinId, NetPlayer visitor, int visitorPeer)
        {
            if (FindCab(cabinId) is not QCab c || visitor == null || !views.TryGetValue(cabinId, out var v)) return;

            // The cooldown is keyed by the ringer's peer and checked before the lock test, so the
            // "Door locked" reply is rate-limited too.
            if (lastRing.TryGetValue(visitorPeer, out float last) && Time.unscaledTime - last < RingCooldown) return;
            lastRing[visitorPeer] = Time.unscaledTime;

            // A locked door rings nobody. The visitor only hears that it is locked.
            if (c.locked) { Reply(visitorPeer, "Door locked"); return; }

            CollectBodies();
            string text = "[DOOR] " + Tag(visitor) + " is at your door";
            bool reached = false;
            for (int i = 0; i < bodies.Count; i++)
            {
                var p = bodies[i].p;
                if (!IsOccupant(cabinId, p.name)) continue;
                // Occupants elsewhere on the ship are not rung. Only those standing inside the
                // cabin's volume hear the chime.
                if (!v.Inside(bodies[i].pos)) continue;
                reached = true;
                RingOccupant(p, v, text);
            }
            // Whoever rang always gets an answer, so they know whether to wait.
            Reply(visitorPeer, reached ? "Doorbell rung" : "No answer");
        }

        void RingOccupant(NetPlayer o, CabinView v, string text)
        {
            var ns = NetSession.Instance;
            if (ns == null || !ns.IsOnline || o.peer == ns.MyPeer) { ShowRing(v, text); return; }
            if (o.peer > 0) ns.SendTo(o.peer, "q_ring", JsonUtility.ToJson(new QRingMsg { cabin = v.def.id, text = text }));
        }

        void ShowRing(CabinView v, string text)
        {
            var ns = NetSession.Instance;
            var chat = ns != null ? ns.GetComponent<NetChat>() : null;
            // The "[DOOR] " prefix is stripped because the coloured tag added here already marks
            // the line.
            if (chat != null) chat.AddLine("<color=#F2A93B>[DOOR]</color> " + Padd.UiKit.Esc(text.Replace("[DOOR] ", "")));
            if (v != null) v.Chime();
        }

        // only someone the cabin's access allows may operate the cabin's own lock and lights; else the control
        // replies "Access denied"
        void ToggleLock(string cabinId, NetPlayer who, int peer)
        {
            if (FindCab(cabinId) is not QCab c || who == null || !views.TryGetValue(cabinId, out var v)) return;
            if (!Access.AccessCheck.Check(who, v.access).allowed) { Reply(peer, "Access denied: only the occupants can use this lock"); return; }
            c.locked = !c.locked;
            stateDirty = true;
            viewsDirty = true;
            Save();
            Reply(peer, c.locked ? "Door locked" : "Door unlocked");
        }

        // the owner enters without answering the door
        void Enter(string cabinId, NetPlayer who, int peer)
        {
            if (who == null || !views.TryGetValue(cabinId, out var v)) return;
            if (!Access.AccessCheck.Check(who, v.access).allowed) { Reply(peer, "Access denied"); return; }
            holdUntil[cabinId] = Time.time + LetInSeconds;
            Reply(peer, "Door open");
        }

        // the exit control opens the door for anybody, so that nobody is left behind by a lock
        void ExitDoor(string cabinId, int peer)
        {
            if (FindCab(cabinId) == null) return;
            holdUntil[cabinId] = Time.time + LetInSeconds;
            Reply(peer, "Door open");
        }

        void ToggleLights(string cabinId, int bit, NetPlayer who, int peer)
        {
            if (FindCab(cabinId) is not QCab c || who == null || !views.TryGetValue(cabinId, out var v)) return;
            if (!Access.AccessCheck.Check(who, v.access).allowed) { Reply(peer, "Access denied: only the occupants can use the lights"); return; }
            // Bit 255 is the all-lights control. If any light in the cabin's group is on, all of
            // them go off. Only when all are already off do they all come on.
            if (bit == CabinPanels.AllLights)
                c.lightsOff = (c.lightsOff & v.groupMask) != v.groupMask ? v.groupMask : 0;
            else
                c.lightsOff ^= 1 << bit;
            // Lights are shared with others but not saved. Save writes only assignments and locks.
            stateDirty = true;
            viewsDirty = true;
        }

        // an occupant answers the bell: the door is held open for the visitor
        void LetIn(string cabinId, NetPlayer who, int peer)
        {
            // Only assignment counts here, not the access check. A let-in controls whoever is at
            // the door, not the owner's own entry.
            if (who == null || !IsOccupant(cabinId, who.name)) { Reply(peer, "Only the occupants can let visitors in"); return; }
            holdUntil[cabinId] = Time.time + LetInSeconds;
            Reply(peer, "Door open for " + (int)LetInSeconds + " seconds");
        }

        // -----------------------------------------------------------------
        // Net hooks
        // -----------------------------------------------------------------

        void Hook(NetSession ns)
        {
            ns.On("qstate", OnState);
            // Notices, captions and rings are accepted only from peer 0, the host. Anything else
            // claiming to carry them is ignored.
            ns.On("q_note", (from, json) => { if (from == 0) { var t = Parse<QTextMsg>(json); if (t != null) AddLine(t.text); } });
            ns.On("q_hint", (from, json) => { if (from == 0) { var t = Parse<QTextMsg>(json); if (t != null) ShowHint(t.text); } });
            ns.On("q_ring", (from, json) =>
            {
                if (from != 0) return;
                var m = Parse<QRingMsg>(json);
                if (m != null && views.TryGetValue(m.cabin, out var v)) ShowRing(v, m.text);
            });
            // These requests are marked host-only before their handlers are registered.
            foreach (var t in new[] { "q_lock", "q_bell", "q_answer", "q_enter", "q_light", "q_exit" }) ns.HostOnly.Add(t);
            ns.On("q_lock", (from, json) => HostRequest("lock", from, json));
            ns.On("q_bell", (from, json) => HostRequest("bell", from, json));
            ns.On("q_answer", (from, json) => HostRequest("answer", from, json));
            ns.On("q_enter", (from, json) => HostRequest("enter", from, json));
            ns.On("q_exit", (from, json) => HostRequest("exit", from, json));
            ns.On("q_light", (from, json) => HostRequest("light", from, json));
            hooked = true;
        }

        static T Parse<T>(string json) where T : class
        {
            try { return JsonUtility.FromJson<T>(json); }
            catch (System.Exception) { return null; }
        }

        void HostRequest(string kind, int from, string json)
        {
            var ns = NetSession.Instance;
            // Clients also register these handlers, so the host check here keeps them from acting
            // on a request.
            if (ns == null || !ns.IsHost) return;
            var m = Parse<QCabMsg>(json);
            var who = ns.Find(from);
            // An unknown cabin id, an unparsable message or an unknown sender ends the request
            // with no reply.
            if (m == null || who == null || FindCab(m.cabin) == null) return;
            if (kind == "lock") ToggleLock(m.cabin, who, from);
            else if (kind == "bell") Ring(m.cabin, who, from);
            else if (kind == "enter") Enter(m.cabin, who, from);
            else if (kind == "exit") ExitDoor(m.cabin, from);
            else if (kind == "light") ToggleLights(m.cabin, m.bit, who, from);
            else LetIn(m.cabin, who, from);
        }

        void OnState(int from, string json)
        {
            var ns = NetSession.Instance;
            // Only a client accepts state, and only from the host. The host never overwrites its
            // own authoritative copy.
            if (ns == null || !ns.IsClient || from != 0) return;
            var s = Parse<QState>(json);
            if (s == null) return;
            // The whole state is replaced, not merged. Each message is a full snapshot.
            State = s;
            viewsDirty = true;
        }

        // -----------------------------------------------------------------
        // Per-frame
        // -----------------------------------------------------------------

        void Update()
        {
            var ns = NetSession.Instance;
            if (ns == null || views == null) return;
            if (!hooked) Hook(ns);

            bool isClient = ns.IsClient;
            // This runs once, on the frame a client stops being one. The host's state must not
            // linger in a solo game.
            if (wasClient && !isClient)
            {
                // the player has left the session: roll back to their own saved quarters
                State.occ.Clear();
                // Locks, doors and lights are cleared first, because Load only ever sets locks and
                // adds occupants.
                foreach (var c in State.cab) { c.locked = false; c.open = false; c.lightsOff = 0; }
                Load();
                viewsDirty = true;
                // Clearing the signature forces a roster check and reconcile on this same frame.
                lastSig = "";
            }
            wasClient = isClient;

            // The roster is looked at only a few times a second.
            sigTimer -= Time.unscaledDeltaTime;
            if (sigTimer <= 0f)
            {
                sigTimer = 0.4f;
                string sig = RosterSignature();
                if (sig != lastSig)
                {
                    // someone joined: send the state promptly rather than waiting for the next change
                    if (!isClient && ns.IsOnline && ns.Roster.Count > 1 && lastSig.Length < sig.Length) stateDirty = true;
                    lastSig = sig;
                    viewsDirty = true;
                    // Clients never reconcile. They wait for the host's snapshot.
                    if (!isClient) Reconcile();
                }
            }

            if (!isClient)
            {
                HostDoors();
                sendTimer -= Time.unscaledDeltaTime;
                fullTimer += Time.unscaledDeltaTime;
                // sent only when somebody is aboard to receive it, and sent in full rather than as a change, so that
                // a message lost on the way does not leave somebody's screen showing the cabin wrong
                if (ns.IsHost && ns.Roster.Count > 1 && ((stateDirty && sendTimer <= 0f) || fullTimer > 10f))
                {
                    ns.Send("qstate", JsonUtility.ToJson(State));
                    stateDirty = false;
                    fullTimer = 0f;
                    sendTimer = 0.1f;
                }
                else if (!ns.IsHost) stateDirty = false;
            }

            Apply();
            UpdateAim(ns);
        }

        string RosterSignature()
        {
            var sb = new System.Text.StringBuilder();
            var roster = Players();
            for (int i = 0; i < roster.Count; i++) sb.Append(roster[i].name).Append(':').Append(roster[i].rank).Append(roster[i].peer < 0 ? "t" : "").Append(';');
            return sb.ToString();
        }

        void Apply()
        {
            // doors
            for (int i = 0; i < State.cab.Count; i++)
            {
                if (!views.TryGetValue(State.cab[i].id, out var v) || v.door == null) continue;
                // Door states are pushed every frame because HostDoors changes them continuously.
                // Names, lights and owners are rebuilt only when something marked the views dirty.
                v.door.hostOpen = State.cab[i].open;
            }
            if (!viewsDirty) return;
            viewsDirty = false;

            foreach (var def in CabinList.All)
            {
                if (!views.TryGetValue(def.id, out var v)) continue;
                var c = FindCab(def.id);
                if (c != null) v.ApplyLights(c.lightsOff);

                var names = new List<QOcc>();
                foreach (var o in State.occ) if (o.cabin == def.id) names.Add(o);
                // Sorting by bed keeps both the name order and the primary owner stable across
                // rebuilds.
                names.Sort((a, b) => a.bed.CompareTo(b.bed));
                string text = "";
                for (int i = 0; i < names.Count; i++)
                {
                    var p = PlayerByName(names[i].name);
                    // Someone absent from the roster has no division to look up, so a fixed colour
                    // is used.
                    string col = p != null ? Divisions.Hex(Profiles.DivOf(p)) : "FFEFCC";
                    // Clamping keeps a stored or received rank from indexing past the short-rank
                    // table.
                    int r = Mathf.Clamp(names[i].rank, 0, Profiles.RankShort.Length - 1);
                    text += (i > 0 ? "\n" : "") + "<color=#" + col + ">" + Padd.UiKit.Esc(Profiles.RankShort[r] + ". " + names[i].name) + "</color>";
                }
                if (names.Count == 0) text = "<color=#7A8A99>VACANT</color>";
                v.SetNames(text);

                // owners = the people assigned to the cabin
                v.access.ownerName = names.Count > 0 ? names[0].name : "";
                v.access.extraOwners.Clear();
                for (int i = 1; i < names.Count; i++) v.access.extraOwners.Add(names[i].name);
            }
        }

        // -----------------------------------------------------------------
        // Interaction (player side)
        // -----------------------------------------------------------------

        // lets other fixtures show a caption the same way
        public static void Hint(string text)
        {
            if (Instance != null) Instance.ShowHint(text);
        }

        // the control being aimed at right now, `null` for none
        public static DeckControl Aimed => Instance != null ? Instance.aimed : null;

        DeckControl aimed;
        Camera cam;
        Player.PlayerController pc;
        string hint;
        float hintUntil;
        GUIStyle promptStyle, hintStyle;

        void UpdateAim(NetSession ns)
        {
            aimed = null;
            DeckPanel.SetAimed(1, null);
            if (cam == null) cam = Camera.main;
            if (pc == null) pc = Missions.ShipLink.Player();
            if (cam == null || pc == null) return;
            var padd = Padd.PaddHost.Instance;
            // Aiming is skipped while the player is seated, typing, using the PADD, travelling by
            // lift or disabled. A press in those states does nothing here.
            if ((padd != null && padd.IsBusy) || Player.PlayerController.CurrentSeat != null || NetChat.IsTyping || !pc.enabled || Turbolift.Travelling) return;

            var ray = new Ray(cam.transform.position, cam.transform.forward);
            // Reach is 2.4 units and trigger colliders are ignored. All hits are gathered rather
            // than the first, so the nearest usable one can be picked after filtering.
            var hits = Physics.RaycastAll(ray, 2.4f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Collider bestCol = null;
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                // Hits on character controllers, the player's own body or other avatars, and on
                // anything under the camera, are skipped so they cannot block a control.
                if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                if (h.collider.transform.IsChildOf(cam.transform)) continue;
                if (h.distance < best) { best = h.distance; bestCol = h.collider; }
            }
            // The control must sit on the nearest collider itself. A control component on a parent
            // is not found.
            aimed = bestCol != null ? bestCol.GetComponent<DeckControl>() : null;
            if (aimed == null) return;

            Player.PlayerController.InteractClaimed = true;
            Player.PlayerController.CrosshairHot = true;
            DeckPanel.SetAimed(1, aimed.gameObject);
            if (Missions.PadInput.InteractKey || Missions.PadInput.ClickDown)
                Use(aimed, ns);
        }

        void Use(DeckControl c, NetSession ns)
        {
            // replicators handle their own presses
            if (c.replicator != null)
            {
                c.replicator.Press(c);
                return;
            }
            string cabin = c.cabin.def.id;
            var p = Profiles.Local;
            bool host = Authority;
            int mine = ns.MyPeer;
            var msg = new QCabMsg { cabin = cabin };

            if (c.kind == DoorControl.Bell)
            {
                if (host) Ring(cabin, p, mine); else ns.Send("q_bell", JsonUtility.ToJson(msg));
            }
            else if (c.kind == DoorControl.Exit)
            {
                if (host) ExitDoor(cabin, mine); else ns.Send("q_exit", JsonUtility.ToJson(msg));
            }
            else if (c.kind == DoorControl.Enter)
            {
                if (host) Enter(cabin, p, mine); else ns.Send("q_enter", JsonUtility.ToJson(msg));
            }
            else if (c.kind == DoorControl.Lights)
            {
                msg.bit = c.bit;
                if (host) ToggleLights(cabin, c.bit, p, mine);
                else
                {
                    // The client checks access locally only to answer at once. The host checks
                    // again when the request arrives.
                    if (!Access.AccessCheck.Mine(c.cabin.access).allowed) { ShowHint("Access denied: only the occupants can use the lights"); return; }
                    ns.Send("q_light", JsonUtility.ToJson(msg));
                }
            }
            else if (c.kind == DoorControl.Comms)
            {
                CabinPanels.Hail(c.cabin);
                ShowHint("Bridge hailed");
            }
            else if (c.kind == DoorControl.Report)
            {
                CabinPanels.Report(c.cabin);
                ShowHint("Status report sent to the ship channel");
            }
            else if (c.kind == DoorControl.LetIn)
            {
                if (host) LetIn(cabin, p, mine);
                else { if (!IsOccupant(cabin, p.name)) { ShowHint("Only the occupants can let visitors in"); return; } ns.Send("q_answer", JsonUtility.ToJson(msg)); }
            }
            else
            {
                if (host) ToggleLock(cabin, p, mine);
                else
                {
                    if (!Access.AccessCheck.Mine(c.cabin.access).allowed) { ShowHint("Access denied: only the occupants can use this lock"); return; }
                    ns.Send("q_lock", JsonUtility.ToJson(msg));
                }
            }
        }

        // the prompt above the crosshair, telling apart a locked door and an open one
        string PromptFor(DeckControl c)
        {
            // replicators give their own prompt
            if (c.replicator != null) return c.replicator.Prompt(c);
            var st = FindCab(c.cabin.def.id);
            bool locked = st != null && st.locked;
            if (c.kind == DoorControl.Bell) return "Press E - ring the doorbell" + (locked ? " (door is locked)" : "");
            if (c.kind == DoorControl.LetIn) return "Press E - let the visitor in (door opens for " + (int)LetInSeconds + " s)";
            if (c.kind == DoorControl.Enter) return "Press E - open the door (if you may enter)";
            if (c.kind == DoorControl.Exit) return "Press E - open the door and leave";
            if (c.kind == DoorControl.Lights) return "Press E - lights " + (c.cabin.LightsOn(c.bit) ? "off" : "on");
            if (c.kind == DoorControl.Comms) return "Press E - hail the bridge";
            if (c.kind == DoorControl.Report) return "Press E - send a status report to the ship channel";
            return "Press E - " + (locked ? "unlock" : "lock") + " the door (" + (locked ? "locked" : "unlocked") + ")";
        }

        void OnGUI()
        {
            if (aimed != null)
            {
                if (promptStyle == null)
                {
                    promptStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
                    promptStyle.normal.textColor = new Color(1f, 0.75f, 0.40f);
                }
                GUI.Label(new Rect(0f, Screen.height * 0.72f, Screen.width, 40f), PromptFor(aimed), promptStyle);
            }
            if (!string.IsNullOrEmpty(hint) && Time.unscaledTime < hintUntil)
            {
                if (hintStyle == null)
                {
                    hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
                    hintStyle.normal.textColor = new Color(1f, 0.55f, 0.42f);
                }
                var col = GUI.color;
                // The caption fades out over its last second, because alpha is the remaining time
                // clamped to 0..1.
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(hintUntil - Time.unscaledTime));
                GUI.Label(new Rect(0f, Screen.height * 0.5f + 22f, Screen.width, 30f), hint, hintStyle);
                GUI.color = col;
            }
        }

        // -----------------------------------------------------------------
        // Persistence
        // -----------------------------------------------------------------

        static string FilePath => Path.Combine(Application.persistentDataPath, "Saves", "quarters.json");

        // Only permanent arrangements are saved: temporary occupants are left out, so a restart after a session
        // shows only what was saved.
        void Save()
        {
            if (!Authority) return;
            try
            {
                var f = new QSave();
                // Temporary occupants are left out, so on a reload the only entries are permanent
                // ones.
                foreach (var o in State.occ) if (!o.temp) f.occ.Add(o);
                foreach (var c in State.cab) if (c.locked) f.locked.Add(c.id);
                // The folder is created first because it may not exist on a fresh install. Any I/O
                // failure is only logged.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonUtility.ToJson(f, true));
            }
            catch (System.Exception x) { Debug.LogWarning("[Deck] Could not save quarters: " + x.Message); }
        }

        void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                var f = JsonUtility.FromJson<QSave>(File.ReadAllText(FilePath));
                if (f == null) return;
                foreach (var o in f.occ)
                {
                    var def = CabinList.Find(o.cabin);
                    // an evicted officer: no cabin of their own, only a tier
                    if (string.IsNullOrEmpty(o.cabin) && o.manual && !string.IsNullOrEmpty(o.name) && FindOcc(o.name) == null)
                    { o.temp = false; State.occ.Add(o); }
                    else if (def != null && o.bed >= 0 && o.bed < def.beds && !string.IsNullOrEmpty(o.name) && !BedTaken(o.cabin, o.bed) && FindOcc(o.name) == null)
                    { o.temp = false; State.occ.Add(o); }
                }
                // Lock ids for cabins that no longer exist are ignored.
                foreach (var id in f.locked) if (FindCab(id) != null) FindCab(id).locked = true;
                Debug.Log("[Deck] Quarters restored: " + State.occ.Count + " occupants, " + f.locked.Count + " locked doors.");
            }
            catch (System.Exception x) { Debug.LogWarning("[Deck] Could not read quarters: " + x.Message); }
        }
    }
}
