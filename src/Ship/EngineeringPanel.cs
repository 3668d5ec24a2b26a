/*
 * Builds and refreshes the engineering console on top of ConsolePanel. BuildPanel lays out the
 * seven system rows, the warp core column and the bottom controls once, keeping references to the
 * bars and texts in Row objects and fields. UpdatePanel then reads ShipState through S() and the
 * EngineeringSystem singleton on each refresh and writes widths, positions, texts and colours into
 * those references. Input goes the other way: dragging a power track becomes a snapped value
 * passed to SetPower, and the buttons call ToggleRepair, ToggleAuto, ResetPower or DebugDamage.
 * The random-failures button is the one control that sets a field on EngineeringSystem directly.
 */
using System.Collections.Generic;
using Enterprise.Data;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Ship
{
    /// <summary>
    /// The engineering console: seven rows, each with a power bar you can drag, and a
    /// condition bar that shows how hurt that system is and offers a repair. Warp Core adds
    /// core temperature, power supplied and the overload meter, with its own reset.
    /// </summary>
    public class EngineeringPanel : ConsolePanel
    {
        protected override string StationName { get { return "Station_Engineering"; } }
        protected override string StationCode { get { return "06-E"; } }

        /// <summary>
        /// Width of each power track in local units, used by the layout, the drag conversion and
        /// the fill drawing. The fill's starting x of -165 is half of it written as a literal, so
        /// the two must change together.
        /// </summary>
        private const float TrackW = 330f;

        /// <summary>
        /// RowIds and RowNames are parallel arrays read with the same index in BuildRow, so they
        /// must keep the same length and order. Each id is the key given to GetSystem, SetPower and
        /// ToggleRepair, and "core" gets a power-source label instead of a track.
        /// </summary>
        private static readonly string[] RowIds =
            { "impulse", "warp", "sensors", "shields", "weapons", "lifesupport", "core" };
        private static readonly string[] RowNames =
            { "IMPULSE ENGINES", "WARP DRIVE", "SENSORS", "SHIELDS", "WEAPONS", "LIFE SUPPORT", "WARP CORE" };

        /// <summary>
        /// Widgets of one row, kept for UpdatePanel. For the "core" row, fill, handle and value
        /// stay null, and UpdatePanel tests fill to skip them.
        /// </summary>
        private class Row
        {
            public string id;
            public Text value, pct, status;
            public RectTransform fill, handle;
            public RectTransform integrityFill;
            public Image integrityImg;
            public Widget repair;
        }

        private readonly List<Row> rows = new List<Row>();

        private Text outputText, allocText, tempText, riskText, brownText, teamsText;
        private Text autoNote, msgText, autoLabel, failLabel;
        private RectTransform tempFill;
        private Image tempImg;

        protected override void BuildPanel(RectTransform root)
        {
            // Without an EngineeringSystem nothing is built, so outputText stays null and
            // UpdatePanel returns at once.
            if (EngineeringSystem.Instance == null)
            {
                Fail("No EngineeringSystem found. Run Enterprise > Setup Helm System.");
                return;
            }

            Frame(root, "ENGINEERING", "POWER AND DAMAGE CONTROL   USS ENTERPRISE NCC-1701");

            // Column headings.
            AddText(root, "SYSTEM", 24, Amber, TextAnchor.MiddleLeft, new Vector2(-670f, 285f), new Vector2(210f, 36f));
            AddText(root, "POWER   (LINE = DESIGN POWER)", 22, Amber,
                    TextAnchor.MiddleCenter, new Vector2(-390f, 285f), new Vector2(420f, 36f));
            AddText(root, "CONDITION", 24, Amber, TextAnchor.MiddleCenter, new Vector2(-60f, 285f), new Vector2(260f, 36f));
            AddText(root, "REPAIR", 24, Amber, TextAnchor.MiddleCenter, new Vector2(200f, 285f), new Vector2(260f, 36f));

            // Rows are built top to bottom in RowIds order, which is also the order of the rows
            // list.
            for (int i = 0; i < RowIds.Length; i++) BuildRow(root, i);

            BuildCorePanel(root);
            BuildBottom(root);
        }

        private void BuildRow(RectTransform root, int i)
        {
            string id = RowIds[i];
            // Rows are 64 units apart from y 232, so the last row (index 6, the warp core) sits at
            // 232 - 384 = -152.
            float y = 232f - i * 64f;
            var row = new Row { id = id };

            AddText(root, RowNames[i], 24, Amber, TextAnchor.MiddleLeft, new Vector2(-670f, y), new Vector2(210f, 40f));

            // --- power track (the warp core column is an output, not a sink) ---
            if (id != "core")
            {
                RectTransform track = NewRect("Track " + id, root, new Vector2(-390f, y), new Vector2(TrackW, 36f));
                AddImage(track, null, Track, false);

                // The fill starts at the track's left edge with zero width. Its left pivot makes a
                // larger sizeDelta grow to the right only.
                row.fill = NewRect("Fill", track, new Vector2(-165f, 0f), new Vector2(0f, 28f));
                row.fill.pivot = new Vector2(0f, 0.5f);
                AddImage(row.fill, null, new Color(Blue.r, Blue.g, Blue.b, 0.85f), false);

                // design-power marker so the player can see the gap
                RectTransform mark = NewRect("DesignPower", track,
                    new Vector2(55f, 0f), new Vector2(2f, 36f));
                // The marker sits at x 55, which is 220 of 330 units from the left edge, two
                // thirds of the way along the track.
                AddImage(mark, null, new Color(1f, 1f, 1f, 0.55f), false);

                // The handle starts at the track centre; UpdatePanel moves it to the current power
                // on each refresh.
                row.handle = NewRect("Handle", track, Vector2.zero, new Vector2(6f, 44f));
                AddImage(row.handle, null, Amber, false);

                // The drag widget is attached to the track rect. SetFromTrack treats local.x as
                // measured from the track's centre.
                widgets.Add(new Widget
                {
                    rt = track,
                    onDrag = local => SetFromTrack(id, local.x),
                });

                row.value = AddText(root, "", 26, Blue, TextAnchor.MiddleCenter,
                                    new Vector2(-195f, y), new Vector2(80f, 40f));
            }
            else
            {
                AddText(root, "POWER SOURCE", 22, Amber, TextAnchor.MiddleCenter,
                        new Vector2(-300f, y), new Vector2(300f, 40f));
            }

            // --- condition ---
            RectTransform condTrack = NewRect("Condition " + id, root, new Vector2(-95f, y), new Vector2(150f, 20f));
            AddImage(condTrack, null, Track, false);
            // The condition track is 150 wide and its fill is at most 146, so starting at -73
            // leaves a 2-unit margin on each side.
            row.integrityFill = NewRect("ConditionFill", condTrack, new Vector2(-73f, 0f), new Vector2(0f, 14f));
            row.integrityFill.pivot = new Vector2(0f, 0.5f);
            row.integrityImg = AddImage(row.integrityFill, null, Blue, false);

            row.pct = AddText(root, "", 24, Blue, TextAnchor.MiddleCenter, new Vector2(25f, y), new Vector2(70f, 40f));
            row.status = AddText(root, "", 22, Amber, TextAnchor.MiddleCenter, new Vector2(130f, y), new Vector2(120f, 40f));

            // --- repair ---
            row.repair = AddButton(root, "REPAIR", new Vector2(265f, y), new Vector2(130f, 46f), 22,
                () => { if (EngineeringSystem.Instance != null) EngineeringSystem.Instance.ToggleRepair(id); },
                () => { ShipState s = S(); ShipSystemState sy = s != null ? s.GetSystem(id) : null; return sy != null && sy.repairing; });

            // The repair button's second lambda decides whether it shows as active. It returns
            // false when the ship state or this system is missing.
            rows.Add(row);
        }

        private void BuildCorePanel(RectTransform root)
        {
            // Warp core status column — right side.
            Heading(root, "WARP CORE", new Vector2(570f, 278f), 430f);

            outputText = AddText(root, "", 40, Blue, TextAnchor.MiddleCenter, new Vector2(570f, 232f), new Vector2(440f, 50f));
            allocText = AddText(root, "", 28, Blue, TextAnchor.MiddleCenter, new Vector2(570f, 192f), new Vector2(440f, 36f));

            AddText(root, "CORE TEMP", 24, Amber, TextAnchor.MiddleLeft, new Vector2(460f, 142f), new Vector2(160f, 36f));
            RectTransform tempTrack = NewRect("CoreTempBar", root, new Vector2(660f, 142f), new Vector2(300f, 28f));
            AddImage(tempTrack, null, Track, false);
            tempFill = NewRect("CoreTempFill", tempTrack, new Vector2(-148f, 0f), new Vector2(0f, 22f));
            tempFill.pivot = new Vector2(0f, 0.5f);
            tempImg = AddImage(tempFill, null, Blue, false);
            tempText = AddText(tempTrack, "", 20, Color.white, TextAnchor.MiddleCenter, Vector2.zero, new Vector2(300f, 28f));

            riskText = AddText(root, "", 28, Blue, TextAnchor.MiddleCenter, new Vector2(570f, 98f), new Vector2(440f, 36f));
            brownText = AddText(root, "", 24, Red, TextAnchor.MiddleCenter, new Vector2(570f, 62f), new Vector2(440f, 32f));

            // Auto-engineer toggle — manual vs hand it to the computer.
            Widget auto = AddButton(root, "", new Vector2(570f, 10f), new Vector2(400f, 70f), 28,
                () => { if (EngineeringSystem.Instance != null) EngineeringSystem.Instance.ToggleAuto(); },
                () => { ShipState s = S(); return s != null && s.autoEngineer; });
            // The button is created with no text, so its label is kept and rewritten every refresh
            // to show ON or OFF.
            autoLabel = auto.label;
            autoNote = AddText(root, "", 20, Amber, TextAnchor.MiddleCenter, new Vector2(570f, -40f), new Vector2(440f, 32f));

            // Repair teams.
            teamsText = AddText(root, "", 28, Blue, TextAnchor.MiddleCenter, new Vector2(570f, -90f), new Vector2(440f, 36f));

            // No state lambda is passed, so this button has no active state of its own.
            AddButton(root, "RESET POWER", new Vector2(570f, -160f), new Vector2(300f, 56f), 24,
                () => { if (EngineeringSystem.Instance != null) EngineeringSystem.Instance.ResetPower(); });
        }

        private void BuildBottom(RectTransform root)
        {
            // Test damage and the random-failure toggle.
            AddButton(root, "TEST: DAMAGE A SYSTEM", new Vector2(-540f, -250f), new Vector2(340f, 56f), 22,
                () => { if (EngineeringSystem.Instance != null) EngineeringSystem.Instance.DebugDamage(); });

            Widget fails = AddButton(root, "", new Vector2(-190f, -250f), new Vector2(340f, 56f), 22,
                () => {
                    EngineeringSystem eng = EngineeringSystem.Instance;
                    if (eng != null) eng.randomFailures = !eng.randomFailures;
                },
                () => { EngineeringSystem eng = EngineeringSystem.Instance; return eng != null && eng.randomFailures; });
            // The label is kept for the same reason as autoLabel, and its text follows
            // eng.randomFailures in UpdatePanel.
            failLabel = fails.label;

            AddText(root, "DRAG OR CLICK A POWER BAR. A SYSTEM WORKS AS WELL AS ITS POWER TIMES ITS CONDITION.",
                    20, TextDim, TextAnchor.MiddleLeft, new Vector2(-20f, -292f), new Vector2(1500f, 30f));

            msgText = AddText(root, "", 30, Amber, TextAnchor.MiddleLeft, new Vector2(-260f, -358f), new Vector2(1000f, 50f));
        }

        // ---------------------------------------------------------------------
        // Dragging a power bar
        // ---------------------------------------------------------------------

        /// <summary>Converts a drag position along a track into a 0-150 power value.</summary>
        private void SetFromTrack(string id, float localX)
        {
            if (EngineeringSystem.Instance == null) return;
            // Maps the track's span of -165 to +165 onto 0 to 1. For example, localX 0 gives 0.5
            // and localX 55 gives 220/330, about 0.667. Positions past either end clamp to 0 or 1.
            float left = -TrackW * 0.5f;
            float frac = Mathf.Clamp01((localX - left) / TrackW);
            // snap to steps of 5 so it is easy to read and repeat
            float value = Mathf.Round(frac * EngineeringSystem.MaxPower / 5f) * 5f;
            // Half the track gives half of MaxPower rounded to the nearest multiple of 5. Any
            // further limit on the value is left to SetPower.
            EngineeringSystem.Instance.SetPower(id, value);
        }

        // ---------------------------------------------------------------------
        // Refresh
        // ---------------------------------------------------------------------

        protected override void UpdatePanel()
        {
            ShipState s = S();
            EngineeringSystem eng = EngineeringSystem.Instance;
            // outputText is null until BuildPanel has finished, so this check also covers a failed
            // build.
            if (s == null || eng == null || outputText == null) return;

            foreach (var row in rows)
            {
                ShipSystemState sys = s.GetSystem(row.id);
                // If the ship has no such system, the row is skipped and keeps the values it last
                // showed.
                if (sys == null) continue;

                if (row.fill != null)
                {
                    // This inverts SetFromTrack. A fraction of 0.5 gives a fill width of 165 and
                    // puts the handle at x 0, the track centre.
                    float frac = Mathf.Clamp01(sys.power / EngineeringSystem.MaxPower);
                    row.fill.sizeDelta = new Vector2(TrackW * frac, 28f);
                    row.handle.anchoredPosition = new Vector2(-TrackW * 0.5f + TrackW * frac, 0f);
                    row.value.text = Mathf.RoundToInt(sys.power).ToString(Inv);
                    // When the system is offline, the number stays but is drawn in a faint blue.
                    row.value.color = sys.online ? Blue : new Color(0.55f, 0.85f, 1f, 0.35f);
                }

                float integ = Mathf.Clamp01(sys.integrity);
                row.integrityFill.sizeDelta = new Vector2(146f * integ, 14f);
                // Colour bands for condition: above 0.6 is blue, above 0.3 is warning and 0.3 or
                // less is red. For example, 0.45 shows in the warning colour.
                row.integrityImg.color = integ > 0.6f ? Blue : integ > 0.3f ? Warn : Red;
                row.pct.text = Mathf.RoundToInt(integ * 100f).ToString(Inv) + "%";

                // Status checks run in priority order, so an offline system shows OFFLINE even
                // while it is being repaired. The 0.999 cut lets values such as 0.9995, which
                // already show as 100%, read as OK.
                if (!sys.online) { row.status.text = "OFFLINE";   row.status.color = Red; }
                else if (sys.repairing) { row.status.text = "REPAIRING"; row.status.color = Orange; }
                else if (integ < 0.999f) { row.status.text = "DAMAGED"; row.status.color = Warn; }
                else { row.status.text = "OK"; row.status.color = Blue; }
            }

            // --- power summary ---
            outputText.text = "OUTPUT  " + eng.Capacity.ToString("N0", Inv);
            allocText.text = "ALLOCATED  " + eng.Allocated.ToString("N0", Inv) + " / " + eng.Capacity.ToString("N0", Inv);
            // The allocation line turns to the warning colour once allocation is within 0.5 of
            // capacity.
            allocText.color = eng.Allocated >= eng.Capacity - 0.5f ? Warn : Blue;

            float temp = Mathf.Clamp01(s.coreTemp);
            tempFill.sizeDelta = new Vector2(296f * temp, 22f);
            // Temperature bands are below 0.5, below 0.75, below 0.9 and the rest. The same cut
            // points choose the risk text below, so the bar colour and the risk text always agree.
            tempImg.color = temp < 0.5f ? Blue : temp < 0.75f ? Warn : temp < 0.9f ? Hot : Red;
            tempText.text = Mathf.RoundToInt(temp * 100f).ToString(Inv) + "%";

            // At CRITICAL, (int)(Time.time * 3) % 2 flips every third of a second, so the text
            // blinks between red and the warning colour.
            if (temp < 0.5f) { riskText.text = "OVERLOAD RISK: LOW"; riskText.color = Blue; }
            else if (temp < 0.75f) { riskText.text = "OVERLOAD RISK: MODERATE"; riskText.color = Warn; }
            else if (temp < 0.9f) { riskText.text = "OVERLOAD RISK: HIGH"; riskText.color = Hot; }
            else { riskText.text = "OVERLOAD RISK: CRITICAL"; riskText.color = (int)(Time.time * 3f) % 2 == 0 ? Red : Warn; }

            // Brownout is shown only below 0.995. For example, 0.874 reads "SYSTEMS AT 87% POWER",
            // and at 0.995 or above the line is blank.
            brownText.text = eng.Brownout < 0.995f
                ? "BROWNOUT: SYSTEMS AT " + Mathf.RoundToInt(eng.Brownout * 100f).ToString(Inv) + "% POWER"
                : "";

            autoLabel.text = s.autoEngineer ? "AUTO ENGINEER: ON" : "AUTO ENGINEER: OFF";
            autoNote.text = s.autoEngineer ? "AN ENGINEER MANAGES POWER AND REPAIRS" : "YOU ARE IN CHARGE OF POWER AND REPAIRS";
            // Shows busy teams against the total, e.g. "2 / 3 BUSY".
            teamsText.text = "REPAIR TEAMS  " + eng.TeamsBusy + " / " + eng.repairTeams + " BUSY";
            failLabel.text = eng.randomFailures ? "RANDOM FAILURES: ON" : "RANDOM FAILURES: OFF";

            // A message stays up for six seconds after MessageTime. Danger messages blink on the
            // same third-of-a-second cadence as the critical risk text, and after the six seconds
            // the line falls back to the nominal text.
            if (!string.IsNullOrEmpty(eng.Message) && Time.time - eng.MessageTime < 6f)
            {
                msgText.text = eng.Message;
                bool danger = eng.MessageDanger && ((int)(Time.time * 3f) % 2 == 0);
                msgText.color = eng.MessageDanger ? (danger ? Red : Warn) : Blue;
            }
            else
            {
                msgText.text = "ENGINEERING NOMINAL";
                msgText.color = TextDim;
            }
        }
    }
}
