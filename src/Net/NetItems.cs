/*
 * Defines serializable shapes for item network messages: ItemMsg carries one item's op, key, id,
 * flags, three x/y/z triples and two ints; ItemSync batches them for JsonUtility.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Net
{
    /// <summary>Network message for one item.</summary>
    [Serializable] public class ItemMsg
    {
        public string op, key, id;
        public bool rep;
        public float x, y, z, ex, ey, ez, vx, vy, vz;
        public int by = -1, q = -1;                 // -1 when unset
    }

    [Serializable] class ItemSync { public List<ItemMsg> items = new List<ItemMsg>(); }
}
