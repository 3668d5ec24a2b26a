using System;

namespace Enterprise.Net
{
    // Chat message sent to the other peers, position-stamped.
    [Serializable] public class ChatMsg { public string text; public bool ship; public float x, y, z; }
}
