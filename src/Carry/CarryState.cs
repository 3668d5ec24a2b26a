/*
 * Serializable snapshot of one carried item: key, item id, hand, raised flag, position and
 * rotation.
 */
using UnityEngine;

namespace Enterprise.Carry
{
    [System.Serializable]
    public class CarryState
    {
        public string key;
        public string itemId;
        public HandSlot hand;
        public bool raised;
        public Vector3 position;
        public Vector3 euler;
    }
}
