using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Net
{
    /// <summary>
    /// Who is allowed to reserve what.
    ///
    /// Two things people get cross with games over: being told rank off without
    /// being asked, and losing everything when the game closes. This settles
    /// both.
    ///
    /// <para><b>Rank and role are the captain's to assign.</b> A guest cannot
    /// give themselves a clearance by typing, and nobody can become the captain
    /// — there is only ever one, someone else has to give the seat up.</para>
    ///
    /// <para><b>The roster is remembered.</b> When a member leaves, their role,
    /// clearance and any individual grants are written to disk keyed on their
    /// callsign. When they come back the cage rebuilds around them rather than
    /// around someone new. Only the host remembers anyone — the host decides
    /// access — so quitting and rejoining your own game restores you too.</para>
    /// </summary>
    public static class Profiles
    {
        // ---- Who counts for what ------------------------------------------

        /// <summary>Clearance runs 1..5; 0 is "no system".</summary>
        public const int MinClearance = 1, MaxClearance = 5;

        /// <summary>
        /// Indexed directly by clearance, so entry 0 stands for "no system" and 1..5 are the real
        /// levels.
        /// </summary>
        public static readonly string[] ClearanceNames =
            { "", "Guest", "Cadet", "Crew", "Officer", "Command" };

        /// <summary>The full table, in <see cref="Rank"/>'s order.</summary>
        public static readonly string[] RankNames =
            { "Guest", "Cadet", "Ensign", "Lt jg", "Lieutenant", "Lt Commander", "Commander", "Captain" };

        /// <summary>
        /// Parallel to RankNames, one entry per rank in the same order. Tag treats index 0 as the
        /// guest form.
        /// </summary>
        public static readonly string[] RankShort =
            { "Guest", "Cdt", "Ens", "LtJG", "Lt", "LtCdr", "Cdr", "Capt" };

        /// <summary>
        /// Indexed by the Role value, so the order must follow the Role enum. RoleCount, and so the
        /// range check in Restore, is taken from this array's length.
        /// </summary>
        public static readonly string[] RoleNames =
            { "Guest", "Cadet", "Crewman", "Helm", "Operations", "Communications", "Science",
              "Engineering", "Tactical", "First Officer", "Captain", "Doctor", "Nurse" };

        /// <summary>What the role submenu is allowed to offer. Everything except
        /// <see cref="Role.Captain"/> (held by whoever is in the seat).</summary>
        public static readonly int[] Selectable = {
            (int)Role.Guest, (int)Role.Cadet, (int)Role.Crewman,
            (int)Role.Helm, (int)Role.Operations, (int)Role.Communications,
            (int)Role.Science, (int)Role.Engineering, (int)Role.Tactical,
            (int)Role.FirstOfficer, (int)Role.Doctor, (int)Role.Nurse,
        };

        /// <summary>
        /// A Role added without a name here would fall outside this count, so Restore would bring
        /// it back as role 0.
        /// </summary>
        public static int RoleCount { get { return RoleNames.Length; } }
        public static int RankCount { get { return RankNames.Length; } }

        // Medical is a dedicated section. Everyone who holds it is drawn under
        // the same division.
        public static bool IsMedical(int role) { return role == (int)Role.Doctor || role == (int)Role.Nurse; }

        /// <summary>The division a player is drawn under. Medical people share
        /// one, so a Doctor shows up beside the Nurse.</summary>
        public static int DivOf(NetPlayer p)
        {
            // A missing player gets division 0. Doctor and Nurse always get Sciences, whatever
            // their own div says.
            return p == null ? 0 : IsMedical(p.role) ? (int)Division.Sciences : p.div;
        }

        /// <summary>
        /// Out-of-range clearance is clamped, never rejected: 0 reads as "Guest" and 9 as
        /// "Command". The empty entry 0 is never returned.
        /// </summary>
        public static string ClearanceName(int c) { return ClearanceNames[Mathf.Clamp(c, MinClearance, MaxClearance)]; }
        public static string RankName(int r) { return RankNames[Mathf.Clamp(r, 0, RankNames.Length - 1)]; }
        public static string RoleName(int r) { return RoleNames[Mathf.Clamp(r, 0, RoleNames.Length - 1)]; }

        /// <summary>
        /// The default reservation for a role — what standing on that seat is
        /// worth when nothing has been changed. Chosen from the top down: the
        /// captain outright, the executive officer next, the station heads
        /// below them, and after that down to a guest.
        /// </summary>
        public static void Defaults(Role role, out Rank rank, out int clearance)
        {
            switch (role)
            {
                case Role.Guest:         rank = Rank.Guest;     clearance = 1; break;
                case Role.Cadet:         rank = Rank.Cadet;     clearance = 2; break;
                case Role.Crewman:       rank = Rank.Ensign;    clearance = 3; break;
                case Role.FirstOfficer:  rank = Rank.Commander; clearance = 5; break;
                case Role.Captain:       rank = Rank.Captain;   clearance = 5; break;
                case Role.Doctor:        rank = Rank.Lieutenant; clearance = 4; break;
                case Role.Nurse:         rank = Rank.Ensign;    clearance = 3; break;
                // Helm, Operations, Communications, Science, Engineering and Tactical all land
                // here as Lieutenant with clearance 4.
                default:                 rank = Rank.Lieutenant; clearance = 4; break;
            }
        }

        /// <summary>
        /// Overwrites rank and clearance with the role's defaults, so changing a role discards any
        /// rank or clearance set by hand. Grants are left alone.
        /// </summary>
        public static void ApplyRole(NetPlayer p, Role role)
        {
            Defaults(role, out var rank, out var clearance);
            p.role = (int)role; p.rank = (int)rank; p.clr = clearance;
        }

        // ---- What things are called ---------------------------------------

        /// <summary>How a member is written on screen and on computer sessions.</summary>
        public static string Tag(NetPlayer p)
        {
            if (p == null) return "Someone";
            int r = Mathf.Clamp(p.rank, 0, RankShort.Length - 1);
            // Rank 0 is written "Guest Name"; any other rank uses the short form, e.g. rank 4
            // gives "Lt. Name".
            return r > 0 ? RankShort[r] + ". " + p.name : "Guest " + p.name;
        }

        /// <summary>Your own member record. Solo, you are the captain; a client
        /// that has no record yet is a guest.</summary>
        public static NetPlayer Local
        {
            get
            {
                var s = NetSession.Instance;
                if (s != null && s.IsOnline)
                {
                    var p = s.Find(s.MyPeer);
                    if (p != null) return p;
                }
                // One shared record serves every read while offline or unlisted. Its role, rank
                // and clearance are reset on every read, so edits to it do not last.
                if (offline == null) offline = new NetPlayer();
                // With no session the peer is 0, which Editable refuses.
                offline.peer = s != null ? s.MyPeer : 0;
                if (s != null) { offline.name = s.LocalName; offline.div = s.LocalDivision; }
                // A client not yet on the roster is a guest. A host, or no session at all, is the
                // captain.
                ApplyRole(offline, s != null && s.IsClient ? Role.Guest : Role.Captain);
                return offline;
            }
        }

        public static bool IsCaptain(NetPlayer p) { return p != null && p.role == (int)Role.Captain; }

        static NetSession HostSession
        {
            // Null on every machine but the host, which is why Edit does nothing on clients.
            get { var s = NetSession.Instance; return s != null && s.IsHost ? s : null; }
        }

        // ---- Changes (host only) ------------------------------------------
        //
        // The host is already authoritative over access, so following this
        // rule is a question of talking to it nicely. Every change goes to one
        // place and is pushed back out to everybody.

        /// <summary>Can this member's record be changed at all? Not a missing
        /// record and not peer 0.</summary>
        public static bool Editable(NetPlayer p) { return p != null && p.peer != 0; }

        public static void SetRole(int peer, Role role)
        {
            if (role == Role.Captain) return;   // one per game; not a role on offer
            Edit(peer, p => ApplyRole(p, role));
        }

        public static void SetRank(int peer, Rank rank)
        {
            // Captain is withheld as a rank as well as a role.
            if (rank == Rank.Captain) return;
            Edit(peer, p => p.rank = (int)rank);
        }

        public static void SetClearance(int peer, int clr)
        {
            // Clamped into 1..5, so 0 becomes 1 and 7 becomes 5.
            Edit(peer, p => p.clr = Mathf.Clamp(clr, MinClearance, MaxClearance));
        }

        public static void Grant(int peer, string accessId)
        {
            if (string.IsNullOrEmpty(accessId)) return;
            // Granting an id that is already held does nothing, so the list never holds
            // duplicates.
            Edit(peer, p => { if (!p.grants.Contains(accessId)) p.grants.Add(accessId); });
        }

        public static void Revoke(int peer, string accessId)
        {
            Edit(peer, p => p.grants.Remove(accessId));
        }

        /// <summary>
        /// The change, the save and the roster push happen in that order, so what is on disk
        /// matches what everyone is sent.
        /// </summary>
        static void Edit(int peer, Action<NetPlayer> change)
        {
            var s = HostSession;
            if (s == null) return;
            var p = s.Find(peer);
            if (!Editable(p)) return;
            // Grant and Revoke use the list directly, so it must exist before the change runs.
            if (p.grants == null) p.grants = new List<string>();
            change(p);
            Remember(p);
            s.PushRoster();
        }

        // ---- Remembering people -------------------------------------------

        static SavedProfiles store;

        static string FilePath
        {
            get { return System.IO.Path.Combine(Application.persistentDataPath, "Saves", "profiles.json"); }
        }

        static SavedProfiles Store
        {
            get
            {
                // The file is read only once per run. Later edits to it on disk are not seen.
                if (store != null) return store;
                try
                {
                    if (System.IO.File.Exists(FilePath))
                        store = JsonUtility.FromJson<SavedProfiles>(System.IO.File.ReadAllText(FilePath));
                }
                catch (Exception e) { Debug.LogWarning("[Net] Could not read profiles: " + e.Message); }
                // A missing or unreadable file gives an empty store. The next Remember writes the
                // whole store out, so that file is replaced by what is in memory.
                if (store == null) store = new SavedProfiles();
                if (store.list == null) store.list = new List<SavedProfile>();
                return store;
            }
        }

        static SavedProfile FindSaved(string name)
        {
            var list = Store.list;
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].name, name, StringComparison.OrdinalIgnoreCase)) return list[i];
            return null;
        }

        /// <summary>
        /// Give a fresh record what this callsign held last time. Applied when
        /// the player arrives, so the crew list and the role rule are the right
        /// way round from the first message that goes out.
        /// </summary>
        public static void Restore(NetPlayer p)
        {
            // Reset first, so someone with no saved record, or a saved captain, ends up a guest
            // with no grants.
            ApplyRole(p, Role.Guest);          // nobody comes back as the captain by being remembered
            p.grants = new List<string>();

            var saved = FindSaved(p.name);
            if (saved == null || saved.role == (int)Role.Captain) return;

            // An unknown saved role falls back to 0, while the saved rank and clearance are still
            // applied.
            p.role  = saved.role  >= 0 && saved.role  < RoleCount ? saved.role : 0;
            // Clamped below Captain, so a saved 7 comes back as 6, Commander.
            p.rank  = Mathf.Clamp(saved.rank, 0, (int)Rank.Captain - 1);
            p.clr   = Mathf.Clamp(saved.clr, MinClearance, MaxClearance);
            if (saved.grants != null) p.grants.AddRange(saved.grants);
            Debug.Log("[Net] Restored profile: " + Tag(p) + ", " + RoleName(p.role) + ", clearance " + p.clr);
        }

        /// <summary>Remember someone, so a lost connection is not a lost career.</summary>
        public static void Remember(NetPlayer p)
        {
            // Records with no name, or with a negative peer, are not saved.
            if (p == null || p.peer < 0 || string.IsNullOrEmpty(p.name)) return;
            var saved = FindSaved(p.name);
            if (saved == null) { saved = new SavedProfile { name = p.name }; Store.list.Add(saved); }

            saved.role = p.role;
            saved.rank = p.rank;
            saved.clr  = p.clr;
            // Copied so that later changes to the player's list do not alter the saved one until
            // the next Remember.
            saved.grants = new List<string>(p.grants ?? new List<string>());

            try
            {
                // The whole store is rewritten on each call. On failure a warning is logged and
                // the in-memory copy stays as it is.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(Store, true));
            }
            catch (Exception e) { Debug.LogWarning("[Net] Could not save profiles: " + e.Message); }
        }

        static NetPlayer offline;
    }
}
