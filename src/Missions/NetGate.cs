using System;
using System.Text;
using UnityEngine;

namespace Enterprise.Missions
{
    // One switch for every command the ship runs. When IsClient is set,
    // Intercept() hands the call to Sender and the call site skips its local
    // body. Executing is set while a command is being replayed, so the same
    // call sites run for real during that replay.
    public static class NetGate
    {
        public static bool IsClient;
        public static bool Executing;
        public static Action<string, string> Sender;

        /// <summary>
        /// Unit separator character; packed values containing it would split into extra fields on
        /// unpack.
        /// </summary>
        public const char Sep = '\x1f';

        // True when the call must be sent to the host instead of run here.
        // The caller returns early on true.
        public static bool Intercept(string method, params object[] args)
        {
            // A replayed command, or any call on the host, runs locally.
            if (!IsClient || Executing) return false;
            // With no Sender set the call is still swallowed on a client: it neither runs nor is
            // sent.
            if (Sender != null) Sender(method, Pack(args));
            return true;
        }

        public static string Pack(object[] args)
        {
            // Null and empty both pack to an empty string, which Unpack turns back into zero
            // fields, so a single empty-string argument also unpacks as zero fields.
            if (args == null || args.Length == 0) return "";
            var sb = new StringBuilder();
            // Invariant culture throughout, so the receiving side parses the
            // same numbers whatever its locale.
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0) sb.Append(Sep);
                sb.Append(Convert.ToString(args[i], System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static string[] Unpack(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return new string[0];
            // Fields come back as strings; the receiver must parse them with the invariant culture
            // to match Pack.
            return packed.Split(Sep);
        }
    }
}
