using Enterprise.Deck;
using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>Tags a pickable as a Replicator product, with the Replicator that made it.</summary>
    public class Replicated : MonoBehaviour
    {
        public Replicator source;
    }

    /// <summary>Wobbles an object gently around its rest rotation.</summary>
    public class ReplicaWiggle : MonoBehaviour
    {
        public float speed = 4f;
        public float amount = 22f;
        public float phase;
        Quaternion rest;
        /// <summary>
        /// The rest rotation is captured once, so the wobble never drifts away from the pose it
        /// started in.
        /// </summary>
        void Awake() { rest = transform.localRotation; }
        void Update()
        {
            // A different phase for each object keeps several wobbling items out of step with each
            // other.
            float t = Time.time * speed + phase;
            // Using a 1.3x Cos on the other axis traces a loop instead of a straight
            // back-and-forth swing.
            transform.localRotation = rest * Quaternion.Euler(Mathf.Sin(t) * amount, 0f, Mathf.Cos(t * 1.3f) * amount);
        }
    }
}
