/*
 * Values for how an item is gripped and which hand holds it.
 */
using Enterprise.Deck;
using Enterprise.Player;
using UnityEngine;

namespace Enterprise.Carry
{
    public enum CarryGrip { OneHand, TwoHand }

    public enum HandSlot { None, Left, Right, Both }
}
