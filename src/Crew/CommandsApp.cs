/*
 * Presents a PADD menu of crew orders grouped into categories, and turns a click into a command
 * string handed to CrewOrders. Build creates every button once; Layout then only switches buttons
 * on and off, showing the item grid in menu mode and the back button, title and body rows in
 * picker mode. Tick runs each frame: it paints hover states, scrolls the picker with the mouse
 * wheel and resolves a click in a fixed order of categories, chatter toggle, then the current
 * mode's buttons. Picker items open a list of bodies sorted by distance, and the chosen body's
 * name is appended to the item's verb before sending.
 */
using System;
using System.Collections.Generic;
using Enterprise.Missions;
using Enterprise.Padd;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Crew
{
    /// <summary>
    /// PADD 06-F. Crew order menu: no need to type. The player picks an order,
    /// the right officer receives it, and they may answer with a concern of
    /// their own before acting. Destinations are picked nearest first so a
    /// hundred-body set stays usable.
    /// </summary>
    public class CommandsApp : PaddApp
    {
        /// <summary>
        /// Runs once after the first scene loads and registers a factory under "commands", the same
        /// string Id returns.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            PaddRegistry.Register("commands", () => new CommandsApp());
        }

        public override string Id { get { return "commands"; } }
        public override string Title { get { return "Commands"; } }
        public override string Code { get { return "06-F"; } }
        public override Color Tint { get { return new Color(0.95f, 0.55f, 0.30f); } }

        /// <summary>
        /// A plain entry sends cmd as it stands; a picker entry leaves cmd null and holds verb
        /// instead, a command prefix ending in a space so a body name can be appended.
        /// </summary>
        private class Item
        {
            public string label, cmd, verb;
            public bool picker;
        }

        /// <summary>
        /// Each index here matches the row of Items at the same index, and the count also sizes
        /// catBtns.
        /// </summary>
        private static readonly string[] Cats =
            { "Helm", "Science", "Engineering", "Alerts", "Reports", "Computer", "Answer" };

        private static Item I(string label, string cmd) { return new Item { label = label, cmd = cmd }; }
        private static Item P(string label, string verb) { return new Item { label = label, verb = verb, picker = true }; }

        /// <summary>
        /// Rows are indexed by category. No row may hold more than the 15 item buttons, since
        /// Layout and Tick only show and test the first itemBtns.Length entries; the Helm row uses
        /// 13.
        /// </summary>
        private static readonly Item[][] Items = {
            new[] { I("All stop", "helm, all stop"), I("Half impulse", "helm, half impulse"),
                    I("Full impulse", "helm, full impulse"), I("Warp 3", "helm, warp 3"),
                    I("Warp 5", "helm, warp 5"), I("Warp 7", "helm, warp 7"),
                    I("Drop out of warp", "helm, drop out of warp"),
                    I("Autopilot on", "helm, autopilot on"), I("Autopilot off", "helm, autopilot off"),
                    I("Engage", "helm, engage"), I("Dock", "helm, dock"), I("Undock", "helm, undock"),
                    P("Course to...", "helm, set course for ") },
            new[] { I("Scan nearest planet", "science, scan the nearest planet"),
                    P("Scan...", "science, scan "), I("Science report", "science, report") },
            new[] { I("Auto engineer on", "engineering, auto engineer on"),
                    I("Auto engineer off", "engineering, auto engineer off"),
                    I("Reset power", "engineering, reset power"),
                    I("Engineering report", "engineering, report") },
            new[] { I("Cancel alert", "stand down"),
                    I("Yellow alert", "yellow alert"), I("Red alert", "red alert") },
            new[] { I("Status report", "status report"), I("Helm report", "helm, report"),
                    I("Science report", "science, report"), I("Engineering report", "engineering, report"),
                    I("Ops report", "ops, report"), I("Comms report", "comms, report"),
                    I("Tactical report", "tactical, report") },
            new[] { I("Where are we?", "computer, where are we"),
                    I("What time is it?", "computer, what time is it"),
                    I("Who is on duty?", "computer, who is on duty"),
                    I("Nearest planet?", "computer, nearest planet") },
            new[] { I("Yes, proceed", "yes"), I("No, belay that", "no") }
        };

        private const bool CloseAfterOrder = true;

        private UiBtn[] catBtns = new UiBtn[Cats.Length];
        /// <summary>
        /// Fifteen slots that Build lays out as a three-column grid, enough for the longest
        /// category.
        /// </summary>
        private UiBtn[] itemBtns = new UiBtn[15];
        /// <summary>
        /// Nine visible picker rows; pickOffset slides this window over pickBodies to scroll.
        /// </summary>
        private UiBtn[] pickRows = new UiBtn[9];
        private UiBtn chatBtn, backBtn;
        private Text hint, pickTitle;
        /// <summary>
        /// The selected category survives closing the app, so OnOpen reopens the same category.
        /// </summary>
        private int cat;
        private bool picking;
        private Item pickItem;
        /// <summary>
        /// Body indices sorted nearest first, rebuilt on each StartPicker so the order reflects the
        /// ship's position when the picker opened.
        /// </summary>
        private readonly List<int> pickBodies = new List<int>();
        private int pickOffset;

        protected override void Build()
        {
            for (int i = 0; i < Cats.Length; i++)
                catBtns[i] = UiKit.Btn(Root, "Cat" + i, 0, i * 60, 260, 54, Cats[i], 24);
            chatBtn = UiKit.Btn(Root, "Chatter", 0, 440, 260, 54, "", 20);
            hint = UiKit.Txt(Root, "Hint", 0, 510, 260, 130, 19, UiKit.Dim);
            hint.text = "Orders go to the right officer, who may voice concerns first. " +
                        "Also: T types an order, V speaks one.";

            for (int i = 0; i < itemBtns.Length; i++)
                itemBtns[i] = UiKit.Btn(Root, "Item" + i, 290 + (i % 3) * 290, (i / 3) * 84, 270, 72, "", 24);

            backBtn = UiKit.Btn(Root, "Back", 290, 0, 150, 44, "< BACK", 22);
            backBtn.label.alignment = TextAnchor.MiddleCenter;
            pickTitle = UiKit.Txt(Root, "PickTitle", 460, 0, 680, 44, 24, UiKit.Orange, TextAnchor.MiddleLeft);
            // Picker rows start at y 54, below the back button and title, and sit 64 apart.
            for (int i = 0; i < pickRows.Length; i++)
                pickRows[i] = UiKit.Btn(Root, "Pick" + i, 290, 54 + i * 64, 850, 58, "", 22);
            // Starts on the first category in menu mode, so only that row's item buttons are
            // active.
            SelectCat(0);
        }

        public override void OnOpen()
        {
            // Any picker left open on the last visit is dropped, but the category is kept.
            picking = false;
            SelectCat(cat);
        }

        /// <summary>
        /// Every category change also leaves the picker, and Layout re-applies visibility.
        /// </summary>
        private void SelectCat(int c) { cat = c; picking = false; Layout(); }

        private void Layout()
        {
            Item[] list = Items[cat];
            for (int i = 0; i < itemBtns.Length; i++)
            {
                // Buttons past the row's length are hidden, as are all of them while picking; none
                // are destroyed.
                bool shown = !picking && i < list.Length;
                itemBtns[i].rt.gameObject.SetActive(shown);
                if (shown) itemBtns[i].label.text = list[i].label;
            }
            backBtn.rt.gameObject.SetActive(picking);
            pickTitle.gameObject.SetActive(picking);
            // All picker rows are hidden first; RefreshPicker then re-enables only the rows that
            // have a body behind them.
            for (int i = 0; i < pickRows.Length; i++) pickRows[i].rt.gameObject.SetActive(false);
            if (picking) RefreshPicker();
        }

        // ---- Picker: nearest first ----

        private void StartPicker(Item item)
        {
            picking = true;
            pickItem = item;
            pickOffset = 0;
            pickBodies.Clear();
            for (int i = 0; i < ShipLink.BodyCount; i++) pickBodies.Add(i);
            // Distances are read at sort time, so the order stays fixed until the next
            // StartPicker, while row labels re-read distances on every refresh.
            pickBodies.Sort((a, b) => ShipLink.DistanceTo(a).CompareTo(ShipLink.DistanceTo(b)));
            // Verbs starting with "science" get the scan prompt; every other picker verb gets the
            // destination prompt.
            pickTitle.text = item.verb.StartsWith("science")
                ? "Choose what to scan (nearest first)" : "Choose a destination (nearest first)";
            Layout();
        }

        private void RefreshPicker()
        {
            // Keeps the last page full: with 20 bodies and 9 rows the offset ranges from 0 to 11,
            // and with fewer bodies than rows the upper bound becomes 0.
            pickOffset = Mathf.Clamp(pickOffset, 0, Mathf.Max(0, pickBodies.Count - pickRows.Length));
            for (int i = 0; i < pickRows.Length; i++)
            {
                int idx = pickOffset + i;
                bool shown = idx < pickBodies.Count;
                pickRows[i].rt.gameObject.SetActive(shown);
                if (!shown) continue;
                int b = pickBodies[idx];
                // Shows the name, the distance rounded to whole units and a scanned tag, with the
                // tail in a rich-text color; a body 1234.6 away reads "1235 units".
                pickRows[i].label.text = UiKit.Esc(ShipLink.BodyName(b)) +
                                         "    <color=#8FA0C0>" + Mathf.RoundToInt(ShipLink.DistanceTo(b)) +
                                         " units" + (ShipLink.IsScanned(b) ? "   scanned" : "") + "</color>";
            }
        }

        /// <summary>
        /// Without a running CrewOrders the order is dropped, a three-second hint is shown and the
        /// PADD stays open; otherwise the order goes out with "menu" as its source and the PADD
        /// closes.
        /// </summary>
        private void Send(string cmd)
        {
            if (CrewOrders.Instance == null)
            {
                Host.ShowHint("Crew orders are not running. Run Enterprise > Setup Crew Orders.", 3f);
                return;
            }
            CrewOrders.Instance.Submit(cmd, "menu");
            Host.Close();
        }

        public override void Tick(PaddFrame f)
        {
            CrewChat chat = CrewChat.Instance;
            // The chatter label is rebuilt every frame from CrewChat, so changes made elsewhere
            // show at once; N/A stands for a missing CrewChat.
            chatBtn.label.text = "CHATTER: " + (chat != null ? chat.chattiness.ToString().ToUpperInvariant() : "N/A");

            for (int i = 0; i < catBtns.Length; i++)
                UiKit.Paint(catBtns[i], f.mouse, i == cat);
            UiKit.Paint(chatBtn, f.mouse);
            if (picking)
            {
                // Each wheel step moves two rows, and positive values scroll toward the nearest
                // bodies: a wheel value of 1 lowers the offset by 2, and RefreshPicker re-clamps
                // it.
                if (f.wheel != 0f) { pickOffset -= Mathf.RoundToInt(f.wheel * 2f); RefreshPicker(); }
                UiKit.Paint(backBtn, f.mouse);
                for (int i = 0; i < pickRows.Length; i++) UiKit.Paint(pickRows[i], f.mouse);
            }
            else
            {
                Item[] list = Items[cat];
                for (int i = 0; i < list.Length && i < itemBtns.Length; i++) UiKit.Paint(itemBtns[i], f.mouse);
            }

            // Clicks are checked in priority order and each handler returns, so one click triggers
            // at most one action.
            if (!f.click) return;
            for (int i = 0; i < catBtns.Length; i++)
                if (UiKit.Hot(catBtns[i], f.mouse)) { SelectCat(i); return; }
            if (UiKit.Hot(chatBtn, f.mouse) && chat != null)
            {
                // Cycles the first three Chattiness values by their integer order, wrapping from 2
                // back to 0.
                chat.chattiness = (Chattiness)(((int)chat.chattiness + 1) % 3);
                return;
            }

            if (picking)
            {
                // Back returns to the same category's grid without sending anything.
                if (UiKit.Hot(backBtn, f.mouse)) { picking = false; Layout(); return; }
                for (int i = 0; i < pickRows.Length; i++)
                {
                    int idx = pickOffset + i;
                    // Rows past the end of the list are inactive, so the loop stops at the first
                    // index that has no body.
                    if (idx >= pickBodies.Count) break;
                    if (UiKit.Hot(pickRows[i], f.mouse))
                    {
                        // The command is the verb plus the raw body name, such as "helm, set
                        // course for " followed by the name; the escaped form is used only for
                        // display.
                        Send(pickItem.verb + ShipLink.BodyName(pickBodies[idx]));
                        picking = false; Layout();
                        return;
                    }
                }
            }
            else
            {
                Item[] list = Items[cat];
                for (int i = 0; i < list.Length && i < itemBtns.Length; i++)
                    if (UiKit.Hot(itemBtns[i], f.mouse))
                    {
                        // Picker entries open the body list instead of sending, because their cmd
                        // is null.
                        if (list[i].picker) { StartPicker(list[i]); return; }
                        Send(list[i].cmd);
                        return;
                    }
            }
        }
    }
}
