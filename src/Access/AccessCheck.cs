using System;
using System.Collections.Generic;
using Enterprise.Net;

namespace Enterprise.Access
{
    /// <summary>
    /// Clearance also covers passing through an allowed role and the case where no point guards
    /// anything.
    /// </summary>
    public enum AccessReason { Denied, Clearance, Owner, Command, Grant, Bypass }

    public struct AccessResult
    {
        public bool allowed;
        public AccessReason reason;
        /// <summary>
        /// The access point's requiredClearance, or 1 when there is no point; it is filled in even
        /// when access is allowed.
        /// </summary>
        public int required;
        /// <summary>"Access denied: needs Captain clearance" - what a terminal prints when you're refused.</summary>
        public string DeniedText => allowed ? "" : "Access denied: needs " + Profiles.ClearanceName(required) + " clearance";
    }

    /// <summary>Is this player allowed at this console right now?</summary>
    public static class AccessCheck
    {
        /// <summary>Other mods (missions, quest scripting) can add their own say-so. Return true to allow.</summary>
        public static readonly List<Func<NetPlayer, AccessPoint, bool>> Bypasses = new List<Func<NetPlayer, AccessPoint, bool>>();

        public static AccessResult Check(NetPlayer p, AccessPoint ap)
        {
            // Starts out denied by default: allowed is false until Pass sets it.
            var r = new AccessResult { required = ap != null ? ap.requiredClearance : 1 };
            if (ap == null) { r.allowed = true; r.reason = AccessReason.Clearance; return r; }   // nothing guards this
            if (p == null) { r.reason = AccessReason.Denied; return r; }   // no player, no access
            // Clearance 5 or higher passes before any owner, role or grant check.
            if (p.clr >= 5) return Pass(r, AccessReason.Command);   // command clearance works anywhere
            if (ap.IsOwner(p.name)) return Pass(r, AccessReason.Owner);
            if (p.clr >= ap.requiredClearance) return Pass(r, AccessReason.Clearance);
            // A role match is reported as Clearance, so a listener can't tell it apart from real
            // clearance.
            if (ap.allowedRoles != null && ap.allowedRoles.Contains(p.role)) return Pass(r, AccessReason.Clearance);
            if (p.grants != null && p.grants.Contains(ap.Id)) return Pass(r, AccessReason.Grant);
            // Bypasses run in the order they were added, and the first one that says yes wins.
            for (int i = 0; i < Bypasses.Count; i++)
            {
                bool yes = false;
                try { yes = Bypasses[i] != null && Bypasses[i](p, ap); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }   // a broken mod never wedges the client
                if (yes) return Pass(r, AccessReason.Bypass);
            }
            r.reason = AccessReason.Denied;
            return r;
        }

        /// <summary>This client's own say-so - what the player's UI should show.</summary>
        public static AccessResult Mine(AccessPoint ap) { return Check(Profiles.Local, ap); }

        /// <summary>
        /// AccessResult is a struct, so this works on a copy and the caller uses what it returns.
        /// </summary>
        private static AccessResult Pass(AccessResult r, AccessReason why)
        { r.allowed = true; r.reason = why; return r; }
    }
}
