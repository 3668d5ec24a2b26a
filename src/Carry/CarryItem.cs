using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>
    /// A physical loose item: something on the bridge that could be picked
    /// up (a PADD, a placard). Held in one hand it is carried at arm's
    /// length; raised, it is brought closer to read. Released, it tumbles to rest.
    /// </summary>
    public class CarryItem : MonoBehaviour, ICarryable
    {
        // Every loose item alive, for matching a remote face to its object.
        public static readonly List<CarryItem> All = new List<CarryItem>();

        private Rigidbody body;

        public string ItemId { get; private set; }
        public string DisplayName { get; private set; }
        public CarryGrip Grip { get; private set; }
        public CarryState State { get; private set; }

        public bool IsHeld { get { return State.hand != HandSlot.None; } }
        public bool Raised { get { return State.raised; } }
        public HandSlot Hand { get { return State.hand; } }

        public Collider PickupCollider { get; protected set; }

        // Stable per-item id for the multiplayer state map; empty means
        // this item is local-only.
        public string Key { get; private set; }

        // Multiplayer: >=0 while a remote face holds it. A remote-held
        // item is out of the world here.
        public int RemoteHolder { get; private set; }
        /// <summary>
        /// -1 means no remote holder. Awake, a rest and a local grab all reset it to -1.
        /// </summary>
        public bool RemoteHeld { get { return RemoteHolder >= 0; } }
        // Up for grabs: neither a local hand nor a remote face has it.
        public bool Free { get { return !IsHeld && RemoteHolder < 0; } }

        public static string NewKey()
        {
            // "r" plus the first 10 hex digits of a fresh GUID, 11 characters in all.
            return "r" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        // The item with this key, or null (a dead or an unknown key).
        public static CarryItem Find(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            for (int i = 0; i < All.Count; i += 1)
            {
                // Null entries are skipped; a duplicate key resolves to the earliest registered
                // item.
                if (All[i] != null && All[i].Key == key)
                {
                    return All[i];
                }
            }
            return null;
        }

        public void SetKey(string key)
        {
            Key = key;
            // State carries the key too, so the synced state names its item.
            State.key = key;
            if (CarryNet.Registered != null)
            {
                CarryNet.Registered(this);
            }
        }

        // Remote truth: some other officer has this. Wire-driven, so it
        // signals nothing.
        public void ApplyRemoteTake(int peer)
        {
            // A local hand beats wire news: a held item ignores remote takes, rests and drops.
            if (IsHeld)
            {
                return;
            }
            RemoteHolder = peer;
            settling = false;
            remoteSim = false;
            if (body != null)
            {
                body.isKinematic = true;
            }
            // Deactivated rather than destroyed, so it stays in All and can still be found by key.
            gameObject.SetActive(false);
        }

        // Remote truth: resting at a pose. onlyIfFree makes this the
        // "first settle wins" arbiter: two remote officers put one item
        // down in different places, and whoever this face saw first
        // stands; a later announcement never teleports it again.
        public void ApplyRemoteRest(Vector3 pos, Vector3 euler, bool onlyIfFree)
        {
            // With onlyIfFree, an item a remote face holds keeps its place; the first settle seen
            // wins.
            if (IsHeld || (onlyIfFree && RemoteHolder >= 0))
            {
                return;
            }
            RemoteHolder = -1;
            settling = false;
            remoteSim = false;
            if (body != null)
            {
                body.isKinematic = true;
            }
            transform.position = pos;
            transform.eulerAngles = euler;
            gameObject.SetActive(true);
            if (PickupCollider != null)
            {
                PickupCollider.enabled = true;
            }
            StoreWorldPose();
        }

        // Remote truth: a drop with momentum, so the two faces tumble the
        // same way. announceRest false keeps this face simulating the
        // fall without raising a settle signal.
        public void ApplyRemoteDrop(Vector3 pos, Vector3 euler,
            Vector3 velocity, bool announceRest)
        {
            if (IsHeld)
            {
                return;
            }
            // Rests first, which clears any remote holder and enables the object, then throws it
            // from that pose.
            ApplyRemoteRest(pos, euler, false);
            // Set after ApplyRemoteRest, since the rest clears remoteSim.
            remoteSim = !announceRest;
            Launch(velocity);
        }

        protected virtual void Awake()
        {
            State = new CarryState();
            State.itemId = "item";
            ItemId = "item";
            DisplayName = "item";
            RemoteHolder = -1;
            All.Add(this);
        }

        protected virtual void OnDestroy()
        {
            All.Remove(this);
        }

        protected void Setup(string itemId, string displayName,
            CarryGrip grip, Collider pickup)
        {
            ItemId = itemId;
            DisplayName = displayName;
            Grip = grip;
            State.itemId = itemId;
            PickupCollider = pickup;
            StoreWorldPose();
        }

        public virtual void OnHeld(HandSlot hand)
        {
            State.hand = hand;
            State.raised = false;
            settling = false;
            remoteSim = false;
            // A local grab takes the item from any remote holder.
            RemoteHolder = -1;
            if (body != null)
            {
                body.isKinematic = true;
            }
            if (PickupCollider != null)
            {
                PickupCollider.enabled = false;
            }
        }

        public virtual void OnReleased()
        {
            State.hand = HandSlot.None;
            State.raised = false;
            remoteSim = false;
            if (PickupCollider != null)
            {
                PickupCollider.enabled = true;
            }
            StoreWorldPose();
        }

        // Let go with momentum: the body tumbles under physics, then
        // settles. (CarryNet.Settled fires then.)
        public void Launch(Vector3 velocity)
        {
            // The Rigidbody is found or added only on the first launch; items that never fall
            // never get one.
            if (body == null)
            {
                body = gameObject.GetComponent<Rigidbody>();
                if (body == null)
                {
                    body = gameObject.AddComponent<Rigidbody>();
                }
                body.mass = 0.3f;
                body.linearDamping = 0.3f;
                body.angularDamping = 1f;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.collisionDetectionMode =
                    CollisionDetectionMode.ContinuousDynamic;
            }
            body.isKinematic = false;
            body.linearVelocity = velocity;
            // A random spin of up to 1.5 rad/s on each face, so two faces' tumbles match only
            // roughly.
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.5f;
            settling = true;
            calmTime = 0f;
            settleTime = 0f;
        }

        // Put it at a resting pose, unparented, kinematic and upright.
        public void PlaceAt(Vector3 pos, float yaw)
        {
            settling = false;
            remoteSim = false;
            if (body != null)
            {
                body.isKinematic = true;
            }
            transform.SetParent(null, true);
            // Raised 2 mm, likely so it does not start inside the surface below it.
            transform.position = pos + Vector3.up * 0.002f;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            StoreWorldPose();
        }

        private bool settling;
        private float calmTime;
        private float settleTime;
        private bool remoteSim;   // this settle is a remote trace: no signal

        void FixedUpdate()
        {
            if (!settling || body == null)
            {
                return;
            }
            settleTime += Time.fixedDeltaTime;
            // Calm means under 0.02 m/s of speed and 0.1 rad/s of spin.
            bool calm = body.linearVelocity.sqrMagnitude < 0.0004f
                && body.angularVelocity.sqrMagnitude < 0.01f;
            calmTime = calm ? calmTime + Time.fixedDeltaTime : 0f;
            // Settles after 0.4 s calm without a break, or after 8 s regardless, so jitter cannot
            // keep it live forever.
            if (calmTime > 0.4f || settleTime > 8f)
            {
                settling = false;
                body.isKinematic = true;
                StoreWorldPose();
                // Only a locally started fall announces its rest; a remote trace settles quietly.
                if (!remoteSim && CarryNet.Settled != null)
                {
                    CarryNet.Settled(this);
                }
                remoteSim = false;
            }
        }

        public virtual void OnRaisedChanged(bool raised)
        {
            State.raised = raised;
        }

        public void StoreWorldPose()
        {
            State.position = transform.position;
            State.euler = transform.eulerAngles;
        }

        // Where the item rests in a hand. Closer and more angled when
        // raised, to read on screen.
        public virtual void GetHandPose(HandSlot hand, bool raised,
            out Vector3 pos, out Quaternion rot)
        {
            // Side is +1 right, -1 left, 0 for no hand, which centres the pose.
            float side = hand == HandSlot.Right ? 1f
                : (hand == HandSlot.Left ? -1f : 0f);
            if (raised)
            {
                pos = new Vector3(0.10f * side, -0.10f, 0.36f);
                rot = Quaternion.LookRotation(
                    new Vector3(0f, 0.30f, 1f), new Vector3(0f, 0.95f, -0.30f));
            }
            else
            {
                pos = new Vector3(0.20f * side, -0.24f, 0.42f);
                rot = Quaternion.LookRotation(
                    new Vector3(-0.10f * side, 0.60f, 0.80f),
                    new Vector3(-0.10f * side, 0.80f, -0.60f));
            }
        }
    }
}
