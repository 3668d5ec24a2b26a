using System.Collections.Generic;
using Enterprise.Access;
using Enterprise.Missions;
using Enterprise.Padd;
using Enterprise.Player;
using UnityEngine;

namespace Enterprise.Net {
// Host-side bench of test players: roster entries with negative peer ids that
// the normal pipeline already handles. Their poses are injected into
// NetAvatars, so everyone sees them standing in front of the host or seated at
// a station. They can also queue access requests.
public class TestPlayers : MonoBehaviour {
    public static TestPlayers Instance { get; private set; }
    public int Count => fakes.Count;
    readonly List<Fake> fakes = new List<Fake>();
    int nextId = 1;
    float sendTimer;
    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
    void Update() {
        var ns = NetSession.Instance;
        if (PadInput.DebugPressed(11)) AddGuest();
        // On a client, or with no session, the bench is emptied every frame. Only the host keeps
        // fakes, and the debug key still routes through AddGuest, which reports the problem.
        if (ns == null || !ns.IsHost) { fakes.Clear(); return; }
        // Bench entries whose roster peer has gone, for example after a roster reset, are dropped
        // so that no avatar is injected for a missing player.
        fakes.RemoveAll(f => ns.Find(f.peer) == null);
        sendTimer -= Time.deltaTime;
        if (sendTimer > 0 || NetAvatars.Instance == null) return;
        // Poses are re-injected five times a second rather than every frame. NetAvatars sees each
        // fake as a remote peer sending position updates at that rate.
        sendTimer = 0.2f;
        foreach (var f in fakes) NetAvatars.Instance.Inject(f.peer, Pos(ns, f));
    }
    // Park the newest test player at a free seat of the given station, or
    // stand them up if they are already seated.
    public void ToggleSit(string stationObjectName) {
        var f = Newest();
        if (f == null) return;
        if (f.seat != null) { f.seat = null; return; }       // stand up
        var root = GameObject.Find(stationObjectName);
        if (root == null) return;
        foreach (var t in root.GetComponentsInChildren<Transform>()) {
            // The host's own seat is skipped so a bot never lands on top of the local player.
            if (t.name != "SitPoint" || t == PlayerController.CurrentSeat) continue;
            bool taken = false;                               // never on another
            foreach (var o in fakes) if (o.seat == t) taken = true; // bot's seat
            if (taken) continue;
            f.seat = t;
            return;
        }
    }
    // Pose for one fake: standing at its spot, or seated at its seat, plus a
    // claim when the seat has an access point above it; the operates flag is
    // set when the bot passes the access check and nobody else holds the point.
    PosMsg Pos(NetSession ns, Fake f) {
        var p = new PosMsg();
        var pos = f.pos; float yaw = f.yaw;
        if (f.seat != null) {
            // The avatar root sits 0.98 m below the SitPoint, so the seated pose lines up with the
            // seat.
            pos = f.seat.position + Vector3.up * -0.98f;
            yaw = f.seat.eulerAngles.y;
            p.seated = true;
            p.sp = StationGate.SeatPath(f.seat);
            var pt = AccessPoint.Above(f.seat);
            if (pt != null) {
                p.st = pt.Id;
                bool localClaimed = StationGate.LocalOperates && StationGate.MyPoint == pt;
                var remote = StationGate.RemoteOperator(pt.Id);
                // The operates flag needs all three conditions. The bot must pass the access
                // check, the host must not operate this point locally, and any remote operator
                // must be this same fake. Two holders are never reported for one point.
                p.op = AccessCheck.Check(ns.Find(f.peer), pt).allowed == true
                       && !localClaimed && (remote == null || remote.Peer == f.peer);
            }
        }
        p.x = pos.x; p.y = pos.y; p.z = pos.z; p.yaw = yaw;
        return p;
    }

    public void AddGuest() {
        var ns = NetSession.Instance;
        if (ns == null || !ns.IsHost) { Say("Test players: host a game first (F10)."); return; }
        // mix divisions round-robin
        int id = nextId++;
        // Peer ids are negated so they cannot clash with real peers. The first guest gets -1 and
        // div 1, the second gets -2 and div 2, and the third gets -3 and div 0.
        var p = new NetPlayer { peer = -id, name = "Test" + id, div = id % 3 };
        Profiles.Restore(p);
        ns.Roster.Add(p);                                     // direct: not sent to the fake
        var f = new Fake { peer = p.peer };
        var local = NetAvatars.Instance != null ? NetAvatars.Instance.LocalPlayer : null;
        if (local != null) {                                  // stand a couple of metres in front
            // The side offset cycles -1, 0, +1 times 0.8 m by bench size, so three guests stand in
            // a row instead of stacking.
            var side = local.right * ((fakes.Count % 3) - 1) * 0.8f;
            f.pos = local.position + local.forward * 2f + side;
            // Adding 180° turns the fake to face the host.
            f.yaw = local.eulerAngles.y + 180f;
        }
        fakes.Add(f);
        ns.PushRoster();                                      // joiners see them now
        Debug.Log("[Net] Test player added: " + Profiles.Tag(p));
    }
    // A test player with the doctor role, already sitting at Station_Medical.
    public void AddDoctor() {
        var ns = NetSession.Instance;
        if (ns == null || !ns.IsHost) { Say("Test players: host a game first (F10)."); return; }
        int id = nextId++;
        var p = new NetPlayer { peer = -id, name = "TestDoc" + id, div = 2 };
        Profiles.Restore(p);
        Profiles.ApplyRole(p, Role.Doctor);
        ns.Roster.Add(p);
        var f = new Fake { peer = p.peer };
        var local = NetAvatars.Instance != null ? NetAvatars.Instance.LocalPlayer : null;
        if (local != null) {                                  // ~2 m in front: "nearby"
            f.pos = local.position + local.forward * 2f;
            f.yaw = local.eulerAngles.y + 180f;
        }
        fakes.Add(f);
        ns.PushRoster();
        Debug.Log("[Net] Test doctor added: " + Profiles.Tag(p));
        // ToggleSit acts on the newest fake, which is this doctor. A fresh fake has no seat, so
        // the call seats it rather than standing it up.
        ToggleSit("Station_Medical");                         // medical IS the doctor's station
    }
    // fake-request access for the newest test player
    public void Ask(string accessId) {
        var f = Newest();
        if (f != null) AccessRequests.Add(f.peer, accessId);
    }
    // whether the newest test player is parked at a seat
    public bool NewestSeated => Newest() is Fake f && f.seat != null;
    // the roster entry registered for the newest test player
    public NetPlayer NewestPlayer {
        get { var f = Newest(); return f == null || NetSession.Instance == null ? null : NetSession.Instance.Find(f.peer); }
    }
    public void RemoveAll() {                                 // host: clear the bench
        var ns = NetSession.Instance;
        // The bench is cleared even on a client, so local state is always reset.
        fakes.Clear();
        if (ns == null || !ns.IsHost) return;
        // Every negative-peer entry is removed, not only tracked fakes. The roster is pushed only
        // when something was actually removed.
        if (ns.Roster.RemoveAll(p => p.peer < 0) > 0) ns.PushRoster();
    }
    Fake Newest() => fakes.Count > 0 ? fakes[fakes.Count - 1] : null;
    void Say(string s) { var c = GetComponent<NetChat>(); if (c != null) c.AddLine(UiKit.Dm(s)); }
    class Fake {
        public int peer;
        public Vector3 pos;
        public float yaw;
        public Transform seat;        // parked at this seat transform (or null = standing)
    }
}
}
