/*
 * Relay message types: one incoming message holds a byte-sized kind, a peer number and a raw byte
 * payload.
 */
namespace Enterprise.Net
{
    /// <summary>One message read off the relay.</summary>
    public struct RelayIncoming
    {
        public RelayKind kind;
        public int peer;
        public byte[] data;
    }

    public enum RelayKind : byte { Data, PeerJoined, PeerLeft, RoomClosed, Ping }

    public enum RelayState { Idle, Connecting, Handshake, Connected, Failed, Closed }
}
