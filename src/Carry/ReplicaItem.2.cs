using Enterprise.Deck;
using Enterprise.Player;
using UnityEngine;

namespace Enterprise.Carry
{
    public enum CarryGrip { OneHand, TwoHand }

    public enum ConsumeKind { HotDrink, ColdDrink, Meal, Snack, Alien }

    /// <summary>
    /// Flags, so tags combine: for example Hot | Caffeinated is 65.
    /// </summary>
    [System.Flags]
    public enum FoodTag
    {
        None = 0,
        Hot = 1,
        Stinky = 2,
        Wriggly = 4,
        Fizzy = 8,
        Sweet = 16,
        Spicy = 32,
        Caffeinated = 64,
        Comfort = 128,
        Fancy = 256,
        Sticky = 512,
        Bitter = 1024,
        Alien = 2048,
    }

    /// <summary>
    /// Both is the slot for two-handed grips; None means not held.
    /// </summary>
    public enum HandSlot { None, Left, Right, Both }
}
