/*
 * Declares what any carried item offers whoever holds it, with hooks that fire on being held,
 * released and raised or lowered, plus the categories of replicator products.
 */
using Enterprise.Deck;
using UnityEngine;

namespace Enterprise.Carry
{
    public interface ICarryable
    {
        string ItemId { get; }
        string DisplayName { get; }
        CarryGrip Grip { get; }
        CarryState State { get; }
        void OnHeld(HandSlot hand);
        void OnReleased();
        void OnRaisedChanged(bool raised);
    }

    public enum ReplicaCategory { Padd, HotDrink, ColdDrink, Meal, Snack, Alien }
}
