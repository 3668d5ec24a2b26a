/*
 * Runs a Unity PADD app, registered under "personnel" at subsystem registration, that draws one
 * scrolling panel showing a roster, one player, quarters reassignment or station grants. Tick
 * rebuilds the whole panel when a dirty flag is set. The flag is set by page changes, by session
 * and access-request change events once hooked, by several button actions, and every two seconds
 * regardless. Rebuild first sends the view back to the roster when the local player is not the
 * hosting captain or the selected player is no longer editable, then clears the panel and redraws
 * from live session state. Buttons capture peer ids rather than player objects, and their
 * highlight checks look the player up again through Cur, so they follow the latest roster.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Access;
using Enterprise.Padd;
using Enterprise.Deck;

namespace Enterprise.Net
{
    /// <summary>
    /// Personnel console (14-N).
    ///
    /// While hosting, the captain manages the crew from here: a player's role,
    /// rank, clearance, quarters and the extra station access they hold. The
    /// captain also answers open access requests. Every player can read the
    /// roster.
    /// </summary>
    public class PersonnelApp : PaddApp
    {
        enum Page { List, Player, Grant, Quarters }
        Page page;
        /// <summary>
        /// Grant can be opened from the roster or from one player, so this records which page Back
        /// should return to.
        /// </summary>
        Page grantReturn;
        /// <summary>
        /// Peer shown on the Player and Quarters pages; grantPeer is the separate selection on the
        /// Grant page.
        /// </summary>
        int selPeer;
        int grantPeer;

        ScrollPanel panel;
        /// <summary>
        /// dirty starts true so the first Tick builds the panel; hooked stops the change handlers
        /// from being subscribed twice.
        /// </summary>
        bool dirty = true, hooked;
        /// <summary>
        /// Counts down in seconds; it starts at zero, so the timed refresh also fires on the first
        /// Tick.
        /// </summary>
        float refreshTimer;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the factory is in the
        /// registry before any PADD asks for it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => PaddRegistry.Register("personnel", () => new PersonnelApp());

        public override string Id => "personnel";
        public override string Title => "Personnel";
        public override string Code => "14-N";
        public override Color Tint => UiKit.Blue;
        public override bool Tall => true;
        /// <summary>
        /// Only the hosting captain sees a count; for everyone else it is 0, which also makes
        /// HudNotice null.
        /// </summary>
        public override int Badge => Captain ? AccessRequests.Open.Count : 0;

        public override string HudNotice
        {
            get
            {
                int n = Badge;
                // Pluralises the count: 1 gives "1 access request", 3 gives "3 access requests",
                // and 0 gives null, meaning no notice.
                return n > 0 ? n + " access request" + (n == 1 ? "" : "s") : null;
            }
        }

        static bool Captain
        {
            get
            {
                var ns = NetSession.Instance;
                // Both hosting and a captain profile are required. Because this also means
                // NetSession exists, every page other than the roster can rely on a session being
                // present.
                return ns != null && ns.IsHost && Profiles.IsCaptain(Profiles.Local);
            }
        }

        protected override void Build()
        {
            panel = new ScrollPanel(Root, "Personnel", 0, 0, AreaW, AreaH);
        }

        void Hook()
        {
            // Called on every Tick, so subscription is simply retried until the session singleton
            // exists.
            if (hooked || NetSession.Instance == null) return;
            NetSession.Instance.Changed += MarkDirty;
            AccessRequests.Changed += MarkDirty;
            hooked = true;
        }

        void MarkDirty() => dirty = true;

        public override void OnOpen()
        {
            Go(Page.List);
        }

        public override bool OnBack()
        {
            // Returning false at the roster reports Back as unhandled; any other page consumes it.
            if (page == Page.List) return false;
            // Grant returns to wherever it was opened from, Quarters returns to its player, and
            // Player returns to the roster.
            Go(page == Page.Grant ? grantReturn
                : page == Page.Quarters ? Page.Player : Page.List);
            return true;
        }

        public override bool OnEscape() => OnBack();

        void Go(Page p)
        {
            page = p;
            dirty = true;
            // panel is null until Build has run; on a page change the scroll position goes back to
            // the top.
            if (panel != null) panel.Top();
        }

        public override void Tick(PaddFrame f)
        {
            Hook();
            refreshTimer -= f.dt;
            // The two-second refresh keeps "min ago" times and any state change that raises no
            // event up to date.
            if (refreshTimer <= 0) { refreshTimer = 2f; dirty = true; }
            if (dirty) Rebuild();
            panel.Tick(f);
        }

        void Rebuild()
        {
            dirty = false;
            var ns = NetSession.Instance;

            // Non-captains may only see the roster; this also catches a captain who stops hosting
            // while on another page.
            if (!Captain && page != Page.List) page = Page.List;
            // Player and Quarters need their selected player to still be present and editable. The
            // ns null check also protects the ns.Find calls in the switch below.
            if ((page == Page.Player || page == Page.Quarters)
                && (ns == null || !Profiles.Editable(ns.Find(selPeer))))
                page = Page.List;

            panel.Clear();
            switch (page)
            {
                case Page.List: ListPage(ns); break;
                case Page.Player: PlayerPage(ns, ns.Find(selPeer)); break;
                case Page.Quarters: QuartersPage(ns.Find(selPeer)); break;
                case Page.Grant: GrantPage(ns); break;
            }
            panel.End();
        }

        // ---------- roster ----------

        void ListPage(NetSession ns)
        {
            var me = Profiles.Local;

            panel.Text(UiKit.H("PERSONNEL"), 24, UiKit.Light);
            panel.Text(UiKit.Dm("You: ") + Who(me) + UiKit.Dm(
                "   " + Profiles.RoleName(me.role) + ", " + Clr(me.clr)), 19, UiKit.Light);

            // Offline players get a hint instead of the request list and roster.
            if (ns == null || !ns.IsOnline)
            {
                panel.Space(8);
                panel.Text(UiKit.Dm(
                    "Not in a game. Press F10 to host or join. "
                    + "The captain manages the crew while hosting."), 19, UiKit.Light);
                return;
            }

            if (Captain) ReqSection();

            panel.Space(8);
            panel.Text(UiKit.H("ABOARD (" + ns.Roster.Count + ")"), 21, UiKit.Light);
            foreach (var p in ns.Roster)
            {
                string line = Who(p)
                    + (p.peer == ns.MyPeer ? UiKit.Dm("  (you)") : "") + "\n"
                    + UiKit.Dm(Profiles.RoleName(p.role) + "   " + Clr(p.clr)
                               + (p.grants != null && p.grants.Count > 0
                                   ? "   +" + p.grants.Count + " access" : "")
                               + CabinShort(p));
                // Copied into a local so each row's click handler keeps its own peer id rather
                // than the loop variable.
                int peer = p.peer;
                // Rows are clickable only for the captain and only for editable players; any other
                // row gets a null action.
                bool pick = Captain && Profiles.Editable(p);
                panel.Button(line, 19, 62, pick ? () => { selPeer = peer; Go(Page.Player); }
                                                 : (Action)null);
            }

            if (Captain)
            {
                panel.Text(UiKit.Dm("Tap a player to change role, rank and clearance."),
                    17, UiKit.Light);

                QuartersSection();

                panel.Space(8);
                panel.Text(UiKit.H("GRANT ACCESS IN ADVANCE"), 21, UiKit.Light);
                panel.Button("Choose a player and a station   >", 19, 48,
                    () => { grantPeer = FirstEditable(ns); grantReturn = Page.List; Go(Page.Grant); });
            }

            // ShowTestTools is a static switch that defaults to on.
            if (Captain && ShowTestTools) TestTools();
        }

        /// <summary>
        /// Shows the test-player tools at the bottom of the captain's roster.
        /// </summary>
        public static bool ShowTestTools = true;

        void TestTools()
        {
            var tp = TestPlayers.Instance;
            // The section is left out entirely when no test-player component exists.
            if (tp == null) return;

            panel.Space(14);
            panel.Text(UiKit.H("TEST TOOLS")
                + UiKit.Dm("   fake players, host only (Ctrl+F11 adds one)"), 19, UiKit.Light);

            panel.Row(new[] { "+ TEST GUEST", "REMOVE TESTS" }, 18, 44, new Action[]
            {
                () => { tp.AddGuest(); MarkDirty(); },
                () => { tp.RemoveAll(); MarkDirty(); },
            });

            panel.Row(new[] { "+ TEST DOCTOR", "INJURE A CREW MEMBER" }, 18, 44, new Action[]
            {
                () => { tp.AddDoctor(); MarkDirty(); },
                () => { if (SickbayHooks.InjureRandom != null) SickbayHooks.InjureRandom(1); },
            });

            var p = tp.NewestPlayer;
            // Helm controls appear only once a test player exists, and the second label follows
            // whether that player is seated.
            if (p != null)
            {
                panel.Text(UiKit.Dm("Newest: ") + Who(p), 18, UiKit.Light);
                panel.Row(new[] { "ASK FOR HELM", tp.NewestSeated ? "STAND UP" : "SIT AT HELM" }, 18, 44,
                    new Action[]
                    {
                        () => { tp.Ask("Helm"); MarkDirty(); },
                        () => { tp.ToggleSit("Station_Helm"); MarkDirty(); },
                    });
            }
        }

        void ReqSection()
        {
            var reqs = AccessRequests.Open;
            panel.Space(8);
            panel.Text(UiKit.H("ACCESS REQUESTS (" + reqs.Count + ")"), 21, UiKit.Light);
            if (reqs.Count == 0)
            {
                panel.Text(UiKit.Dm("No open requests."), 18, UiKit.Light);
                return;
            }
            foreach (var q in reqs)
            {
                // The requester may have left the session; Who then shows "(left)".
                var who = NetSession.Instance != null ? NetSession.Instance.Find(q.peer) : null;
                // Falls back to the raw id when no access point has that id.
                var ap = AccessPoint.Find(q.id);
                panel.Text(Who(who) + UiKit.Dm(" asks for ")
                    + UiKit.Esc(ap != null ? ap.DisplayName : q.id) + UiKit.Dm("   " + Ago(q.time)),
                    19, UiKit.Light);
                panel.Row(new[] { "APPROVE", "DENY" }, 19, 44, new Action[]
                {
                    () => { Profiles.Grant(q.peer, q.id); AccessRequests.Remove(q); },
                    () => AccessRequests.Remove(q),
                });
            }
        }

        /// <summary>
        /// Lists residents who hold a cabin but are not aboard, each with a
        /// button to evict them.
        /// </summary>
        void QuartersSection()
        {
            if (Quarters.Instance == null) return;

            var absent = Quarters.Instance.Absent();
            // With nobody absent the whole section, including its heading, is omitted.
            if (absent.Count == 0) return;

            panel.Space(8);
            panel.Text(UiKit.H("RESIDENTS NOT ABOARD (" + absent.Count + ")")
                + UiKit.Dm("   their cabin stays reserved"), 19, UiKit.Light);

            foreach (var o in absent)
            {
                // Copied so each Evict handler keeps this resident's name.
                string name = o.name;
                string where = Quarters.Instance.CabinLabel(o.cabin);
                // The label cell has a null action and the final null gives no highlight state.
                panel.Row(new[] { UiKit.Esc(name) + UiKit.Dm("  " + where), "EVICT" }, 18, 42,
                    new Action[] { null, () => { Quarters.Instance.Evict(name); MarkDirty(); } }, null);
            }
        }

        static string CabinShort(NetPlayer p)
        {
            string line = Quarters.Instance != null ? Quarters.Instance.Describe(p.name) : null;
            // Shortens the cabin text for the roster line, so "X (chosen by the captain)" becomes
            // "   X". No cabin yields an empty string.
            return line == null ? "" : "   " + UiKit.Esc(line.Replace(" (chosen by the captain)", ""));
        }

        void QuartersPage(NetPlayer p)
        {
            panel.Button("<  BACK", 20, 46, () => Go(Page.Player));

            panel.Text(UiKit.H("REASSIGN QUARTERS"), 22, UiKit.Light);
            panel.Text(Who(p), 20, UiKit.Light);
            // Describe returning null is shown as "no cabin".
            string cur = Quarters.Instance != null ? Quarters.Instance.Describe(p.name) : null;
            panel.Text(UiKit.Dm("Now: ") + (cur != null ? UiKit.Esc(cur) : "no cabin"), 18, UiKit.Light);
            panel.Text(UiKit.Dm("Tap a free cabin or bed. It stays until the player's rank "
                + "moves them to a different tier."), 17, UiKit.Light);

            panel.Space(6);
            var q = Quarters.Instance;
            if (q == null)
            {
                panel.Text(UiKit.Dm("The crew deck is not available."), 18, UiKit.Light);
                return;
            }

            // Each entry pairs a cabin (Key) with a zero-based bed index (Value).
            var beds = q.FreeBeds();
            if (beds.Count == 0)
            {
                panel.Text(UiKit.Dm("No free cabins or beds."), 18, UiKit.Light);
                return;
            }

            string name = p.name;
            foreach (var b in beds)
            {
                string id = b.Key.id; int bd = b.Value;
                // A bed number is shown only for cabins with more than one bed, and it is
                // one-based: bd 0 in a two-bed cabin reads "bed 1".
                string label = UiKit.Esc(b.Key.label)
                    + (b.Key.beds > 1 ? "   bed " + (bd + 1) : "")
                    + UiKit.Dm("   " + CabinList.TypeName((int)b.Key.type));
                // After assigning, the view returns to the player's page.
                panel.Button(label, 19, 44, () => { q.AssignManual(name, id, bd); Go(Page.Player); });
            }
        }

        // ---------- one player ----------

        void PlayerPage(NetSession ns, NetPlayer p)
        {
            // Handlers use this peer id and read current values through Cur rather than holding p.
            int peer = p.peer;

            panel.Button("<  PERSONNEL", 20, 46, () => Go(Page.List));

            panel.Text(Who(p) + UiKit.Dm("   " + Divisions.Name(Profiles.DivOf(p))), 23, UiKit.Light);
            panel.Text(UiKit.Dm(Profiles.RoleName(p.role) + ", " + Profiles.RankName(p.rank) + ", "
                + Clr(p.clr)), 18, UiKit.Light);

            panel.Space(6);
            panel.Text(UiKit.H("ROLE") + UiKit.Dm("   resets rank and clearance"), 20, UiKit.Light);
            var ids = Profiles.Selectable;
            // Roles are laid out two per row. With an odd count, the last row's second cell is
            // blank with a null action and check; for example, five ids give rows (0,1), (2,3) and
            // (4, blank).
            for (int i = 0; i < ids.Length; i += 2)
            {
                int a = ids[i];
                int b = i + 1 < ids.Length ? ids[i + 1] : -1;
                if (b < 0)
                    panel.Row(new[] { Profiles.RoleName(a), "" }, 18, 42,
                        new Action[] { () => Profiles.SetRole(peer, (Role)a), null },
                        new Func<bool>[] { () => Cur(peer).role == a, null });
                else
                    panel.Row(new[] { Profiles.RoleName(a), Profiles.RoleName(b) }, 18, 42,
                        new Action[]
                        {
                            () => Profiles.SetRole(peer, (Role)a),
                            () => Profiles.SetRole(peer, (Role)b),
                        },
                        new Func<bool>[] { () => Cur(peer).role == a, () => Cur(peer).role == b });
            }

            panel.Space(6);
            panel.Text(UiKit.H("RANK"), 20, UiKit.Light);
            // Offers rank values from 0 up to, but not including, Rank.Captain, two per row. If
            // Rank.Captain were 5, the rows would be (0,1), (2,3) and (4, blank), so the captain
            // rank cannot be set here.
            for (int i = 0; i < (int)Rank.Captain; i += 2)
            {
                int a = i, b = i + 1;
                bool two = b < (int)Rank.Captain;
                panel.Row(new[] { Profiles.RankName(a), two ? Profiles.RankName(b) : "" }, 18, 42,
                    new Action[]
                    {
                        () => Profiles.SetRank(peer, (Rank)a),
                        two ? (Action)(() => Profiles.SetRank(peer, (Rank)b)) : null,
                    },
                    new Func<bool>[] { () => Cur(peer).rank == a, two ? (Func<bool>)(() => Cur(peer).rank == b) : null });
            }

            panel.Space(6);
            panel.Text(UiKit.H("CLEARANCE"), 20, UiKit.Light);
            var tiles = new string[5];
            var tileActions = new Action[5];
            var tileOn = new Func<bool>[5];
            // Builds five tiles for clearance levels 1 to 5. c is copied per iteration so each
            // tile's action and highlight check use its own level.
            for (int n = 0; n < 5; n++)
            {
                int c = n + 1;
                // The level number sits above its name, which is drawn smaller through a rich-text
                // size tag.
                tiles[n] = c + "\n<size=13>" + Profiles.ClearanceName(c) + "</size>";
                tileActions[n] = () => Profiles.SetClearance(peer, c);
                tileOn[n] = () => Cur(peer).clr == c;
            }
            panel.Row(tiles, 20, 56, tileActions, tileOn);

            panel.Space(6);
            panel.Text(UiKit.H("QUARTERS"), 20, UiKit.Light);
            string cabin = Quarters.Instance != null ? Quarters.Instance.Describe(p.name) : null;
            panel.Text(cabin != null ? UiKit.Esc(cabin) : UiKit.Dm("None. Guests have no cabin."),
                18, UiKit.Light);
            if (Quarters.Instance != null)
            {
                string pname = p.name;
                // Reassign is offered whenever the crew deck exists, but Evict gets a null action
                // when the player has no cabin.
                panel.Row(new[] { "REASSIGN  >", "EVICT" }, 19, 46,
                    new Action[] { () => Go(Page.Quarters),
                                    cabin != null ? (Action)(() => { Quarters.Instance.Evict(pname);
                                    MarkDirty(); }) : null }, null);
            }

            panel.Space(6);
            panel.Text(UiKit.H("EXTRA ACCESS"), 20, UiKit.Light);
            if (p.grants == null || p.grants.Count == 0)
            {
                panel.Text(UiKit.Dm("None. Approved requests and advance grants appear here."),
                    17, UiKit.Light);
            }
            else
            {
                for (int n = 0; n < p.grants.Count; n++)
                {
                    string id = p.grants[n];
                    var ap = AccessPoint.Find(id);
                    // Each Revoke handler captures its own grant id.
                    panel.Row(new[] { UiKit.Esc(ap != null ? ap.DisplayName : id), "REVOKE" }, 18, 42,
                        new Action[] { null, () => Profiles.Revoke(peer, id) }, null);
                }
            }
            // Opening Grant from here preselects this player and makes Back return to this page.
            panel.Button("+  GRANT ACCESS", 19, 46, () => { grantPeer = peer; grantReturn = Page.Player; Go(Page.Grant); });
        }

        // ---------- grant ----------

        void GrantPage(NetSession ns)
        {
            panel.Button("<  BACK", 20, 46, () => Go(grantReturn));

            panel.Text(UiKit.H("GRANT ACCESS IN ADVANCE"), 22, UiKit.Light);
            panel.Text(UiKit.Dm("Grants last until you revoke them."), 17, UiKit.Light);

            panel.Space(6);
            panel.Text(UiKit.H("1. PLAYER"), 20, UiKit.Light);
            bool any = false;
            foreach (var p in ns.Roster)
            {
                if (!Profiles.Editable(p)) continue;
                any = true;
                int peer = p.peer;
                panel.Button(Who(p) + UiKit.Dm("   " + Clr(p.clr)), 19, 44,
                    () => { grantPeer = peer; MarkDirty(); }, () => grantPeer == peer);
            }
            if (!any)
            {
                panel.Text(UiKit.Dm("Nobody else is aboard."), 18, UiKit.Light);
                return;
            }

            // grantPeer may name someone who has left, or be 0 from FirstEditable; in that case
            // the station list is skipped.
            var np = ns.Find(grantPeer);
            if (np == null) return;

            panel.Space(6);
            panel.Text(UiKit.H("2. STATION") + UiKit.Dm("   tap to grant or revoke"), 20, UiKit.Light);
            // Copies AccessPoint.All before sorting so the shared collection is not reordered. The
            // ordinal compare sorts by character code, so it is case-sensitive.
            var all = new List<AccessPoint>(AccessPoint.All);
            all.Sort((a, b) => string.CompareOrdinal(a.DisplayName, b.DisplayName));
            foreach (var ap in all)
            {
                if (ap == null) continue;
                string id = ap.Id;
                // granted is captured when the button is drawn, so a tap revokes or grants based
                // on that snapshot until the next rebuild.
                bool granted = np.grants != null && np.grants.Contains(id);
                var r = AccessCheck.Check(np, ap);
                // An explicit grant wins. Otherwise the result of AccessCheck is shown, and
                // failing that the clearance the station needs.
                string state = granted ? "<color=#8CEB99>GRANTED</color>"
                    : r.allowed ? UiKit.Dm("has access")
                    : UiKit.Dm("needs " + Clr(ap.requiredClearance));

                int peer = np.peer;
                panel.Button(UiKit.Esc(ap.DisplayName) + "   " + state, 19, 44,
                    () => { if (granted) Profiles.Revoke(peer, id); else Profiles.Grant(peer, id); },
                    () => granted);
            }
        }

        // ---------- helpers ----------

        static NetPlayer Cur(int peer)
        {
            var ns = NetSession.Instance;
            // A missing player becomes a fresh NetPlayer, so the highlight checks compare against
            // its default fields instead of dereferencing null.
            return (ns != null ? ns.Find(peer) : null) ?? new NetPlayer();
        }

        static int FirstEditable(NetSession ns)
        {
            // Returns 0 when nobody on the roster is editable.
            foreach (var p in ns.Roster) if (Profiles.Editable(p)) return p.peer;
            return 0;
        }

        static string Who(NetPlayer p)
        {
            if (p == null) return UiKit.Dm("(left)");
            // Shows the player's tag in bold, coloured by their division, and escaped before being
            // inserted into rich text.
            return "<b><color=#" + Divisions.Hex(Profiles.DivOf(p)) + ">"
                + UiKit.Esc(Profiles.Tag(p)) + "</color></b>";
        }

        /// <summary>
        /// Pairs the clearance name with its number, for example ClearanceName(3) followed by "
        /// (3)".
        /// </summary>
        static string Clr(int c) => Profiles.ClearanceName(c) + " (" + c + ")";

        static string Ago(float t)
        {
            // Whole minutes since t on the unscaled clock: 130 seconds gives "2 min ago", and 45
            // seconds gives "just now".
            int m = Mathf.FloorToInt((Time.unscaledTime - t) / 60f);
            return m >= 1 ? m + " min ago" : "just now";
        }
    }
}
