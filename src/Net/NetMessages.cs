/*
 * Serializable wire types for the network session: a message envelope, one player's roster entry,
 * the roster list, and a hello carrying name, division and version.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.Net
{
    // One message on the wire: its type, the sender and the JSON body.
    [Serializable]
    public class NetMsg
    {
        public string t;
        public int f;
        public string j;
    }

    [Serializable]
    public class NetPlayer
    {
        public int peer;
        public string name;
        public int div;
        public int role;
        public int rank;
        /// <summary>
        /// Clearance starts at 1; NetShip.Allowed compares it against command floors of 3 and 5.
        /// </summary>
        public int clr = 1;
        public List<string> grants = new List<string>();
    }

    [Serializable]
    public class RosterMsg
    {
        public List<NetPlayer> players = new List<NetPlayer>();
    }

    [Serializable]
    public class HelloMsg
    {
        public string name;
        public int div;
        public int version = NetSession.Version;
    }
}
