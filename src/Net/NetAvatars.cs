using System.Collections.Generic;
using UnityEngine;
using Enterprise.Carry;
using Enterprise.Player;
using Enterprise.Access;
using Enterprise.Missions;

namespace Enterprise.Net
{
    // Pose snapshot of the local player, sent to the other peers.
    [System.Serializable]
    public class PosMsg
    {
        public float x, y, z, yaw;
        public bool seated, lying, lr, rr, cr, op;
        public string l = "", r = "";
        /// <summary>
        /// -1 when the hand is empty or holds a non-replica item.
        /// </summary>
        public int lq = -1, rq = -1;   // held replica portions (-1 = n/a)
        /// <summary>
        /// Empty strings when not seated, so JSON never carries nulls.
        /// </summary>
        public string st = "", sp = ""; // station id + seat path (when seated)
    }

    // Broadcasts the local player's pose ~12x/s to every other peer and
    // keeps one RemoteAvatar per connected peer. Packets are addressed by
    // the sender's NetSession peer index.
    public class NetAvatars : MonoBehaviour
    {
        public float sendRate = 12f;

        public static NetAvatars Instance { get; private set; }

        // Peer index -> the avatar built for that player.
        private readonly Dictionary<int, RemoteAvatar> avatars =
            new Dictionary<int, RemoteAvatar>();
        // Poses that arrived for a peer we haven't built an avatar for
        // yet — held until the player is known to the session.
        private readonly Dictionary<int, PosMsg> pending =
            new Dictionary<int, PosMsg>();
        private bool tagsDirty = true;

        private float sendTimer;
        private float findTimer;
        private bool hooked;
        private Transform me;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public Transform LocalPlayer
        {
            get
            {
                // A missing player is searched for at most once a second instead of every frame.
                if (me == null && findTimer <= 0)
                {
                    findTimer = 1f;
                    var p = ShipLink.Player();  // main camera can be the ship cam
                    if (p != null) me = p.transform;
                }
                return me;
            }
        }

        public IEnumerable<RemoteAvatar> All { get { return avatars.Values; } }

        // Hands a pose to the peer's avatar, or holds it until one exists.
        public void Inject(int peer, PosMsg m)
        {
            var a = Get(peer);
            // A pose for an unknown peer replaces any earlier pending one, so only the newest is
            // kept.
            if (a != null) a.Push(m, false);
            else pending[peer] = m;
        }

        public RemoteAvatar Get(int peer)
        {
            RemoteAvatar a;
            // A destroyed avatar counts as absent.
            return avatars.TryGetValue(peer, out a) && a != null ? a : null;
        }

        void Update()
        {
            var net = NetSession.Instance;
            if (net == null) return;

            // Subscribes once, after the session first exists; the handlers are never removed.
            if (!hooked)
            {
                net.On("pos", OnPos);
                net.Changed += () => tagsDirty = true;
                hooked = true;
            }
            findTimer -= Time.deltaTime;

            // Going offline discards every avatar and queued pose.
            if (!net.IsOnline) { ClearAll(); return; }

            // --- send my pose ---
            sendTimer += Time.deltaTime;
            var pt = LocalPlayer;
            // No pose is sent until the local player is found; the timer keeps accumulating
            // meanwhile.
            if (pt != null && sendTimer >= 1f / sendRate)
            {
                sendTimer = 0f;
                net.Send("pos", JsonUtility.ToJson(Mine(pt)));
            }

            // --- drop avatars whose peer left the session ---
            List<int> drop = null;
            foreach (var kv in avatars)
                if (kv.Value == null || net.Find(kv.Key) == null) (drop ?? (drop = new List<int>())).Add(kv.Key);
            if (drop != null)
                foreach (int id in drop)
                {
                    if (avatars[id] != null) Destroy(avatars[id].gameObject);
                    avatars.Remove(id);
                    pending.Remove(id);
                }

            // --- a peer that changed division is rebuilt ---
            if (tagsDirty)
            {
                tagsDirty = false;
                List<int> outOfPhase = null;
                foreach (var kv in avatars)
                {
                    var np = net.Find(kv.Key);
                    if (np == null || kv.Value == null) continue;
                    kv.Value.SetTag(Profiles.Tag(np));
                    // A division change needs a new avatar; the tag alone is updated in place
                    // otherwise.
                    if (kv.Value.Div != Profiles.DivOf(np))
                        (outOfPhase ?? (outOfPhase = new List<int>())).Add(kv.Key);
                }
                if (outOfPhase != null)
                    foreach (int id in outOfPhase)
                    {
                        var old = avatars[id];
                        if (old != null)
                        {
                            // The last pose is parked in pending so the rebuilt avatar reappears
                            // where the old one stood.
                            pending[id] = old.Last;
                            Destroy(old.gameObject);
                        }
                        avatars.Remove(id);
                    }
            }

            // --- promote pending poses once the peer is known ---
            if (pending.Count > 0)
            {
                List<int> done = null;
                foreach (var kv in pending)
                {
                    var np = net.Find(kv.Key);
                    // Poses for unknown peers stay queued; one claiming to be this player is never
                    // built.
                    if (np == null || kv.Key == net.MyPeer) continue;
                    var av = RemoteAvatar.Create(np, transform);
                    Debug.Log("[Net] Showing " + np.name + " (" + Divisions.Name(np.div) + ")");
                    avatars[kv.Key] = av;
                    // True marks the first pose, used to build the avatar in place.
                    av.Push(kv.Value, true);
                    (done ?? (done = new List<int>())).Add(kv.Key);
                }
                if (done != null) foreach (int id in done) pending.Remove(id);
            }
        }

        static int Portions(CarryItem it)
        {
            var ri = it as ReplicaItem;
            return ri != null ? ri.PortionsLeft : -1;
        }

        static PosMsg Mine(Transform p)
        {
            var m = new PosMsg
            {
                x = p.position.x, y = p.position.y, z = p.position.z,
                yaw = p.eulerAngles.y,
                seated = PlayerController.CurrentSeat != null,
                cr = PlayerController.Crouching && PlayerController.CurrentSeat == null
            };
            // Seat fields are sent only while seated and stay at defaults otherwise.
            if (m.seated)
            {
                m.lying = PlayerController.Lying;
                m.sp = StationGate.MySeatPath ?? "";
                m.st = StationGate.MyPoint != null ? StationGate.MyPoint.Id : "";
                m.op = StationGate.LocalOperates;
            }
            var cm = CarryManager.Instance;
            if (cm != null)
            {
                // Held items, with their raised state and replica portions.
                if (cm.LeftItem  != null) { m.l = cm.LeftItem.ItemId;  m.lr = cm.LeftItem.Raised;
                    m.lq = Portions(cm.LeftItem); }
                if (cm.RightItem != null) { m.r = cm.RightItem.ItemId; m.rr = cm.RightItem.Raised;
                    m.rq = Portions(cm.RightItem); }
            }
            return m;
        }

        void OnPos(int from, string json)
        {
            var net = NetSession.Instance;
            // Echoes of this player's own pose are ignored.
            if (net == null || from == net.MyPeer) return;
            PosMsg m = null;
            // Malformed JSON is dropped silently.
            try { m = JsonUtility.FromJson<PosMsg>(json); } catch (System.Exception) { }
            if (m == null) return;
            var av = Get(from);
            if (av != null) av.Push(m, false);
            else pending[from] = m;   // the pose the avatar is built with
        }

        void ClearAll()
        {
            pending.Clear();
            // Pending is cleared even when no avatars exist.
            if (avatars.Count == 0) return;
            foreach (var av in avatars.Values)
                if (av != null) Destroy(av.gameObject);
            avatars.Clear();
        }
    }
}
