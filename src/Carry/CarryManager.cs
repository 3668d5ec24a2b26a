using UnityEngine;
using Enterprise.Missions;
using Enterprise.Player;
using Enterprise.Padd;
using Enterprise.Deck;

namespace Enterprise.Carry
{
    // The hands - everything the player holds. A thing is held in a hand, raised to
    // eye level, put down, dropped, or handed to another player. An object that needs
    // both hands can only be taken with both hands empty.
    [DefaultExecutionOrder(-100)]
    public class CarryManager : MonoBehaviour
    {
        // Straight ahead and how far. The sphere is a margin for having missed
        // the mesh by a fraction rather than needing to hit it spot on.
        public float reach = 2.6f;
        /// <summary>
        /// Radius of the sphere swept along the aim; 0 would turn it into a plain ray that must hit
        /// the mesh exactly.
        /// </summary>
        public float aimRadius = 0.07f;

        /// <summary>
        /// Rate of the exponential ease into the hand pose. At 14 and 60 fps each frame closes
        /// about 21% of the remaining gap.
        /// </summary>
        public float handSmooth = 14f;

        public static CarryManager Instance { get; private set; }

        /// <summary>
        /// A two-hand item sits in both fields at once, so left == right means one object held in
        /// both hands, not two.
        /// </summary>
        CarryItem left, right;
        CarryItem target;
        // Someone you are aiming at while carrying, to hold something out to.
        Net.RemoteAvatar aimedPlayer;
        // Where G would put the carried thing rather than drop it there and then.
        Vector3 placeSpot;
        bool canPlace;

        public CarryItem LeftItem  => left;
        public CarryItem RightItem => right;
        public bool HandsFull => left != null && right != null;
        public CarryItem Held(HandSlot hand) => hand == HandSlot.Left ? left : right;

        public bool IsHolding(string itemId) =>
            (left != null && left.ItemId == itemId) || (right != null && right.ItemId == itemId);
        Camera cam;

        // The manager creates itself before the first scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Guards against a second manager when one already exists; Awake then makes the newest
            // one Instance.
            if (Instance == null) new GameObject("CarryManager").AddComponent<CarryManager>();
        }

        void Awake() { Instance = this; }

        // Surfaces get their colliders first, and the padds are spawned a frame later.
        System.Collections.IEnumerator Start()
        {
            CarrySurfaces.Prepare();
            // One frame's wait, so the padds are spawned only after the surface colliders exist.
            yield return null;
            PaddSpawner.Spawn();
        }

        /// <summary>
        /// Only clears Instance when it still points here, so a newer manager's reference stays.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            // Cleared every frame so the prompt and a stale pick-up target never outlive the frame
            // they were found in.
            target = null;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;

            // Holding anything claims the right mouse button from the player's own input.
            PlayerController.RightMouseClaimed = left != null || right != null;

            // No raising while a device is being typed into.
            if (!(PaddHost.Instance != null && PaddHost.Instance.Typing) && PadInput.RaiseKey) ToggleRaise();
            // Biting only when no quarters console is being aimed at.
            bool busy = PaddHost.Instance != null && PaddHost.Instance.IsBusy;
            if (!busy && PadInput.BiteKey && Quarters.Aimed == null) TryBite();
            // Reset before the input checks so OnGUI only shows the hand-over or put-down prompt
            // for what this frame found.
            aimedPlayer = null;
            canPlace = false;
            // No dropping or taking while a device is busy.
            if (!busy && PadInput.DropKey) DropOrPlace();
            else if (!busy)
            {
                // Runs only when G was not pressed, so dropping and taking never happen in the
                // same frame.
                target = FindTarget();
                if (target != null)
                {
                    PlayerController.InteractClaimed = true;
                    PlayerController.CrosshairHot    = true;
                    if (PadInput.InteractKey) TryPickUp(target);
                }
                // Something in hand, nothing on the floor aimed at, somebody standing there:
                // hand it over.
                else if (HandItem() != null)
                {
                    aimedPlayer = FindPlayer();
                    if (aimedPlayer != null)
                    {
                        PlayerController.InteractClaimed = true;
                        PlayerController.CrosshairHot    = true;
                        if (PadInput.InteractKey) HandOver(aimedPlayer);
                    }
                    else canPlace = FindPlaceSpot(out placeSpot);
                }
            }

            if (left != null)  UpdateHeld(left);
            // Skipped when both fields hold the same two-hand item, so it is not eased twice in
            // one frame.
            if (right != null && right != left) UpdateHeld(right);
        }

        // Everything collidable along the aim, not just the frontmost thing, so an
        // item lying on a bench or inside a mesh can still be reached.
        CarryItem FindTarget()
        {
            RaycastHit[] hits = Physics.SphereCastAll(new Ray(cam.transform.position, cam.transform.forward),
                                                      aimRadius, reach, ~0, QueryTriggerInteraction.Ignore);

            CarryItem nearestCarry = null;
            float nearestCarryDist = float.MaxValue;
            float nearestOtherDist = float.MaxValue;

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                // A hit at distance 0 comes from an overlap at the start of the sweep and has no
                // usable point, so it is ignored.
                if (h.distance <= 0f) continue;                               // SphereCast can report a start overlap at distance 0
                // Player bodies never block or count as targets.
                if (h.collider.GetComponentInParent<CharacterController>() != null) continue;

                CarryItem ci = h.collider.GetComponentInParent<CarryItem>();
                // A held item counts as an obstacle, not a target.
                if (ci != null && !ci.IsHeld)
                {
                    if (h.distance < nearestCarryDist) { nearestCarryDist = h.distance; nearestCarry = ci; }
                }
                else if (h.distance < nearestOtherDist)
                {
                    nearestOtherDist = h.distance;
                }
            }

            if (nearestCarry == null) return null;
            // Something else more than a hand's width in front of the item blocks it.
            if (nearestOtherDist < nearestCarryDist - 0.15f) return null;
            return nearestCarry;
        }

        // ---- Taking things -----------------------------------------------------------

        void TryPickUp(CarryItem item) => Take(item, true);

        public bool Take(CarryItem item, bool announce)
        {
            if (cam == null) cam = Camera.main;
            if (item == null || cam == null) return false;

            HandSlot hand;
            if (item.Grip == CarryGrip.TwoHand)
            {
                // Two-hand items need both hands empty. A one-hand item goes to the right hand
                // first, then the left.
                if (left != null || right != null) return false;
                hand = HandSlot.Both;
            }
            else if (right == null) hand = HandSlot.Right;
            else if (left == null)  hand = HandSlot.Left;
            else return false;

            if (hand == HandSlot.Left || hand == HandSlot.Both) left = item;
            if (hand == HandSlot.Right || hand == HandSlot.Both) right = item;
            item.OnHeld(hand);

            // Straight off the surface - the next Update puts it in the hand.
            item.transform.SetParent(cam.transform, true);
            // announce is false for items received from another player, so the pick-up is not
            // broadcast a second time.
            if (announce) CarryNet.Taken?.Invoke(item);
            return true;
        }

        // Somebody handed us one. Returns false when there is nowhere to put it.
        public bool Receive(CarryItem item)
        {
            if (cam == null) cam = Camera.main;
            if (item == null || cam == null) return false;

            // A two-hand object needs both hands free, anything else one.
            bool free = item.Grip == CarryGrip.TwoHand ? left == null && right == null : !HandsFull;
            // With a two-hand item this also fails on a single held object. Otherwise one free
            // hand is enough.
            if (!free) return false;

            // Arrive in front of the receiver rather than wherever the sender left it.
            item.ApplyRemoteRest(cam.transform.position + cam.transform.forward * 0.5f - Vector3.up * 0.3f,
                                 cam.transform.eulerAngles, false);

            // Take repeats the free-hand test, so a false from it also leaves the item unheld.
            return Take(item, false);
        }

        // ---- Putting things down -----------------------------------------------------

        // Let it go where it is rather than laying it on the floor.
        public void Yield(CarryItem item)
        {
            if (item == null || !item.IsHeld) return;
            // Lowered first so the item leaves the raised state while it is still held; SetRaised
            // ignores items that are not held.
            if (item.Raised) SetRaised(item, false);
            if (left  == item) left  = null;
            if (right == item) right = null;
            // Let go without any velocity or place call, so it stays where the hand was.
            item.transform.SetParent(null, true);
            item.OnReleased();
        }

        // ---- Biting ------------------------------------------------------------------
        // A raised replica dish, right hand first.
        void TryBite()
        {
            ReplicaItem food = null;
            // Only a raised dish can be bitten, and the right hand wins when both are raised.
            if (right is ReplicaItem && right.Raised) food = (ReplicaItem)right;
            else if (left is ReplicaItem && left.Raised) food = (ReplicaItem)left;
            if (food == null || food.Visual == null) return;
            // Bite returning false means nothing is left to eat; the hint tells the player this.
            if (!food.Bite(null)) Quarters.Hint("Empty. Recycle the dish at a replicator");
        }

        // ---- Raising -----------------------------------------------------------------
        // A raised item is lowered, right hand first; otherwise the right, else the left,
        // is raised. Only ever moves one object per press.
        void ToggleRaise()
        {
            CarryItem who = right != null ? right : left;
            // A raised left item overrides the default, and a raised right item overrides that, so
            // a press lowers before it raises.
            if (left != null && left.Raised)  who = left;
            if (right != null && right.Raised) who = right;
            if (who != null) SetRaised(who, !who.Raised);
        }

        public void SetRaised(CarryItem item, bool raised)
        {
            if (item == null || !item.IsHeld || item.Raised == raised) return;
            item.OnRaisedChanged(raised);
        }

        // By id, for callers that only have the item's id rather than the object.
        public void SetRaised(string itemId, bool raised)
        {
            if (left  != null && left.ItemId  == itemId) SetRaised(left,  raised);
            // The right != left check stops a two-hand item from being toggled twice, which would
            // undo the change.
            if (right != null && right != left && right.ItemId == itemId) SetRaised(right, raised);
        }

        // Remove an item outright rather than putting it down.
        public void Dispose(CarryItem item, bool announce = true)
        {
            if (item == null) return;
            // Announced before the hands are cleared, so listeners still see the item as it was.
            if (announce) CarryNet.Removed?.Invoke(item);
            if (item.Raised) SetRaised(item, false);
            if (left  == item) left  = null;
            if (right == item) right = null;
            // Destruction takes effect at the end of the frame; the hands are already cleared so
            // nothing points at it meanwhile.
            Object.Destroy(item.gameObject);
        }

        // The item in focus: a raised one first, right hand before left.
        CarryItem HandItem()
        {
            // Same order as the prompt text, so the hand-over and the prompt name the same object.
            if (right != null && right.Raised) return right;
            if (left != null && left.Raised)   return left;
            if (right != null) return right;
            return left;
        }

        void DropOrPlace()
        {
            // Right hand first; a two-hand item is in both fields and is released from both.
            CarryItem held = right != null ? right : left;
            if (held == null) return;

            // Look for somewhere to put it rather than dropping wherever the hand happens
            // to be. If there is nothing to set it on it still falls.
            Vector3 spot;
            // With no surface found the drop falls back to the thrown drop, which does its own
            // release and announce.
            if (!FindPlaceSpot(out spot)) { Drop(); return; }

            if (left  == held) left  = null;
            if (right == held) right = null;
            held.OnReleased();
            // Placed facing the camera's yaw only, so it sits level whatever the pitch.
            held.PlaceAt(spot, cam.transform.eulerAngles.y);
            CarryNet.Placed?.Invoke(held);
        }

        // Where G would put the carried thing down - on whatever it is pointed at, when
        // that is a surface you can put things on. Nothing comes back where there is
        // nowhere to put it, and G drops it instead.
        bool FindPlaceSpot(out Vector3 spot)
        {
            spot = Vector3.zero;
            if (cam == null) return false;

            RaycastHit[] hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward),
                                                   2.5f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll gives hits in no set order; sorting makes the first hit that is not
            // skipped the nearest surface.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                // Player bodies, carried items and avatars are looked through, not placed on.
                if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                if (h.collider.GetComponentInParent<CarryItem>() != null) continue;
                if (h.collider.GetComponentInParent<Net.RemoteAvatar>() != null) continue;

                // Only a face pointing up counts as a surface - walls and ceilings do not.
                if (h.normal.y < 0.85f) return false;
                // Not too far below eye level.
                if (h.point.y < cam.transform.position.y - 1.15f) return false;

                spot = h.point;
                return true;
            }
            return false;
        }

        // ---- People ------------------------------------------------------------------
        // The player whose body is closest to the aim line, within a small angle.
        Net.RemoteAvatar FindPlayer()
        {
            Net.NetAvatars net = Net.NetAvatars.Instance;
            if (net == null || cam == null) return null;

            Net.RemoteAvatar best = null;
            // Starting value: only avatars within 14 degrees of the aim can win.
            float bestAngle = 14f;
            foreach (Net.RemoteAvatar a in net.All)
            {
                if (a == null) continue;
                // Aimed at chest height, 1.1 above the avatar's origin, not at its feet.
                Vector3 to = a.transform.position + Vector3.up * 1.1f - cam.transform.position;
                if (to.magnitude > 3f) continue;                     // past arm's reach
                // Skips an avatar almost on top of the camera, whose direction would be
                // meaningless.
                if (to.sqrMagnitude < 0.01f) continue;
                float off = Vector3.Angle(cam.transform.forward, to);
                if (off < bestAngle) { bestAngle = off; best = a; }
            }
            return best;
        }

        void HandOver(Net.RemoteAvatar to)
        {
            CarryItem item = HandItem();
            if (item == null || to == null) return;
            // Items without a Key are never handed over.
            if (string.IsNullOrEmpty(item.Key)) return;        // one nobody else can bring back
            // Only announces the hand-over; the local hands are not cleared here.
            CarryNet.HandOver?.Invoke(item, to.Peer);
        }

        void Drop()
        {
            CarryItem held = right != null ? right : left;
            if (held == null) return;

            // Free the hand locally right now.
            if (left  == held) left  = null;
            if (right == held) right = null;
            held.transform.SetParent(null, true);
            held.OnReleased();

            // Fixed throw of 1.2 along the view, passed both to the local launch and to the
            // announcement so both sides use the same velocity.
            Vector3 flick = cam.transform.forward * 1.2f;
            held.Launch(flick);

            CarryNet.Dropped?.Invoke(held, flick);
        }

        void UpdateHeld(CarryItem item)
        {
            if (item == null) return;
            Vector3 pos; Quaternion rot;
            item.GetHandPose(item.Hand, item.Raised, out pos, out rot);

            // Frame-rate independent easing on unscaled time, so held items still follow the
            // camera when timeScale is 0.
            float t = 1f - Mathf.Exp(-handSmooth * Time.unscaledDeltaTime);
            Transform tr = item.transform;
            tr.localPosition = Vector3.Lerp(tr.localPosition, pos, t);
            tr.localRotation = Quaternion.Slerp(tr.localRotation, rot, t);
        }

        GUIStyle style;

        void OnGUI()
        {
            if (target == null && aimedPlayer == null && !canPlace) return;

            if (style == null)
            {
                // Built lazily because GUI.skin can only be read inside OnGUI.
                style = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
                style.normal.textColor = new Color(1f, 0.75f, 0.4f);
            }

            string msg;
            if (target == null)
            {
                CarryItem held = HandItem();
                msg = aimedPlayer != null
                    ? "Press E to hand " + (held != null ? held.DisplayName : "it") + " to " + aimedPlayer.PlayerName
                    : "Press G to put it down here";
            }
            else
            {
                // Same free-hand rule as Take, so the prompt never offers a pick-up that Take
                // would refuse.
                bool free = target.Grip == CarryGrip.TwoHand ? left == null && right == null : !HandsFull;
                msg = free ? "Press E to take " + target.DisplayName : "Your hands are full";
            }
            GUI.Label(new Rect(0, Screen.height * 0.72f, Screen.width, 40), msg, style);
        }
    }
}
