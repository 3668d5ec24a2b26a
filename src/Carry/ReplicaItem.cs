using Enterprise.Deck;
using Enterprise.Player;
using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>A Replicator product you can pick up, raise, and eat or drink portion by portion. Built on CarryItem
    /// so it is held and set down like any other carried item.</summary>
    public class ReplicaItem : CarryItem
    {
        public Replicables.Def Def { get; private set; }
        public ConsumeVisual Visual { get; private set; }
        /// <summary>
        /// -1 means no consume visual is attached, so callers can tell "none" apart from "eaten
        /// down to zero".
        /// </summary>
        public int PortionsLeft => Visual != null ? Visual.Left : -1;
        public int PortionsTotal => Visual != null ? Visual.Total : 0;
        /// <summary>False once the last portion is gone.</summary>
        public bool CanBite => Visual != null && Visual.Left > 0;
        /// <summary>
        /// Stays false without a visual, so an item with no portions is never treated as finished.
        /// </summary>
        public bool IsEmpty => Visual != null && Visual.Left <= 0;
        /// <summary>When the last portion went (-1 while there is some left).</summary>
        public float EmptySince = -1f;
        public bool IsDrink => Visual != null && Visual.Drink;
        /// <summary>
        /// Starts well in the past so the raise animation in GetHandPose sits at rest until the
        /// first bite.
        /// </summary>
        float biteStart = -10f;

        /// <summary>Builds a product from its definition, with its portions and a collider around the model.</summary>
        public static ReplicaItem Create(Replicables.Def def)
        {
            // The definition builds the model; the portions and collider are added on top of it,
            // so the order matters.
            var obj = def.build();
            var item = obj.AddComponent<ReplicaItem>();
            item.Def = def;
            // Collider sized to the model, like any other carried item: measured before the steam and bubbles go on.
            Bounds b = new Bounds(Vector3.up * 0.05f, Vector3.zero);
            foreach (var r in obj.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
            item.Visual = ConsumeVisual.Attach(obj, def);

            var col = obj.AddComponent<BoxCollider>();
            col.center = b.center;
            // Pads each axis by 2 cm so thin models still have a collider you can hit.
            col.size = b.size + new Vector3(0.02f, 0.02f, 0.02f);

            item.Setup(def.id, def.name, Consumables.IsTwoHanded(def) ? CarryGrip.TwoHand : CarryGrip.OneHand, col);
            return item;
        }

        /// <summary>Takes a bite for "who" (the local player if null). False when empty.</summary>
        public bool Bite(string who = null)
        {
            if (!CanBite) return false;
            // Restarts the half-second lift curve that GetHandPose plays for this bite.
            biteStart = Time.time;
            Visual.Apply(Visual.Left - 1, true);
            // Only the bite that takes the last portion stamps EmptySince.
            if (Visual.Left <= 0) EmptySince = Time.time;

            // Each bite is worth 1/Total of the item, for example 0.25 for a four-portion meal;
            // Max(1, ...) keeps a zero total from dividing by zero.
            Consumables.Raise(who ?? Consumables.LocalId, Visual.Id, 1f / Mathf.Max(1, Visual.Total), Visual.Info);
            if (CarryNet.Eaten != null) CarryNet.Eaten(this);
            return true;
        }

        /// <summary>Sets the portions left, e.g. from the host, optionally with the bite sound.</summary>
        public void SetPortions(int left, bool sound)
        {
            // A negative count is ignored and left as it was.
            if (Visual == null || left < 0) return;
            Visual.Apply(left, sound);
            // Keeps the first time it went empty, so repeated updates from the host don't push the
            // time forward.
            if (Visual.Left <= 0 && EmptySince < 0f) EmptySince = Time.time;
        }

        /// <summary>Raised in the hand: small things come from the side up towards the mouth, two-handed things come
        /// up to the chin; both tilt with each bite, drinks more. Lowered they sit in front of the body.</summary>
        public override void GetHandPose(HandSlot hand, bool raised, out Vector3 pos, out Quaternion rot)
        {
            // Both or None centres the item; Left and Right mirror the side offset.
            float side = hand == HandSlot.Right ? 1f : hand == HandSlot.Left ? -1f : 0f;
            bool big = Grip == CarryGrip.TwoHand;
            if (raised)
            {
                // A sine over 0.5 s goes from 0 up to 1 and back to 0, so each bite lifts the item
                // once and lowers it again.
                float lift = Mathf.Sin(Mathf.PI * Mathf.Clamp01((Time.time - biteStart) / 0.5f));
                var low = big ? new Vector3(0f, -0.20f, 0.50f) : new Vector3(0.06f * side, -0.14f, 0.32f);
                var high = big ? new Vector3(0f, -0.14f, 0.40f) : new Vector3(0f, -0.09f, 0.20f);
                pos = Vector3.Lerp(low, high, lift);
                // At the top of a bite a drink tips to -56 degrees and food to -22 degrees, from a
                // resting -14.
                rot = Quaternion.Euler(-14f - (IsDrink ? 42f : 8f) * lift, 0f, 0f);
            }
            else
            {
                pos = big ? new Vector3(0f, -0.30f, 0.55f) : new Vector3(0.2f * side, -0.30f, 0.50f);
                rot = Quaternion.identity;
            }
        }
    }
}
