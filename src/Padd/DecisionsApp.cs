/*
 * Shows whichever item the mission manager is waiting on the player for, preferring a station job
 * over a mission decision, and lets the player answer by clicking one of up to four choice buttons
 * or typing the choice's digit. Build lays out the widgets and subscribes to the manager's Changed
 * event, which only raises the dirty flag. Tick then calls Refresh to rebuild the text and
 * buttons, and it redraws the countdown line every frame. The shown field remembers which object
 * was last rendered, so switching to a different job or decision also forces a rebuild and a
 * scroll reset.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Padd
{
    public class DecisionsApp : PaddApp
    {
        /// <summary>
        /// Main description text. Tick scrolls it with the mouse wheel, and Refresh returns it to
        /// the top only when a different item appears.
        /// </summary>
        private ScrollText body;
        private Text timer;
        private Text none;
        /// <summary>
        /// Fixed at four slots, so a fifth or later choice gets no button.
        /// </summary>
        private UiBtn[] btns = new UiBtn[4];
        /// <summary>
        /// Set by the Changed event, by OnOpen and by Choose. It starts true so the first Tick
        /// builds the page.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// The job or step last passed through Refresh. It is compared by reference, not by
        /// content.
        /// </summary>
        private object shown;

        public override string Id { get { return "decisions"; } }
        public override string Title { get { return "Decisions"; } }
        public override string Code { get { return "02-B"; } }
        public override Color Tint { get { return UiKit.Rose; } }
        public override bool Tall { get { return true; } }

        private Enterprise.Missions.MissionStep PendingDecision
        {
            get { return Enterprise.Missions.MissionManager.Instance != null
                ? Enterprise.Missions.MissionManager.Instance.PendingDecision : null; }
        }

        private Enterprise.Missions.StationJob PendingJob
        {
            get { return Enterprise.Missions.MissionManager.Instance != null
                ? Enterprise.Missions.MissionManager.Instance.JobForMe : null; }
        }

        /// <summary>
        /// A pending station job hides any pending decision until the job is answered. The cast to
        /// object lets the two unrelated types share the null-coalescing operator.
        /// </summary>
        private object Pending { get { return (object)PendingJob ?? PendingDecision; } }

        public override int Badge { get { return Pending == null ? 0 : 1; } }
        public override bool Attention { get { return Pending != null; } }
        public override bool HudDanger { get { return true; } }
        public override string HudNotice
        {
            get
            {
                var mm = Enterprise.Missions.MissionManager.Instance;
                if (mm == null) return null;
                var job = PendingJob;
                if (job != null)
                {
                    // A job countdown appears on the HUD only in its final 150 seconds; for
                    // example, 12.3 s left shows "13 s". A negative value shows no time.
                    float s2 = mm.JobSecondsLeft(job);
                    return "STATION JOB: " + UiKit.Esc(job.title)
                        + ((s2 >= 0f && s2 <= 150f) ? "   " + Mathf.CeilToInt(s2) + " s" : "") + "   [P]";
                }
                if (PendingDecision == null) return null;
                // Decision deadlines show whenever the value is zero or more, with no 150-second
                // window.
                float s = mm.DecisionSecondsLeft;
                return "DECISION REQUIRED" + (s >= 0f ? "   " + Mathf.CeilToInt(s) + " s" : "") + "   [P]";
            }
        }

        protected override void Build()
        {
            body = new ScrollText(Root, "Body", 0, 0, AreaW, 322, 21);
            timer = UiKit.Txt(Root, "Timer", 0, 328, AreaW, 66, 18, UiKit.Orange);
            none = UiKit.Txt(Root, "None", 0, 0, AreaW, 200, 22, UiKit.Dim);
            none.text = "Nothing is waiting for you.\n"
                + "Station jobs and decisions appear here, and on your HUD while the PADD is closed.";
            for (int i = 0; i < 4; i++)
                btns[i] = UiKit.Btn(Root, "Choice" + i, 0, 400 + i * 84, AreaW, 78, "", 21);
            var mm = Enterprise.Missions.MissionManager.Instance;
            // The subscription happens only here. If the manager does not exist yet, refreshes
            // still come from OnOpen and from Tick's reference check.
            if (mm != null) mm.Changed += OnChanged;
        }

        private void OnChanged() { dirty = true; }

        public override void OnOpen() { dirty = true; }

        private int ChoiceCount(object p)
        {
            var job = p as Enterprise.Missions.StationJob;
            if (job != null) return job.choices.Count;
            var ms = p as Enterprise.Missions.MissionStep;
            return ms == null ? 0 : ms.choices.Count;
        }

        private string ChoiceLabel(object p, int i)
        {
            var job = p as Enterprise.Missions.StationJob;
            if (job != null) return job.choices[i].label;
            // Anything that is not a job is treated as a mission step. Callers reach this only
            // with a non-null item and an index below ChoiceCount.
            return ((Enterprise.Missions.MissionStep)p).choices[i].label;
        }

        private void Choose(object p, int i)
        {
            var mm = Enterprise.Missions.MissionManager.Instance;
            var job = p as Enterprise.Missions.StationJob;
            // Jobs are answered through their station together with the choice index. Decisions go
            // to the manager's single pending decision, so only the index is passed.
            if (job != null) mm.RequestJob(job.station, i);
            else mm.RequestChoice(i);
            // Marks the page for a rebuild so the answered item disappears on the next Tick.
            dirty = true;
        }

        private void Refresh()
        {
            dirty = false;
            object now = Pending;
            bool changed = now != shown;
            shown = now;
            none.gameObject.SetActive(now == null);
            body.view.gameObject.SetActive(now != null);
            timer.gameObject.SetActive(now != null);
            int n = now != null ? ChoiceCount(now) : 0;
            for (int i = 0; i < 4; i++)
            {
                bool used = i < n;
                btns[i].rt.gameObject.SetActive(used);
                // Labels are numbered from 1 to match the digit keys; for example, index 2 shows
                // "3.   " before its label.
                if (used) btns[i].label.text = (i + 1) + ".   " + UiKit.Esc(ChoiceLabel(now, i));
            }
            // Visibility is set before this early return, so an empty page hides the body, the
            // timer and all four buttons.
            if (now == null) return;
            // The scroll position is kept when the same item is only rebuilt, for example after a
            // Changed event, and jumps to the top for a new item.
            if (changed) body.Reset();
            var job = now as Enterprise.Missions.StationJob;
            if (job != null)
            {
                body.SetText(UiKit.H(UiKit.Esc(Enterprise.Missions.EpisodeGen.StationTitle(job.station)
                    .ToUpperInvariant() + ": " + job.title)) + "\n\n" + UiKit.Esc(job.text));
                return;
            }
            var step = (Enterprise.Missions.MissionStep)now;
            body.SetText(UiKit.H(UiKit.Esc(step.title)) + "\n\n" + UiKit.Esc(step.text));
        }

        public override void Tick(PaddFrame f)
        {
            object p = Pending;
            // Refresh runs before input is read, so the choice count and buttons match the current
            // item.
            if (dirty || p != shown) Refresh();
            if (p == null) return;
            body.Wheel(f);
            var mm = Enterprise.Missions.MissionManager.Instance;
            int n = ChoiceCount(p);
            for (int i = 0; i < f.typed.Length; i++)
            {
                // Typed characters map to choice indexes: '1' gives 0 and '3' gives 2. Non-digits
                // and digits past the choice count fall outside 0..n-1 and are ignored.
                int k = f.typed[i] - '1';
                // Returning right after a choice keeps the rest of the frame from acting on the
                // answered item.
                if (k >= 0 && k < n) { Choose(p, k); return; }
            }
            var job = p as Enterprise.Missions.StationJob;
            if (job != null)
            {
                float s2 = mm.JobSecondsLeft(job);
                if (s2 >= 0f && s2 <= 150f)
                {
                    timer.text = "Respond within " + Mathf.CeilToInt(s2)
                        + " s, or your station crew will handle it.";
                    // The countdown turns red below 15 seconds.
                    timer.color = s2 < 15f ? UiKit.Red : UiKit.Orange;
                }
                else
                {
                    timer.text = "Take your time. Your station crew will step in if you are away.";
                    timer.color = UiKit.Dim;
                }
            }
            else
            {
                var step = (Enterprise.Missions.MissionStep)p;
                float s = mm.DecisionSecondsLeft;
                if (s >= 0f)
                {
                    // The default index is clamped into the choice list before the lookup; for
                    // example, defaultChoice 5 with three choices names choice 2.
                    string auto = step.choices[Mathf.Clamp(step.defaultChoice, 0, step.choices.Count - 1)].label;
                    timer.text = "Respond within " + Mathf.CeilToInt(s) + " s, or the crew will: "
                        + UiKit.Esc(auto);
                    timer.color = s < 15f ? UiKit.Red : UiKit.Orange;
                }
                else
                {
                    timer.text = "No deadline. The ship keeps running while you decide.";
                    timer.color = UiKit.Dim;
                }
            }
            for (int b = 0; b < 4; b++)
            {
                // Hidden buttons are skipped, so a click on an unused slot does nothing.
                if (!btns[b].rt.gameObject.activeSelf) continue;
                UiKit.Paint(btns[b], f.mouse, false);
                if (f.click && UiKit.Hot(btns[b], f.mouse)) { Choose(p, b); return; }
            }
        }
    }
}
