using System;
using UnityEngine;
using Enterprise.Missions;
using Enterprise.Net;

namespace Enterprise.Carry
{
    // The hooks between the hands and the session layer.
    public static class CarryNet
    {
        /// <summary>
        /// Raised with an object as it is registered.
        /// </summary>
        public static Action<CarryItem> Registered;

        // A new object.
        public static Action<CarryItem> Spawned;

        // Picked up by the local player.
        public static Action<CarryItem> Taken;

        // Dropped, with the velocity it was thrown with.
        public static Action<CarryItem, Vector3> Dropped;

        // It has come to rest.
        public static Action<CarryItem> Settled;

        // Gone for good.
        public static Action<CarryItem> Removed;
        // Placed on a surface rather than dropped.
        public static Action<CarryItem> Placed;

        // Held out to another player, by peer.
        public static Action<CarryItem, int> HandOver;

        // Bitten into.
        public static Action<CarryItem> Eaten;

        // Announce the removal, then destroy the object.
        public static void Remove(CarryItem item)
        {
            // Null is ignored, and nothing is announced for it.
            if (item == null) return;
            // Listeners get the item before Destroy runs, while it is still intact.
            Removed?.Invoke(item);
            UnityEngine.Object.Destroy(item.gameObject);
        }
    }
}
