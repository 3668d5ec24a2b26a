using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Missions;
using Enterprise.Deck;

namespace Enterprise.Padd
{
    // PaddApps
    //
    // Two apps that show ship state on the PADD.
    //
    // ShipLogApp is the ship's log, rendered from LogBook. It subscribes to the
    // Changed event so a new entry appears while it is already open, and only
    // rebuilds its text when something was written.
    //
    // SickbayApp shows who is on duty, the biobeds and who is waiting for one,
    // refreshed twice a second while it is open.
    public class ShipLogApp : PaddApp
    {
        public override string Id { get { return "shiplog"; } }
        public override string Title { get { return "Ship's Log"; } }
        public override string Code { get { return "08-H"; } }
        public override Color Tint { get { return UiKit.Teal; } }
        public override bool Tall { get { return true; } }

        ScrollText list;
        bool dirty = true;

        protected override void Build()
        {
            list = new ScrollText(Root, "List", 0f, 0f, AreaW, AreaH, 19);
            // Subscribed only if LogBook exists at build time; with no unsubscribe, this app stays
            // referenced by the event.
            if (LogBook.Instance != null) LogBook.Instance.Changed += OnChanged;
        }

        void OnChanged() { dirty = true; }

        public override void OnOpen()
        {
            // Forcing scrolls to the newest entry each time the app opens.
            Refresh(true);
        }

        public override void Tick(PaddFrame f)
        {
            // Only rebuild when something was written, not every frame, since
            // 200 lines of rich text a frame is the whole of the panel's cost.
            if (dirty) Refresh(false);
            list.Wheel(f);
        }

        void Refresh(bool force)
        {
            dirty = false;
            List<LogEntry> ship = LogBook.Instance != null ? LogBook.Instance.Data.ship : null;
            if (ship == null || ship.Count == 0)
            {
                list.SetText(UiKit.Dm("The ship's log is empty. It fills in automatically as you fly."), true, force);
                return;
            }

            // Newest at the bottom, where the scroll box follows. Capped at the
            // last 200 entries so a very old save cannot make one Text outgrow
            // anything sensible.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // With 250 entries, from is 50, so entries 50 to 249 are shown.
            int from = Mathf.Max(0, ship.Count - 200);
            for (int i = from; i < ship.Count; i++)
            {
                LogEntry e = ship[i];
                sb.Append(UiKit.Dm(e.stardate)).Append("   ");
                // Text is escaped so that markup in an entry cannot break the surrounding colour
                // tag.
                if (e.danger) sb.Append("<color=#FF8A8A>").Append(UiKit.Esc(e.text)).Append("</color>");
                else sb.Append(UiKit.Esc(e.text));
                sb.Append('\n');
            }
            list.SetText(sb.ToString(), true, force);
        }
    }

    public class SickbayApp : PaddApp
    {
        public override string Id { get { return "sickbay"; } }
        public override string Title { get { return "Sickbay"; } }
        public override string Code { get { return "15-O"; } }
        public override Color Tint { get { return UiKit.Teal; } }
        public override bool Tall { get { return true; } }

        ScrollText view;
        float next;

        // Registered with PaddRegistry before the first scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            PaddRegistry.Register("sickbay", delegate { return new SickbayApp(); });
        }

        protected override void Build()
        {
            view = new ScrollText(Root, "View", 0f, 0f, AreaW, AreaH, 19);
        }

        public override void OnOpen()
        {
            // Zero makes the first Tick after opening refresh at once.
            next = 0f;
        }

        public override void Tick(PaddFrame f)
        {
            view.Wheel(f);
            // Unscaled time keeps the refresh going while the game is paused or time is scaled.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            Refresh();
        }

        static string Colour(PatientRow r)
        {
            if (r.player) return "#7FD6D0";
            // Under 25% is red, over 75% green, in between yellow; the player is always teal.
            if (r.recovery < 0.25f) return "#FF8A8A";
            return r.recovery > 0.75f ? "#7CE39A" : "#FFE3A8";
        }

        void Refresh()
        {
            if (Sickbay.Instance == null)
            {
                view.SetText(UiKit.Dm("There is no sickbay on this ship."), false, false);
                return;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            string doc = Sickbay.DutyName("Medical");
            string nurse = Sickbay.DutyName("Nurse");
            sb.Append(UiKit.H("ON DUTY")).Append('\n');
            sb.Append("Doctor  ").Append(doc != null ? UiKit.Esc(doc) : UiKit.Dm("nobody")).Append('\n');
            sb.Append("Nurse   ").Append(nurse != null ? UiKit.Esc(nurse) : UiKit.Dm("nobody")).Append('\n');

            // The recovery multiplier from the hook, 1 when none is set.
            float boost = SickbayHooks.RecoveryBoost != null ? SickbayHooks.RecoveryBoost() : 1f;
            // The thresholds assume the hook returns 2 for a doctor and 1.5 for a nurse; other
            // values fall to the nearest lower label.
            sb.Append(UiKit.Dm(boost >= 2f ? "Recovery speed x2 (doctor on duty)"
                                : boost >= 1.5f ? "Recovery speed x1.5 (nurse on duty)"
                                : "Recovery speed x1 (nobody on duty)")).Append("\n\n");

            List<PatientRow> rows = Sickbay.Rows();

            int occupied = 0;
            int waiting = 0;
            // Beds are numbered from 1; any row with bed 0 or below counts as waiting, while the
            // list below shows only bed 0.
            foreach (PatientRow r in rows) { if (r.bed > 0) occupied++; else waiting++; }

            sb.Append(UiKit.H("BIOBEDS")).Append(UiKit.Dm("   " + occupied + " of " + Sickbay.Beds.Count + " in use")).Append('\n');
            for (int bed = 1; bed <= Sickbay.Beds.Count; bed++)
            {
                PatientRow mine = null;
                // If two rows share a bed, only the first is shown.
                foreach (PatientRow r in rows) if (r.bed == bed) { mine = r; break; }
                sb.Append("<b>").Append(bed).Append("</b>  ");
                if (mine == null) { sb.Append(UiKit.Dm("free")).Append('\n'); continue; }
                sb.Append(UiKit.Esc(mine.name)).Append('\n');
                sb.Append("     <color=").Append(Colour(mine)).Append('>').Append(UiKit.Esc(mine.status)).Append("</color>");
                if (!mine.player)
                {
                    sb.Append("   ").Append(UiKit.Bar(mine.recovery, 1f))
                      .Append(' ').Append(Mathf.RoundToInt(mine.recovery * 100f)).Append('%');
                }
                sb.Append('\n');
            }

            if (waiting > 0)
            {
                sb.Append('\n').Append(UiKit.H("WAITING FOR A BED")).Append('\n');
                foreach (PatientRow r in rows)
                {
                    if (r.bed != 0) continue;
                    sb.Append(UiKit.Esc(r.name)).Append(UiKit.Dm("   " + Mathf.RoundToInt(r.recovery * 100f) + "%")).Append('\n');
                }
            }

            // Checked after the bed list, so the quiet message comes below the free beds.
            if (rows.Count == 0)
            {
                sb.Append('\n').Append(UiKit.Dm("Nobody is injured. Sickbay is quiet.")).Append('\n');
            }

            sb.Append('\n').Append(UiKit.Dm("Use the turbolift to reach Sickbay. Press E at a free biobed to lie down."));
            view.SetText(sb.ToString(), false, false);
        }
    }
}
