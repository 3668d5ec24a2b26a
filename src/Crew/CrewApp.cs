/*
 * Shows a scrollable crew roster beside a detail or edit panel, and passes every roster change to
 * CrewManager. Tick drives each frame: it finds the manager, feeds typed text into an open rename,
 * calls Refresh when the dirty flag is set or a second has passed, then handles clicks and
 * repaints. Refresh rebuilds the view list from the manager, clamps the scroll offset, looks up
 * the selection by id and writes the 17 row buttons, the detail text and the action labels. Clicks
 * and the RosterChanged event only set state and the dirty flag, so the screen catches up on the
 * next Refresh.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Padd;

namespace Enterprise.Crew
{
    /// <summary>
    /// 04-D Crew: the roster under your hand. Show everyone or only those on duty, read a person's whole
    /// profile, protect them, mark them, dismiss them, rename them or edit their profile.
    /// Big lists never shrink the rows: there is a fixed set of row buttons and you scroll them.
    /// </summary>
    public class CrewApp : PaddApp
    {
        /// <summary>
        /// Number of row buttons, built once. The roster scrolls through them instead of resizing
        /// them, and the largest scroll offset is the view size minus this.
        /// </summary>
        private const int Rows = 17;
        private const float RowH = 34f;

        // Header
        private Text headerInfo;

        // List column
        private RectTransform listArea;
        /// <summary>
        /// Row i shows view[listOffset + i]. Rows past the end of the view are hidden.
        /// </summary>
        private UiBtn[] rows = new UiBtn[Rows];
        private UiBtn fltDuty, fltAll;

        // Detail column
        private Text detailText;
        private RectTransform groupEdit;
        /// <summary>
        /// These three arrays and EditNames share one index, one entry per editable field.
        /// EditValue and ApplyEdit use the same index.
        /// </summary>
        private UiBtn[] editMinus = new UiBtn[9];
        private UiBtn[] editPlus = new UiBtn[9];
        private Text[] editValue = new Text[9];
        private static readonly string[] EditNames = { "Rank", "Station", "Shift", "Species", "Skill",
                                                       "Composure", "Initiative", "Trait 1", "Trait 2" };

        // Actions
        private UiBtn btnEdit, btnProtect, btnKill, btnDismiss, btnRename, btnCover;
        private Text renameLabel;

        /// <summary>
        /// Looked up in Tick rather than in Build, so the app still works if the manager appears
        /// after the panel is built.
        /// </summary>
        private CrewManager mgr;

        // View state
        private bool onDutyOnly;
        private bool renaming;
        private bool editMode;
        private string renameBuf = "";
        /// <summary>
        /// The selection is kept as an id and looked up with ById on each refresh. It follows the
        /// person through roster rebuilds and falls back to another entry when they are gone.
        /// </summary>
        private string selectedId;
        /// <summary>
        /// Index into view of the person shown in the top row.
        /// </summary>
        private int listOffset;
        /// <summary>
        /// Rebuilt by BuildView on every refresh. Row clicks index into it through listOffset.
        /// </summary>
        private readonly List<CrewMember> view = new List<CrewMember>();
        /// <summary>
        /// Countdown for backspace auto-repeat while the key is held.
        /// </summary>
        private float bsTimer;

        /// <summary>
        /// Starts true so the first Tick fills the screen.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Unscaled time of the next forced refresh. It keeps the ship clock and statuses current
        /// even when there is no input.
        /// </summary>
        private float nextRefresh;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            // Runs after the first scene loads and registers a factory under the same key that the
            // Id property returns.
            PaddRegistry.Register("crew", () => new CrewApp());
        }

        public override string Id => "crew";
        public override string Title => "Crew";
        public override string Code => "04-D";
        public override Color Tint => UiKit.Purple;

        /// <summary>
        /// Only an open rename asks for typed text.
        /// </summary>
        public override bool CapturesTyping => renaming;

        protected override void Build()
        {
            headerInfo = UiKit.Txt(Root, "Info", 590, 0, 550, 44, 20, UiKit.Dim, TextAnchor.MiddleRight);

            // Column 1: the roster.
            fltDuty = UiKit.Btn(Root, "FilterDuty", 0, 0, 200, 44, "ON DUTY", 22);
            fltAll = UiKit.Btn(Root, "FilterAll", 210, 0, 200, 44, "ALL CREW", 22);
            btnEdit = UiKit.Btn(Root, "Edit", 420, 0, 160, 44, "EDIT", 22);
            fltDuty.label.alignment = TextAnchor.MiddleCenter;
            fltAll.label.alignment = TextAnchor.MiddleCenter;
            btnEdit.label.alignment = TextAnchor.MiddleCenter;

            // The height is exactly Rows rows, so the wheel test over this rect covers every row.
            listArea = UiKit.Rect(Root, "List", 0, 54, 580, Rows * RowH);
            for (int i = 0; i < Rows; i++)
            {
                // Each button is two units shorter than the row pitch, which leaves a gap between
                // rows.
                rows[i] = UiKit.Btn(listArea, "Row" + i, 0, i * RowH, 580, RowH - 2, "", 20);
                rows[i].label.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            // Column 2: the person.
            detailText = UiKit.Txt(Root, "Detail", 610, 54, 530, 380, 22, UiKit.Light, TextAnchor.UpperLeft);
            // Occupies the same rect as the detail text. Refresh shows one or the other.
            groupEdit = UiKit.Rect(Root, "EditGroup", 610, 54, 530, 380);
            for (int i = 0; i < 9; i++)
            {
                UiKit.Txt(groupEdit, "L" + i, 0, i * 40, 190, 36, 20, UiKit.Dim, TextAnchor.MiddleLeft).text = EditNames[i];
                editMinus[i] = UiKit.Btn(groupEdit, "M" + i, 196, i * 40, 44, 36, "<", 22);
                editMinus[i].label.alignment = TextAnchor.MiddleCenter;
                editValue[i] = UiKit.Txt(groupEdit, "V" + i, 246, i * 40, 230, 36, 20, UiKit.Light, TextAnchor.MiddleCenter);
                editPlus[i] = UiKit.Btn(groupEdit, "P" + i, 482, i * 40, 44, 36, ">", 22);
                editPlus[i].label.alignment = TextAnchor.MiddleCenter;
            }
            groupEdit.gameObject.SetActive(false);

            btnProtect = UiKit.Btn(Root, "Protect", 610, 440, 256, 48, "PROTECT", 22);
            btnKill = UiKit.Btn(Root, "Kill", 884, 440, 256, 48, "KILL", 22);
            btnDismiss = UiKit.Btn(Root, "Dismiss", 610, 496, 256, 48, "DISMISS", 22);
            btnRename = UiKit.Btn(Root, "Rename", 884, 496, 256, 48, "RENAME", 22);
            btnCover = UiKit.Btn(Root, "Cover", 610, 552, 530, 48, "TAKE THEIR SHIFT", 22);
            renameLabel = UiKit.Txt(Root, "RenameLabel", 610, 604, 530, 36, 22, UiKit.Orange, TextAnchor.MiddleLeft);

            // Subscribes only if the manager already exists when the panel is built. Otherwise
            // roster changes are picked up by the one-second refresh.
            if (CrewManager.Instance != null) CrewManager.Instance.RosterChanged += OnRoster;
        }

        private void OnRoster() { dirty = true; }

        public override void OnOpen()
        {
            dirty = true;
            renaming = false;
        }

        public override void OnClose()
        {
            renaming = false;
        }

        /// <summary>
        /// Esc closes the innermost open state first: a rename, then edit mode. It returns false
        /// when neither is open, leaving the key unhandled here.
        /// </summary>
        public override bool OnEscape()
        {
            if (renaming) { renaming = false; return true; }
            if (editMode) { editMode = false; dirty = true; return true; }
            return false;
        }

        public override void Tick(PaddFrame f)
        {
            if (mgr == null) mgr = CrewManager.Instance;
            if (mgr == null)
            {
                detailText.text = UiKit.Dm("The crew system is not running. Add the CrewSystem object (Enterprise > Setup Crew System).");
                return;
            }

            if (renaming) HandleRename(f);
            if (dirty || Time.unscaledTime > nextRefresh) Refresh();
            HandleMouse(f);
            UpdateColors(f.mouse);
        }

        private void HandleRename(PaddFrame f)
        {
            // Typed text is appended only while the buffer is shorter than 24 characters.
            if (f.typed.Length > 0 && renameBuf.Length < 24) renameBuf += f.typed;
            // A press deletes one character at once. Holding the key waits 0.4 s, then repeats
            // every 0.04 s, so a key held for one second deletes about 16 characters in all.
            if (f.backspaceDown) { Backspace(); bsTimer = 0.4f; }
            else if (f.backspaceHeld)
            {
                bsTimer -= f.dt;
                if (bsTimer <= 0) { Backspace(); bsTimer = 0.04f; }
            }
            if (f.enter)
            {
                // Enter saves the buffer under the selected id and closes the rename.
                if (selectedId != null) mgr.Rename(selectedId, renameBuf);
                renaming = false;
            }
            // Sets dirty on every frame of a rename, so Refresh runs each frame and the typed name
            // and cursor show at once.
            dirty = true;
        }

        private void Backspace()
        {
            if (renameBuf.Length > 0) renameBuf = renameBuf.Substring(0, renameBuf.Length - 1);
        }

        private void HandleMouse(PaddFrame f)
        {
            Vector2 mp = f.mouse;
            if (f.wheel != 0 && UiKit.HotRect(listArea, mp))
            {
                // The wheel moves two rows per notch, and a positive value scrolls up. With 30
                // people the offset stays in 0..13, and a notch of +1 from offset 5 gives 3.
                listOffset = Mathf.Clamp(listOffset - Mathf.RoundToInt(f.wheel * 2f), 0, Mathf.Max(0, view.Count - Rows));
                dirty = true;
            }
            // Only the first matching control acts on a click. Each branch below returns or ends
            // by setting dirty.
            if (!f.click) return;

            // Switching filters resets the scroll to the top.
            if (UiKit.Hot(fltDuty, mp))
            {
                onDutyOnly = true;
                listOffset = 0;
                dirty = true;
                return;
            }
            if (UiKit.Hot(fltAll, mp))
            {
                onDutyOnly = false;
                listOffset = 0;
                dirty = true;
                return;
            }
            // The edit toggle responds only when the manager allows renaming. Entering or leaving
            // edit mode cancels a rename.
            if (UiKit.Hot(btnEdit, mp) && mgr.captainCanRename)
            {
                editMode = !editMode;
                renaming = false;
                dirty = true;
                return;
            }

            for (int i = 0; i < Rows; i++)
            {
                // Maps the clicked button back to its view entry through the scroll offset.
                int idx = listOffset + i;
                if (idx >= view.Count) continue;
                if (UiKit.Hot(rows[i], mp))
                {
                    selectedId = view[idx].id;
                    renaming = false;
                    dirty = true;
                    return;
                }
            }

            // Everything below acts on the selection, which may have left the roster since the
            // last refresh.
            CrewMember sel = selectedId != null ? mgr.ById(selectedId) : null;
            if (sel == null) return;

            // Steppers are tested only in edit mode and only for living people. Each click moves
            // one field by one step.
            if (editMode && sel.status != CrewStatus.Dead)
            {
                for (int i = 0; i < 9; i++)
                {
                    if (UiKit.Hot(editMinus[i], mp)) { ApplyEdit(sel, i, -1); dirty = true; return; }
                    if (UiKit.Hot(editPlus[i], mp)) { ApplyEdit(sel, i, +1); dirty = true; return; }
                }
            }

            // Protect, kill mark and cover are toggles. Dismiss becomes Reinstate for a dismissed
            // person.
            if (UiKit.Hot(btnProtect, mp)) mgr.SetProtected(sel.id, !sel.protectedFlag);
            else if (UiKit.Hot(btnKill, mp)) mgr.ToggleKillMark(sel.id);
            else if (UiKit.Hot(btnDismiss, mp))
            {
                if (sel.status == CrewStatus.Dismissed) mgr.Reinstate(sel.id);
                else mgr.Dismiss(sel.id);
            }
            else if (UiKit.Hot(btnRename, mp) && mgr.captainCanRename && sel.status != CrewStatus.Dead)
            {
                renaming = true;
                // The rename starts from the current name, so Backspace edits it rather than
                // starting from scratch.
                renameBuf = sel.name;
            }
            else if (UiKit.Hot(btnCover, mp)) mgr.ToggleCover(sel.id);

            dirty = true;
        }

        // --- UI REFRESH ------------------------------------------------------------------------

        private static string StatusColor(CrewStatus s)
        {
            // Maps each status to a rich-text color used in the rows and the detail text. Any
            // status not listed, which covers Dead, takes the default.
            switch (s)
            {
                case CrewStatus.OnDuty: return "#7CE39A";
                case CrewStatus.OffShift: return "#8FA0C0";
                case CrewStatus.Weekend: return "#8FB8FF";
                case CrewStatus.Injured: return "#FFB347";
                case CrewStatus.Replaced: return "#C9A0FF";
                case CrewStatus.Dismissed: return "#8A8A8A";
                default: return "#FF6B6B"; // dead
            }
        }

        /// <summary>
        /// Lists station slots first, in station order with four shifts each, then non-retired
        /// reserves in roster order. Slots where Find gives null are skipped, and both parts drop
        /// anyone not on duty when the filter is on.
        /// </summary>
        private void BuildView()
        {
            view.Clear();
            for (int st = 0; st < CrewInfo.StationCount; st++)
            {
                for (int sh = 0; sh < 4; sh++)
                {
                    CrewMember m = mgr.Find((CrewStation)st, (CrewShift)sh);
                    if (m == null) continue;
                    if (onDutyOnly && m.status != CrewStatus.OnDuty) continue;
                    view.Add(m);
                }
            }
            List<CrewMember> roster = mgr.Data.roster;
            for (int i = 0; i < roster.Count; i++)
            {
                CrewMember m = roster[i];
                if (!m.isReserve || m.retired) continue;
                if (onDutyOnly && m.status != CrewStatus.OnDuty) continue;
                view.Add(m);
            }
        }

        private void Refresh()
        {
            dirty = false;
            // Schedules the next periodic refresh one second ahead.
            nextRefresh = Time.unscaledTime + 1.0f;

            // Day is shown one-based.
            headerInfo.text = "Ship time " + mgr.ClockString + "   Day " + (mgr.Day + 1) +
                              "   " + mgr.CurrentShift + " shift   Alert: " + mgr.Data.alert.ToString().ToUpperInvariant();

            BuildView();
            // Clamps again after the view size changes, for example when a filter shrinks the list
            // below the current offset.
            listOffset = Mathf.Clamp(listOffset, 0, Mathf.Max(0, view.Count - Rows));

            CrewMember sel = selectedId != null ? mgr.ById(selectedId) : null;
            // Falls back to the first entry when the selection is gone or the on-duty filter hides
            // it. With an empty view nothing is selected.
            if (sel == null || (onDutyOnly && !view.Contains(sel)))
            {
                sel = view.Count > 0 ? view[0] : null;
                selectedId = sel != null ? sel.id : null;
            }

            for (int i = 0; i < Rows; i++)
            {
                int idx = listOffset + i;
                bool on = idx < view.Count;
                rows[i].rt.gameObject.SetActive(on);
                if (!on) continue;
                CrewMember m = view[idx];
                // Only one tag shows, chosen in the order doomed, kill mark, protected.
                string warn = m.doomed ? " [DOOMED]" : (m.killMarked ? " [KILL]" : (m.protectedFlag ? " [PROTECTED]" : ""));
                rows[i].label.text = UiKit.Esc(m.DisplayName) +
                                     "  <color=#8FA0C0>" + CrewInfo.Title(m.station) + " / " +
                                     (m.isReserve ? "Reserve" : m.shift.ToString()) + "</color>  " +
                                     "<color=" + StatusColor(m.status) + ">" + m.status + "</color>" +
                                     "<color=#FF9A9A>" + warn + "</color>";
            }

            // The edit panel needs edit mode, a living selection and the rename permission.
            // Otherwise the detail text shows.
            bool editing = editMode && sel != null && sel.status != CrewStatus.Dead && mgr.captainCanRename;
            detailText.gameObject.SetActive(!editing);
            groupEdit.gameObject.SetActive(editing);
            if (editing)
            {
                for (int i = 0; i < 9; i++) editValue[i].text = EditValue(sel, i);
            }

            // The detail text is rebuilt even while it is hidden behind the edit panel.
            detailText.text = sel != null ? BuildDetail(sel) : "<color=#8FA0C0>Nobody on duty.</color>";

            UpdateButtons(sel);
        }

        private string BuildDetail(CrewMember c)
        {
            StringBuilder b = new StringBuilder();
            b.Append("<b><color=#F0A64A>").Append(UiKit.Esc(c.DisplayName)).Append("</color></b>\n");
            b.Append(c.species).Append("  |  ").Append(CrewInfo.Title(c.station)).Append("  |  ");
            b.Append(c.isReserve ? "Reserve crew" : c.shift + " shift").Append('\n');
            b.Append("Status: <color=").Append(StatusColor(c.status)).Append(">").Append(c.status).Append("</color>");
            if (c.status == CrewStatus.Injured)
            {
                // Remaining ship seconds become ship hours through the day length. If DaySeconds
                // were 7200 and 900 seconds remained, that is 0.125 days, or 3 hours.
                float hours = (float)((c.injuredUntil - mgr.Data.shipSeconds) / mgr.DaySeconds * 24.0);
                // Shows at least 1, so a recovery under half an hour, or one already past, still
                // reads as one hour.
                b.Append("  (back in about ").Append(Mathf.Max(1, Mathf.RoundToInt(hours))).Append(" ship hours)");
            }
            b.Append("\n\n");

            b.Append("Morale   ").Append(UiKit.Bar(c.morale, 100f)).Append("  ").Append(Mathf.RoundToInt(c.morale)).Append('\n');
            b.Append("Fatigue  ").Append(UiKit.Bar(c.fatigue, 100f)).Append("  ").Append(Mathf.RoundToInt(c.fatigue)).Append("\n\n");

            // Base stats print as stored, followed by the manager's effective skill.
            b.Append("Skill ").Append(c.competence).Append("   Composure ").Append(c.composure)
             .Append("   Initiative ").Append(c.initiative).Append("   (now ")
             .Append(Mathf.RoundToInt(mgr.EffectiveSkill(c))).Append(")\n");
            b.Append("Traits: ").Append(c.traitA).Append(", ").Append(c.traitB).Append('\n');

            if (c.doomed) b.Append("<color=#FF6B6B>DOOMED: dies during the current mission. Locked in.</color>\n");
            else if (c.killMarked) b.Append("<color=#FF9A9A>Marked to die on the next mission.</color>\n");
            else if (c.protectedFlag) b.Append("<color=#7CE39A>Protected: cannot die.</color>\n");

            if (c.status == CrewStatus.Dead)
                b.Append("<color=#FF6B6B>Died: ").Append(UiKit.Esc(c.causeOfDeath)).Append("</color>\n");

            b.Append("\nRelationships\n");
            int shown = 0;
            // Lists at most five relations whose other person still resolves by id. Relations that
            // do not resolve don't count toward the five.
            for (int i = 0; i < c.relations.Count && shown < 5; i++)
            {
                CrewMember o = mgr.ById(c.relations[i].otherId);
                if (o == null) continue;
                int v = c.relations[i].value;
                // Non-negative values get a plus sign and the positive color, so zero prints as
                // +0.
                b.Append(v >= 0 ? "<color=#7CE39A>+" : "<color=#FF9A9A>").Append(v).Append("</color>");
                b.Append("  ").Append(UiKit.Esc(o.DisplayName)).Append(o.status == CrewStatus.Dead ? "  (dead)" : "").Append('\n');
                shown++;
            }
            return b.ToString();
        }

        /// <summary>
        /// Gives the text for each row of the edit panel, in EditNames order. Row 8 takes the
        /// default.
        /// </summary>
        private string EditValue(CrewMember c, int row)
        {
            switch (row)
            {
                case 0: return c.rank;
                case 1: return CrewInfo.Title(c.station);
                case 2: return c.isReserve ? "Reserve" : c.shift.ToString();
                case 3: return c.species.ToString();
                case 4: return c.competence.ToString();
                case 5: return c.composure.ToString();
                case 6: return c.initiative.ToString();
                case 7: return c.traitA.ToString();
                default: return c.traitB.ToString();
            }
        }

        /// <summary>
        /// Sends one stepper click to the manager, with dir -1 for the left button and +1 for the
        /// right. Skills move in steps of 5, and skill index 0, 1, 2 follows rows 4, 5, 6. The
        /// trait rows pass false for row 7 and true for row 8.
        /// </summary>
        private void ApplyEdit(CrewMember c, int row, int dir)
        {
            switch (row)
            {
                case 0: mgr.CycleRank(c.id, dir); break;
                case 1: mgr.CycleStation(c.id, dir); break;
                case 2: mgr.CycleShift(c.id, dir); break;
                case 3: mgr.CycleSpecies(c.id, dir); break;
                case 4: mgr.ChangeSkill(c.id, 0, dir * 5); break;
                case 5: mgr.ChangeSkill(c.id, 1, dir * 5); break;
                case 6: mgr.ChangeSkill(c.id, 2, dir * 5); break;
                case 7: mgr.CycleTrait(c.id, false, dir); break;
                default: mgr.CycleTrait(c.id, true, dir); break;
            }
        }

        /// <summary>
        /// Rewrites the action labels and visibility from the selection. With no selection or a
        /// dead one, every action button is hidden.
        /// </summary>
        private void UpdateButtons(CrewMember sel)
        {
            bool has = sel != null;
            bool dead = has && sel.status == CrewStatus.Dead;

            btnProtect.label.text = has && sel.protectedFlag ? "PROTECTED (click to remove)" : "PROTECT";
            btnKill.label.text = has && sel.doomed ? "DOOMED (locked)" :
                                 (has && sel.killMarked ? "MARKED (click to cancel)" : "KILL");
            btnDismiss.label.text = has && sel.status == CrewStatus.Dismissed ? "REINSTATE" : "DISMISS";
            // Builds the same station:shift key format that CrewSave stores, from the enum names.
            bool covering = has && mgr.Data.coverKeys.Contains(sel.station + ":" + sel.shift);
            btnCover.label.text = covering ? "CANCEL: I'LL NO LONGER COVER THEIR SHIFT" : "TAKE THEIR SHIFT (I cover that station)";
            btnEdit.label.text = editMode ? "DONE" : "EDIT";

            btnProtect.rt.gameObject.SetActive(has && !dead);
            btnKill.rt.gameObject.SetActive(has && !dead);
            btnDismiss.rt.gameObject.SetActive(has && !dead);
            btnRename.rt.gameObject.SetActive(has && !dead && mgr.captainCanRename);
            // Covering a shift is not offered for the Relief shift or for reserves.
            btnCover.rt.gameObject.SetActive(has && !dead && sel.shift != CrewShift.Relief && !sel.isReserve);
            btnEdit.rt.gameObject.SetActive(has && !dead && mgr.captainCanRename);

            renameLabel.text = renaming
                ? ("New name:  " + UiKit.Esc(renameBuf) + ((int)(Time.unscaledTime * 2f) % 2 == 0 ? "|" : " ") +
                   "   (Enter = save, Esc = cancel)")
                : "";
        }

        private void UpdateColors(Vector2 mp)
        {
            // Each filter button is painted as selected when it matches the current filter, with
            // dark text on the active one.
            UiKit.Paint(fltDuty, mp, onDutyOnly);
            UiKit.Paint(fltAll, mp, !onDutyOnly);
            fltDuty.label.color = onDutyOnly ? UiKit.Dark : UiKit.Light;
            fltAll.label.color = !onDutyOnly ? UiKit.Dark : UiKit.Light;

            for (int i = 0; i < Rows; i++)
            {
                // Hidden rows are skipped, and the selected person's row is painted as selected.
                if (!rows[i].rt.gameObject.activeSelf) continue;
                int idx = listOffset + i;
                bool sel = idx < view.Count && view[idx].id == selectedId;
                UiKit.Paint(rows[i], mp, sel);
            }
            UiBtn[] others = { btnProtect, btnKill, btnDismiss, btnRename, btnCover };
            for (int i = 0; i < others.Length; i++) UiKit.Paint(others[i], mp, false);
            // Edit is painted by hand so it stays orange for the whole of edit mode, not only on
            // hover.
            btnEdit.bg.color = editMode ? UiKit.Orange : (UiKit.Hot(btnEdit, mp) ? btnEdit.hover : btnEdit.normal);
            btnEdit.label.color = editMode ? UiKit.Dark : UiKit.Light;
            if (editMode)
                for (int i = 0; i < 9; i++) { UiKit.Paint(editMinus[i], mp, false); UiKit.Paint(editPlus[i], mp, false); }

            if (renaming) // keep the cursor glyph alive
            {
                CrewMember sel = selectedId != null ? mgr.ById(selectedId) : null;
                UpdateButtons(sel);
            }
        }
    }
}
