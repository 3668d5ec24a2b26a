using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Carry;
using Enterprise.Deck;
using Enterprise.Padd;

namespace Enterprise.Net
{
    /// <summary>
    /// Everything carried has to be the same everywhere, because it's a
    /// physical thing: if you watch me throw a steak to you you have to
    /// SEE it arrive in your hand, and if I'm carrying it you have to see
    /// it in my hand.
    ///
    /// Every item, ship-made or one a player brought from Still Standing,
    /// wears a shared key (CarryItem.Key). State is sent whenever an item
    /// is taken, dropped or put down.
    ///
    /// Peer ranking makes holds consistent: 0 (host) outranks everyone, and
    /// a lower peer outranks a higher one. If two people grab the same
    /// thing, the higher peer lets go when the lower one's word arrives -
    /// so everyone ends up agreeing about who has it.
    /// </summary>
    [Serializable]
    public class ItemMsg
    {
        /// <summary>
        /// These field names are the JSON keys sent between peers. Renaming one breaks exchange
        /// with peers running the old names.
        /// </summary>
        public string key;
        public string id;      // the Replicables id (spawned types)
        public int by = -1;    // holder peer, or -1
        public int q = -1;     // portions left (food), or -1
        public bool rep;       // spawned item vs a ship-made one
        public float x, y, z, ex, ey, ez;
        public float vx, vy, vz; // velocity on a drop
        public string op;      // take / drop / rest / place / bite / spawn / remove / handreq / handno / give
    }

    [Serializable]
    public class ItemSync
    {
        public List<ItemMsg> items = new List<ItemMsg>();
    }

    public class NetItems : MonoBehaviour
    {
        public static NetItems Instance { get; private set; }

        /// <summary>
        /// The last known state per key, including items that have no local object.
        /// </summary>
        readonly Dictionary<string, ItemMsg> world = new Dictionary<string, ItemMsg>();
        /// <summary>
        /// Host only: the peers that have already had a full sync.
        /// </summary>
        readonly HashSet<int> synced = new HashSet<int>();
        /// <summary>
        /// The last seen avatar position for each remote holder. It is used to drop their items
        /// where they stood.
        /// </summary>
        readonly Dictionary<int, Vector3> holderPos = new Dictionary<int, Vector3>();
        bool hooked, wasOnline;
        float scanTimer;

        void Awake()
        {
            Instance = this;
            CarryNet.Registered = OnRegistered;
            CarryNet.Spawned = LocalSpawned;
            CarryNet.Taken = LocalTaken;
            CarryNet.Dropped = LocalDropped;
            CarryNet.Settled = LocalSettled;
            CarryNet.Removed = LocalRemoved;
            CarryNet.Placed = LocalPlaced;
            CarryNet.HandOver = LocalHandOver;
            CarryNet.Eaten = LocalEaten;
        }

        void OnDestroy()
        {
            // Only clears Instance if a newer NetItems has not replaced it.
            if (Instance == this) Instance = null;
            CarryNet.Registered = null;
            CarryNet.Spawned = null;
            // This chained assignment clears both Settled and Removed.
            CarryNet.Taken = null; CarryNet.Dropped = null; CarryNet.Settled = CarryNet.Removed = null;
            CarryNet.Placed = null; CarryNet.HandOver = null; CarryNet.Eaten = null;
        }

        // A hand-over waiting on an answer.
        string handPendingKey = "";
        int handPendingPeer = -1;

        void Update()
        {
            NetSession ns = NetSession.Instance;
            if (ns == null) return;
            // Handlers are hooked once, the first time a NetSession exists, rather than in Awake.
            if (!hooked)
            {
                hooked = true;
                ns.On("item", OnItem);
                ns.On("itemsync", OnSync);
            }
            bool online = ns.IsOnline;
            if (online != wasOnline)
            {
                wasOnline = online;
                if (online) GoOnline(ns); else GoOffline();
            }
            if (!online) return;
            if (ns.IsHost) HostTick(ns);
            scanTimer -= Time.unscaledDeltaTime;
            // Unscaled time keeps the 0.25 s holder scan running while game time is paused or
            // slowed.
            if (scanTimer <= 0f) { scanTimer = 0.25f; TrackHolders(ns); }
        }

        // -------------------------------------------------------------- world

        /// <summary>Ship-made items already exist with the same keys
        /// (ShipItems assigns them, so prefab fallbacks line up). What
        /// remains before a welcome is player-brought items, and an
        /// arriving client's own copies, which will be stale; host wins.</summary>
        void GoOnline(NetSession ns)
        {
            world.Clear();
            synced.Clear();
            if (ns.IsClient)
                for (int i = CarryItem.All.Count - 1; i >= 0; i--)
                {
                    CarryItem it = CarryItem.All[i];
                    // Only spawned (Replicated) copies are thrown away; the host's sync brings
                    // them back. Ship-made items keep their keys.
                    if (it != null && it.GetComponent<Replicated>() != null) RemoveLocal(it);
                }
        }

        void GoOffline()
        {
            for (int i = 0; i < CarryItem.All.Count; i++)
            {
                CarryItem it = CarryItem.All[i];
                // Items held by others are set down at their last stored pose, since no one will
                // send for them any more.
                if (it != null && it.RemoteHeld)
                    it.ApplyRemoteRest(it.State.position, it.State.euler, false);
            }
            world.Clear();
            synced.Clear();
            holderPos.Clear();
        }

        void HostTick(NetSession ns)
        {
            // Whoever left gets a fresh sync if they come back.
            synced.RemoveWhere(delegate (int p) { return ns.Find(p) == null; });
            for (int i = 0; i < ns.Roster.Count; i++)
            {
                int p = ns.Roster[i].peer;
                // Peer 0 is the host itself and never gets a sync.
                if (p > 0 && !synced.Contains(p))
                {
                    synced.Add(p);
                    SendSync(ns, p);
                }
            }
        }

        /// <summary>Remembers where each holder's avatar was; a holder who
        /// vanished outright drops what they were carrying so it doesn't
        /// ride along forever.</summary>
        void TrackHolders(NetSession ns)
        {
            for (int i = 0; i < CarryItem.All.Count; i++)
            {
                CarryItem it = CarryItem.All[i];
                if (it == null || !it.RemoteHeld) continue;
                int holder = it.RemoteHolder;
                RemoteAvatar ra = NetAvatars.Instance != null ? NetAvatars.Instance.Get(holder) : null;
                if (ra != null) holderPos[holder] = ra.transform.position;
                // Only the host frees items from a holder who has left. It tells everyone with a
                // drop.
                if (ns.IsHost && ns.Find(holder) == null)
                {
                    // If the holder's avatar was never seen, the item's own stored position is
                    // used. Either way it is dropped 0.5 up.
                    if (!holderPos.TryGetValue(holder, out Vector3 at)) at = it.State.position;
                    at += Vector3.up * 0.5f;
                    it.ApplyRemoteDrop(at, it.State.euler, Vector3.zero, true);
                    ItemMsg m = Describe(it, -1);
                    world[it.Key] = m;
                    Send(ns, "drop", m, Vector3.zero);
                }
            }
        }

        // ------------------------------------------------------------- sending

        static ItemMsg Describe(CarryItem it, int by)
        {
            ItemMsg m = new ItemMsg { key = it.Key, id = it.ItemId, by = by,
                rep = it.GetComponent<Replicated>() != null };
            ReplicaItem ri = it as ReplicaItem;
            m.q = ri != null ? ri.PortionsLeft : -1;
            // A free item reports where it actually is; a held one reports its stored state.
            Vector3 p = it.Free ? it.transform.position : it.State.position;
            Vector3 e = it.Free ? it.transform.eulerAngles : it.State.euler;
            m.x = p.x; m.y = p.y; m.z = p.z;
            m.ex = e.x; m.ey = e.y; m.ez = e.z;
            return m;
        }

        static void Send(NetSession ns, string op, ItemMsg m, Vector3 velocity)
        {
            m.op = op; m.vx = velocity.x; m.vy = velocity.y; m.vz = velocity.z;
            ns.Send("item", JsonUtility.ToJson(m));
            // This ItemMsg is usually the same object stored in world. Clearing op keeps stored
            // records, which SendSync resends, from carrying a stale op.
            m.op = null;
        }

        static NetSession Live(CarryItem it)
        {
            NetSession ns = NetSession.Instance;
            // Items without a key are never sent. Neither is anything while offline.
            if (ns == null || !ns.IsOnline || it == null || string.IsNullOrEmpty(it.Key)) return null;
            return ns;
        }

        void SendSync(NetSession ns, int peer)
        {
            ItemSync sync = new ItemSync();
            // Our items first, ship items and spawned ones alike.
            for (int i = 0; i < CarryItem.All.Count; i++)
            {
                CarryItem it = CarryItem.All[i];
                if (it == null || string.IsNullOrEmpty(it.Key)) continue;
                // An item we hold is sent as ours; the rest go with whatever RemoteHolder reports.
                sync.items.Add(Describe(it, it.IsHeld ? ns.MyPeer : it.RemoteHolder));
            }
            // Ship items we only know of by word still need to reach them.
            foreach (KeyValuePair<string, ItemMsg> kv in world)
                if (!kv.Value.rep && CarryItem.Find(kv.Key) == null) sync.items.Add(kv.Value);

            ns.SendTo(peer, "itemsync", JsonUtility.ToJson(sync));
        }

        void LocalTaken(CarryItem it)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            ItemMsg m = Describe(it, ns.MyPeer);
            world[it.Key] = m;
            Send(ns, "take", m, Vector3.zero);
        }

        void LocalDropped(CarryItem it, Vector3 velocity)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            ItemMsg m = Describe(it, -1);
            world[it.Key] = m;
            Send(ns, "drop", m, velocity);
        }

        void LocalSettled(CarryItem it)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            ItemMsg m = Describe(it, -1);
            world[it.Key] = m;
            Send(ns, "rest", m, Vector3.zero);
        }

        void LocalPlaced(CarryItem it)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            ItemMsg m = Describe(it, -1);
            world[it.Key] = m;
            Send(ns, "place", m, Vector3.zero);
        }

        void LocalEaten(CarryItem it)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            ItemMsg m = Describe(it, -1);
            world[it.Key] = m;
            Send(ns, "bite", m, Vector3.zero);
        }

        /// <summary>Handing across needs an answer - their hands may be full -
        /// so it waits until the other side says yes.</summary>
        void LocalHandOver(CarryItem it, int peer)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            // The request carries no pose. The item stays with us until a give comes back.
            ItemMsg m = new ItemMsg { op = "handreq", key = it.Key, id = it.ItemId, by = peer };
            handPendingKey = it.Key; handPendingPeer = peer;
            ns.Send("item", JsonUtility.ToJson(m));
        }

        static void Log(string richText)
        {
            NetSession ns = NetSession.Instance;
            NetChat ch = ns != null ? ns.GetComponent<NetChat>() : null;
            if (ch != null) ch.AddLine(richText);
        }
        static string ItemWords(string id)
        {
            Replicables.Def d = Replicables.Find(id);
            string nm = d != null ? d.name.ToLowerInvariant() : "something";
            // The name is lowercased first, so the article also suits capitalised names, e.g. "an
            // apple".
            return "aeiou".IndexOf(nm[0]) >= 0 ? "an " + nm : "a " + nm;
        }
        static string Handy(string who, string rest)
        {
            return "<color=#9FD0F2>[HAND]</color> <b>" + UiKit.Esc(who) + "</b> " + rest;
        }

        void LocalSpawned(CarryItem it)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            ItemMsg m = Describe(it, -1);
            m.rep = true;
            world[it.Key] = m;
            Send(ns, "spawn", m, Vector3.zero);
        }

        void LocalRemoved(CarryItem it)
        {
            NetSession ns = Live(it);
            if (ns == null) return;
            world.Remove(it.Key);
            // A remove carries only the key.
            Send(ns, "remove", new ItemMsg { key = it.Key }, Vector3.zero);
        }

        // -------------------------------------------------------------- input

        void OnItem(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || from == ns.MyPeer) return;
            ItemMsg m = null;
            try { m = JsonUtility.FromJson<ItemMsg>(json); } catch (Exception) { }
            if (m == null || string.IsNullOrEmpty(m.key)) return;

            CarryItem it = CarryItem.Find(m.key);
            Vector3 p = new Vector3(m.x, m.y, m.z);
            Vector3 e = new Vector3(m.ex, m.ey, m.ez);
            Vector3 v = new Vector3(m.vx, m.vy, m.vz);

            // Portions apply to every op, so timers and appearance agree.
            if (m.q >= 0 && world.TryGetValue(m.key, out ItemMsg old0))
                old0.q = m.q;
            // The bite flag is passed only for an actual bite. Other ops just set the count.
            if (m.q >= 0 && it is ReplicaItem ri) ri.SetPortions(m.q, m.op == "bite");

            switch (m.op)
            {
                case "spawn":
                    // Spawned items always arrive unheld and marked as spawned, whatever the
                    // sender put in them.
                    m.by = -1;
                    m.rep = true;
                    world[m.key] = m;
                    // A repeated spawn for a key that already exists makes no second copy.
                    if (it == null) Spawn(m, true);
                    break;
                case "take":
                    if (!world.TryGetValue(m.key, out ItemMsg old))
                    {
                        old = m;
                        old.rep = it != null && it.GetComponent<Replicated>() != null;
                        world[m.key] = old;
                    }
                    // Take conflicts: if the recorded holder is a lower peer than the sender, the
                    // take is ignored. With peer 1 holding, a take from peer 3 changes nothing;
                    // with peer 3 holding, a take from peer 1 wins.
                    if (old.by >= 0 && old.by != from && old.by < from) break;   // the lower peer keeps it
                    old.by = from;
                    if (it != null) ApplyState(it, old);
                    break;
                case "drop":
                    if (!world.TryGetValue(m.key, out ItemMsg od))
                    {
                        od = m;
                        world[m.key] = od;
                    }
                    // A drop is accepted from the recorded holder, for an item nobody holds, or
                    // from the host (peer 0) at any time. It is ignored from anyone else.
                    if (od.by != from && od.by >= 0 && from != 0) break;  // not yours to move
                    od.by = -1;
                    od.x = m.x; od.y = m.y; od.z = m.z;
                    od.ex = m.ex; od.ey = m.ey; od.ez = m.ez;
                    if (it != null) it.ApplyRemoteDrop(p, e, v, false);
                    break;
                case "rest":
                    if (!world.TryGetValue(m.key, out ItemMsg orr))
                    {
                        orr = m;
                        orr.by = -1;
                        world[m.key] = orr;
                    }
                    // While the record says held, rest positions are ignored.
                    if (orr.by >= 0) break;   // held; hands know where theirs are
                    orr.x = m.x; orr.y = m.y; orr.z = m.z;
                    orr.ex = m.ex; orr.ey = m.ey; orr.ez = m.ez;
                    if (it != null) it.ApplyRemoteRest(p, e, true);
                    break;
                case "place":
                    // Put down on purpose: like a drop, but it stays where it was set.
                    if (!world.TryGetValue(m.key, out ItemMsg opl))
                    {
                        opl = m;
                        world[m.key] = opl;
                    }
                    if (opl.by != from && opl.by >= 0 && from != 0) break;
                    opl.by = -1;
                    opl.x = m.x; opl.y = m.y; opl.z = m.z;
                    opl.ex = m.ex; opl.ey = m.ey; opl.ez = m.ez;
                    if (it != null) it.ApplyRemoteRest(p, e, false);
                    break;
                case "bite":   // a portion gone; appearance applied above
                    break;
                case "handreq":
                    // In a handreq, by names the peer it is offered to, not the holder.
                    if (m.by != ns.MyPeer) break;   // held out to someone else
                    CarryManager cm = CarryManager.Instance;
                    // Refused when the item is unknown here, there is no CarryManager, or Receive
                    // says no. The giver then gets a handno.
                    if (it == null || cm == null || !cm.Receive(it))
                         ns.Send("item", JsonUtility.ToJson(new ItemMsg { op = "handno", key = m.key }));
                    else
                    {
                        ItemMsg give = Describe(it, ns.MyPeer);
                        world[it.Key] = give;
                        Send(ns, "give", give, Vector3.zero);
                        Log(Handy(Profiles.Tag(ns.Find(from)), "handed you " + ItemWords(it.ItemId)));
                    }
                    break;
                case "handno":
                    // A handno for anything but the offer still pending is ignored.
                    if (m.key == handPendingKey)
                    {
                        handPendingKey = "";
                        Quarters.Hint("Their hands are full");
                        Log(Handy(Profiles.Tag(ns.Find(from)), "<i>Their hands are full</i>"));
                    }
                    break;
                case "give":
                    // It's already in the receiver's hand;
                    // this side just agrees.
                    if (!world.TryGetValue(m.key, out ItemMsg og))
                    {
                        og = m;
                        world[m.key] = og;
                    }
                    og.by = m.by;
                    // The receiver already has it in hand, so only the other peers apply the take.
                    if (it != null && m.by != ns.MyPeer)
                    {
                        // Read before Yield, because yielding may change IsHeld.
                        bool yours = it.IsHeld;
                        if (yours && CarryManager.Instance != null) CarryManager.Instance.Yield(it);
                        it.ApplyRemoteTake(m.by);
                        if (yours)
                        {
                            handPendingKey = "";
                            Log(Handy("You", "handed " + Profiles.Tag(ns.Find(m.by)) + " " + ItemWords(it.ItemId)));
                        }
                    }
                    break;
                case "remove":
                    world.Remove(m.key);
                    if (it != null) RemoveLocal(it);
                    break;
            }
        }

        void OnSync(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            // Full syncs are only taken from the host (peer 0), and only while we are a client.
            if (ns == null || !ns.IsClient || from != 0) return;
            ItemSync sync = null;
            try { sync = JsonUtility.FromJson<ItemSync>(json); } catch (Exception) { }
            if (sync == null) return;
            foreach (ItemMsg m in sync.items)
            {
                if (m == null || string.IsNullOrEmpty(m.key)) continue;
                world[m.key] = m;
                CarryItem it = CarryItem.Find(m.key);
                // Only spawned items can be created from a sync. A ship item must already exist
                // here to take its state.
                if (it == null && m.rep) it = Spawn(m, false);
                if (it != null) ApplyState(it, m);
            }
            // What's in my hands goes out again, so it holds against
            // anything the host believed while I was away.
            CarryManager cm = CarryManager.Instance;
            if (cm != null)
            {
                // These are resent as takes so our holds reach the host after its snapshot.
                if (cm.LeftItem != null) LocalTaken(cm.LeftItem);
                // The same item can be in both hands; the check stops it being sent twice.
                if (cm.RightItem != null && cm.RightItem != cm.LeftItem) LocalTaken(cm.RightItem);
            }
        }

        void OnRegistered(CarryItem it)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsOnline) return;
            // Items that register after their state arrived catch up from world.
            if (world.TryGetValue(it.Key, out ItemMsg m)) ApplyState(it, m);
        }

        /// <summary>Puts the item in a hand or at rest, as its recorded state says.</summary>
        void ApplyState(CarryItem it, ItemMsg e)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null) return;
            // Quantity first, so appearance (servings) matches the timer.
            if (it is ReplicaItem ri && e.q >= 0) ri.SetPortions(e.q, false);
            int me = ns.MyPeer;
            if (e.by >= 0 && e.by != me)
            {
                if (it.IsHeld)
                {
                    // Same ranking as in OnItem. If the incoming holder is a lower peer, we let
                    // go. Otherwise we keep it and leave the item's state alone.
                    if (e.by < me && CarryManager.Instance != null) CarryManager.Instance.Yield(it);
                    else return;   // ours wins the tie; they'll yield to us
                }
                it.ApplyRemoteTake(e.by);
            }
            else if (e.by < 0)
                it.ApplyRemoteRest(new Vector3(e.x, e.y, e.z), new Vector3(e.ex, e.ey, e.ez), false);
        }

        static void RemoveLocal(CarryItem it)
        {
            if (CarryManager.Instance != null) CarryManager.Instance.Dispose(it, false);
            else Destroy(it.gameObject);
        }

        CarryItem Spawn(ItemMsg m, bool fx)
        {
            Replicables.Def def = Replicables.Find(m.id);
            if (def == null) return null;
            CarryItem it = Replicables.Make(def);
            it.transform.position = new Vector3(m.x, m.y, m.z);
            it.transform.eulerAngles = new Vector3(m.ex, m.ey, m.ez);
            it.StoreWorldPose();
            it.SetKey(m.key);
            if (it is ReplicaItem ri && m.q >= 0) ri.SetPortions(m.q, false);
            if (fx) StartCoroutine(ScaleIn(it));
            return it;
        }

        /// <summary>The little teleport door: snap to the sent place, then
        /// grow smoothly.</summary>
        IEnumerator ScaleIn(CarryItem it)
        {
            // Don't pick it off the pad in the first instant.
            if (it != null && it.PickupCollider != null) it.PickupCollider.enabled = false;
            float t = 0f;
            while (t < 1.2f && it != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / 1.2f);
                // Smoothstep easing. At t = 0.6 s, k = 0.5 and s = 0.5, so scale = 0.02 + 0.98 ×
                // 0.5 = 0.51.
                float s = k * k * (3f - 2f * k);
                it.transform.localScale = Vector3.one * Mathf.Lerp(0.02f, 1f, s);
                yield return null;
            }
            if (it != null)
            {
                it.transform.localScale = Vector3.one;
                // The pickup collider only comes back if nobody grabbed the item meanwhile.
                if (it.Free && it.PickupCollider != null) it.PickupCollider.enabled = true;
                // The pose is stored again at full size, after the item may have moved during the
                // grow.
                it.StoreWorldPose();
            }
        }
    }
}
