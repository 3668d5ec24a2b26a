/*
 * Builds the replicator's room and runs the replicator itself. ReplicatorGeometry adds the room's
 * parts to a Batch, pairing most boxes with a solid of the same centre and size, and gives the
 * pad's local point. Replicator builds a console whose tab, slot, scroll and recycle buttons each
 * carry a DeckControl with a string arg, which Prompt and Press parse. Refresh filters
 * Replicables.All by the current category into a 3×4 grid paged by whole rows. Replicate clears
 * this machine's loose items from the pad, spawns the new one there and grows it under a flash,
 * while Recycle removes a held or nearby replicated item. Every instance shares one sound clip,
 * synthesised on first play.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Carry;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    /// <summary>
    /// The replicator's room: enclosing walls open only on its link door, and
    /// a raised niche holding the pad. Pure geometry, built through a Batch.
    /// </summary>
    public static class ReplicatorGeometry
    {
        /// <summary>
        /// Metres.
        /// </summary>
        public const float OpenW    = 1.10f;   // link width
        public const float WallT    = 0.20f;   // wall thickness
        /// <summary>
        /// Works out to 0.96, the top face of the niche floor, which sits at 0.94 with a thickness
        /// of 0.04.
        /// </summary>
        public const float ShelfY   = 0.24f * 4f;                 // bottom of niche frame
        /// <summary>
        /// The niche ceiling is centred at 1.68 and is 0.04 thick, so its underside sits exactly at
        /// this height.
        /// </summary>
        public const float TopY     = 1.66f;                      // interior head, where the header runs
        public const float Depth    = 0.5f;                       // back wall face

        /// <summary>
        /// The back wall below the niche and the header above it, both solid.
        /// </summary>
        public static void WallAround(Batch b, UnityEngine.Material wall, float wallHeight)
        {
            // Back wall, up to the niche's shelf.
            Vector3 back = new Vector3(-0.10f, ShelfY * 0.5f, 0f);
            // X is the wall's thickness and Z runs across the opening. Centring at half of ShelfY
            // makes the box span from the floor up to 0.96.
            Vector3 backSize = new Vector3(WallT, ShelfY, OpenW);
            b.Box(wall, back, backSize);
            // Each visible box is paired with a solid of the same centre and size at zero yaw. The
            // header below follows the same pattern.
            b.SolidYaw(back, backSize, 0f);

            // Its header: from the niche's head up to the wall's full height.
            float headerH = wallHeight - TopY;
            Vector3 header = new Vector3(-0.10f, TopY + headerH * 0.5f, 0f);
            Vector3 headerSize = new Vector3(WallT, headerH, OpenW);
            b.Box(wall, header, headerSize);
            b.SolidYaw(header, headerSize, 0f);
        }

        /// <summary>
        /// The niche behind the doorway: floor, side walls, ceiling and a dark
        /// back panel, glowing strips, a light under the ceiling, the pad and
        /// a steel frame round the opening.
        /// </summary>
        public static void Niche(Batch b)
        {
            // The niche runs from the opening plane at x = 0 back to x = -0.5. midY 1.31 lies
            // halfway between 0.96 and 1.66, and padH 0.7 is exactly that gap.
            float nicheW  = 0.5f;
            float midY    = 1.31f;
            float padH    = 0.7f;

            Material white = LookKit.White;

            // Floor of the niche.
            Vector3 basePos = new Vector3(-nicheW * 0.5f + 0.02f, 0.94f, 0f);
            Vector3 baseSize = new Vector3(nicheW + 0.04f, 0.04f, OpenW);
            b.Box(white, basePos, baseSize);
            b.SolidYaw(basePos, baseSize, 0f);

            // Side walls, left and right.
            foreach (float side in new float[] { -1f, +1f })
            {
                // With a thickness of 0.04 at z ±0.57, the inner faces land at ±0.55, which is
                // half of OpenW.
                Vector3 p = new Vector3(-nicheW * 0.5f, midY, side * 0.57f);
                Vector3 s = new Vector3(nicheW, padH, 0.04f);
                b.Box(white, p, s);
                b.SolidYaw(p, s, 0f);
            }

            // Ceiling of the niche.
            Vector3 top = new Vector3(-nicheW * 0.5f, 1.68f, 0f);
            // At 1.18 wide, the ceiling reaches z ±0.59 and covers the tops of both side walls.
            Vector3 topSize = new Vector3(nicheW, 0.04f, 1.18f);
            b.Box(white, top, topSize);
            b.SolidYaw(top, topSize, 0f);

            // Dark back panel.
            Vector3 backPanel = new Vector3(-nicheW, midY, 0f);
            b.Box(LookKit.Dark, backPanel, new Vector3(0.03f, padH, OpenW));
            b.SolidYaw(backPanel, new Vector3(0.03f, padH, OpenW), 0f);

            // Glowing strips on the back panel.
            b.noShadow = true;
            int n = 6;
            for (int i = 0; i < n; i++)
            {
                // With n = 6, the strips fall at z -0.45, -0.27, -0.09, 0.09, 0.27 and 0.45. At x
                // -0.48 they sit just in front of the panel's face at -0.485.
                b.Box(LookKit.MedBlueGlow, new Vector3(-nicheW + 0.02f, midY, -0.45f + i * 0.90f / (n - 1)),
                    new Vector3(0.006f, padH - 0.14f, 0.025f));
            }

            // Light strip under the ceiling.
            Vector3 lip = new Vector3(-nicheW * 0.5f, 1.654f, 0f);
            // At y 1.654 this sits just below the ceiling's underside at 1.66.
            b.Box(LookKit.MedWhiteGlow, lip, new Vector3(nicheW - 0.1f, 0.008f, 0.9f));

            // The pad on the niche floor.
            Vector3 pad = new Vector3(PadLocal.x, ShelfY + 0.002f, 0f);
            b.Disc(LookKit.MedBlueGlow, pad, Vector3.up, 0.20f, 28);
            b.Disc(LookKit.Dark, pad + new Vector3(0, 0.002f, 0), Vector3.up, 0.20f * 0.9f, 28);
            b.Disc(LookKit.MedBlueGlow, pad + new Vector3(0, 0.004f, 0), Vector3.up, 0.025f, 14);
            b.noShadow = false;

            // Steel frame round the opening: sill, lintel and two side posts.
            b.Box(LookKit.Steel, new Vector3(0.012f, 0.97f, 0f),
                new Vector3(0.03f, 0.02f, 1.2f));
            b.Box(LookKit.Steel, new Vector3(0.012f, 1.68f, 0f),
                new Vector3(0.03f, 0.04f, 1.2f));
            foreach (float side in new float[] { -1f, +1f })
                b.Box(LookKit.Steel, new Vector3(0.012f, midY, side * 0.58f),
                    new Vector3(0.03f, padH, 0.04f));
        }

        /// <summary>
        /// Replicator uses this point for the spawn position, the search centre for pad items and
        /// the flash placement.
        /// </summary>
        public static readonly Vector3 PadLocal = new Vector3(-0.25f, ShelfY, 0f);
    }

    /// <summary>
    /// The replicator: a console with grouped, scrollable menus that makes the
    /// chosen item on the pad in the niche, and recycles what it made.
    /// </summary>
    public class Replicator : MonoBehaviour
    {
        public class Spec { public Vector3 pos; public float yaw; }

        /// <summary>
        /// Also sets the busy window: Replicate blocks new requests for MakeTime + 0.3 = 1.5 s.
        /// </summary>
        const float MakeTime = 1.2f;
        const int Cols = 3, Rows = 4;
        /// <summary>
        /// Matched by index with TabNames, so the two arrays must keep the same order and length.
        /// </summary>
        static readonly ReplicaCategory[] Tabs =
        {
            ReplicaCategory.Meal, ReplicaCategory.Snack, ReplicaCategory.HotDrink,
            ReplicaCategory.ColdDrink, ReplicaCategory.Alien, ReplicaCategory.Padd
        };
        static readonly string[] TabNames = { "MEALS", "SNACKS & FRUIT", "HOT DRINKS", "COLD DRINKS", "ALIEN FOOD", "PADD" };

        ReplicaCategory current = ReplicaCategory.Meal;
        readonly List<Replicables.Def> shown = new List<Replicables.Def>();
        readonly PanelButton[] slots = new PanelButton[Cols * Rows];
        PanelButton upButton, downButton;
        Text pageText;
        /// <summary>
        /// The first visible row of the filtered list. Refresh clamps it into range.
        /// </summary>
        int rowOffset;
        /// <summary>
        /// The earliest unscaled time at which Update accepts the next wheel step.
        /// </summary>
        float wheelAt;
        Text status;
        float busyUntil;
        Light flash;
        AudioSource audioSource;
        /// <summary>
        /// Static, so every replicator shares the one synthesised clip.
        /// </summary>
        static AudioClip clip;

        public static Replicator Create(Transform parent, Vector3 pos, float yaw)
        {
            var go = DeckKit.Node("Replicator", parent, pos, yaw);
            var r = go.gameObject.AddComponent<Replicator>();
            r.BuildConsole();
            return r;
        }

        void BuildConsole()
        {
            var panel = DeckPanel.Create(transform, "ReplicatorConsole",
                new Vector3(0f, 1.5f, -1.25f), -90f, 0.9f, "REP-1", "REPLICATOR", "SELECT AN ITEM");
            status = panel.AddText("READY", 34, SnwStyle.Data, TextAnchor.MiddleCenter, new Vector2(-300f, -250f), new Vector2(340f, 60f));
            pageText = panel.AddText("", 26, SnwStyle.TextDim, TextAnchor.MiddleCenter, new Vector2(40f, -250f), new Vector2(300f, 50f));

            for (int t = 0; t < Tabs.Length; t++)
            {
                var cat = Tabs[t];
                // Tabs run from x -620 to 620 in steps of 248. cat is a fresh local on each pass,
                // so each tab's look lambda lights up only for its own category.
                var tab = panel.AddButton(TabNames[t], new Vector2(-620 + t * 248, 240f), new Vector2(240f, 80f), 26,
                    () => current == cat ? PanelLook.On : PanelLook.Idle);
                Hook(tab, "cat:" + (int)cat);
            }
            for (int s = 0; s < slots.Length; s++)
            {
                // Slots fill row by row: for example s = 5 gives col 2, row 1, placed at (430,
                // 40).
                int col = s % Cols, row = s / Cols;
                slots[s] = panel.AddButton("", new Vector2(-430 + col * 430, 130 - row * 90), new Vector2(410f, 80f), 30, () => PanelLook.Idle);
                Hook(slots[s], "slot:" + s);
                var l = slots[s].label;
                l.horizontalOverflow = HorizontalWrapMode.Wrap;
                l.verticalOverflow = VerticalWrapMode.Truncate;
                l.resizeTextForBestFit = true;
                l.resizeTextMinSize = 14;
                l.resizeTextMaxSize = 30;
            }
            var recycle = panel.AddButton("RECYCLE", new Vector2(-620f, -250f), new Vector2(240f, 80f), 30, () => PanelLook.Red);
            Hook(recycle, "recycle");
            upButton = panel.AddButton("UP", new Vector2(340, -250f), new Vector2(180f, 80f), 30, () => PanelLook.Idle);
            Hook(upButton, "scroll:-1");
            downButton = panel.AddButton("DOWN", new Vector2(560, -250f), new Vector2(180f, 80f), 30, () => PanelLook.Idle);
            Hook(downButton, "scroll:1");

            // Runs once at build time so the first category's items and page text show
            // immediately.
            Refresh();

            // The flash and the audio live on the replicator proper, by the pad.
            flash = DeckKit.PointLight(transform, ReplicatorGeometry.PadLocal + new Vector3(0.1f, 0.35f, 0f), 2.5f, 3f, new Color(0.55f, 0.8f, 1f));
            // Kept off until Materialize or RecycleFlash switches it on.
            flash.enabled = false;
            audioSource = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 1 makes the sound fully 3D, fading between 1 m and 10 m.
            audioSource.spatialBlend = 1f;
            audioSource.minDistance = 1f;
            audioSource.maxDistance = 10f;
            audioSource.volume = 0.5f;
            audioSource.playOnAwake = false;
        }

        /// <summary>
        /// The DeckControl sits on the button's hit object and carries arg back to Prompt and
        /// Press.
        /// </summary>
        void Hook(PanelButton b, string arg)
        {
            var c = b.hit.AddComponent<DeckControl>();
            c.replicator = this;
            c.arg = arg;
        }

        void Refresh()
        {
            shown.Clear();
            foreach (var def in Replicables.All)
                if (def.category == current) shown.Add(def);

            // Everything the menu can offer, not how much of it fits on a panel.
            int rowsTotal = (shown.Count + Cols - 1) / Cols;
            int maxOffset = Mathf.Max(0, rowsTotal - Rows);
            // The clamp absorbs scrolling past either end and shrinking lists after a category
            // change.
            rowOffset = Mathf.Clamp(rowOffset, 0, maxOffset);

            for (int s = 0; s < slots.Length; s++)
            {
                // For example, with rowOffset 1, slot s = 4 maps to (1 + 1) * 3 + 1 = 7.
                int i = (rowOffset + s / Cols) * Cols + s % Cols;
                bool exists = i < shown.Count;
                // Empty slots hide both their graphic and their hit object, so they can be neither
                // seen nor aimed at.
                slots[s].rt.gameObject.SetActive(exists);
                slots[s].hit.SetActive(exists);
                if (exists) slots[s].label.text = shown[i].name.ToUpperInvariant();
            }
            bool paged = maxOffset > 0;
            upButton.rt.gameObject.SetActive(paged && rowOffset > 0);
            upButton.hit.SetActive(paged && rowOffset > 0);
            downButton.rt.gameObject.SetActive(paged && rowOffset < maxOffset);
            downButton.hit.SetActive(paged && rowOffset < maxOffset);
            // For example, 14 items at rowOffset 1 read "ROWS 2-5 OF 5". Unpaged lists show a
            // count such as "1 ITEM".
            pageText.text = paged
                ? "ROWS " + (rowOffset + 1) + "-" + Mathf.Min(rowsTotal, rowOffset + Rows) + " OF " + rowsTotal
                : shown.Count + (shown.Count == 1 ? " ITEM" : " ITEMS");
        }

        /// <summary>
        /// Uses the same mapping as Refresh, applied to the current page. It returns null for slots
        /// past the end of the list.
        /// </summary>
        Replicables.Def SlotItem(int j)
        {
            int i = (rowOffset + j / Cols) * Cols + j % Cols;
            return i >= 0 && i < shown.Count ? shown[i] : null;
        }

        void Scroll(int rows)
        {
            rowOffset += rows;
            Refresh();
        }

        /// <summary>
        /// The scroll wheel, over the console you are aiming at.
        /// </summary>
        void Update()
        {
            var aim = Quarters.Aimed;
            // The wheel only acts while the aimed control belongs to this replicator, and only one
            // step is allowed per 0.08 s of unscaled time.
            if (aim == null || aim.replicator != this || Time.unscaledTime < wheelAt) return;
            float w = Enterprise.Missions.PadInput.Scroll;
            if (Mathf.Abs(w) < 0.1f) return;
            wheelAt = Time.unscaledTime + 0.08f;
            // A positive wheel value moves up one row, and a negative value moves down one.
            Scroll(w > 0f ? -1 : 1);
        }

        public string Prompt(DeckControl c)
        {
            if (c.arg == "recycle") return "Press E - recycle what you hold (or what is on the pad)";
            if (c.arg.StartsWith("cat:")) return "Press E - show this group";
            if (c.arg.StartsWith("scroll:")) return "Press E - scroll the menu (or use the mouse wheel)";
            // Substring(5) strips the "slot:" prefix. Any other arg yields an empty prompt.
            var d = c.arg.StartsWith("slot:") ? SlotItem(int.Parse(c.arg.Substring(5))) : null;
            return d != null ? "Press E - replicate " + d.name : "";
        }

        public void Press(DeckControl c)
        {
            if (c.arg.StartsWith("cat:"))
            {
                // Switching category resets rowOffset to the first row.
                current = (ReplicaCategory)int.Parse(c.arg.Substring(4));
                rowOffset = 0;
                Refresh();
                return;
            }
            if (c.arg.StartsWith("scroll:")) { Scroll(int.Parse(c.arg.Substring(7))); return; }
            if (c.arg == "recycle") { Recycle(); return; }
            // Any arg that is not a slot is looked up by name after its first five characters.
            var def = c.arg.StartsWith("slot:") ? SlotItem(int.Parse(c.arg.Substring(5))) : Replicables.Find(c.arg.Substring(5));
            if (def != null) Replicate(def);
        }

        public CarryItem Replicate(Replicables.Def d)
        {
            // While busy it returns null, so a caller cannot tell a refusal from a missing
            // definition.
            if (Time.time < busyUntil) return null;
            busyUntil = Time.time + MakeTime + 0.3f;

            // Out on the pad.
            Vector3 dst = transform.TransformPoint(ReplicatorGeometry.PadLocal);
            // Whatever this machine left on the pad melts away as the new one
            // forms.
            for (int i = CarryItem.All.Count - 1; i >= 0; i--)
            {
                var m = CarryItem.All[i];
                if (m == null || !IsMine(m) || !m.Free) continue;
                // A squared distance of 0.04 means the item must be within 0.2 m of the pad point.
                if ((m.transform.position - dst).sqrMagnitude < 0.04f) CarryNet.Remove(m);
            }
            var item = Replicables.Make(d);
            // Setting source lets IsMine recognise this item for pad clearing and recycling later.
            item.GetComponent<Replicated>().source = this;
            item.SetKey(CarryItem.NewKey());
            var t = item.transform;
            t.position = dst;
            // Points the item's forward along the machine's -X, the direction the niche extends.
            t.rotation = Quaternion.LookRotation(-transform.right, Vector3.up);
            // The pose is stored before the Spawned callback and stored again once growth ends.
            item.StoreWorldPose();
            if (CarryNet.Spawned != null) CarryNet.Spawned(item);
            StartCoroutine(Materialize(item, d.name));
            return item;
        }

        /// <summary>
        /// A point 0.95m out along the machine's +X.
        /// </summary>
        public Vector3 StandPoint => transform.TransformPoint(new Vector3(0.95f, 0f, 0f));

        /// <summary>
        /// Scales the item up from almost nothing under a blue flash.
        /// </summary>
        IEnumerator Materialize(CarryItem item, string name)
        {
            if (status != null) status.text = "MAKING...";
            // Pickup is disabled while the item is growing, and re-enabled afterwards only if
            // nobody holds it by then.
            if (item.PickupCollider != null) item.PickupCollider.enabled = false;
            var t = item.transform;
            if (flash != null) flash.enabled = true;
            Play();
            float t0 = 0f;
            // The item != null test ends growth early if the item is destroyed mid-way. The flash
            // and status still reset below.
            while (t0 < MakeTime && item != null)
            {
                t0 += Time.deltaTime;
                float k = Mathf.Clamp01(t0 / MakeTime);
                // This is a smoothstep ease: at k = 0.5 the eased value is 0.5, which gives a
                // scale of 0.51.
                t.localScale = Vector3.one * Mathf.Lerp(0.02f, 1f, k * k * (3f - 2f * k));
                // The intensity follows one and a half sine cycles, with the swing damped to half
                // by the end.
                if (flash != null) flash.intensity = 2f + 3f * Mathf.Sin(k * Mathf.PI * 3f) * (1f - k * 0.5f);
                yield return null;
            }
            if (item != null)
            {
                t.localScale = Vector3.one;
                if (item.PickupCollider != null && !item.IsHeld) item.PickupCollider.enabled = true;
                item.StoreWorldPose();
            }
            if (flash != null) flash.enabled = false;
            if (status != null) status.text = "READY";
        }

        /// <summary>Mine: replicated here, or by no machine in particular.</summary>
        static bool IsMine(CarryItem m, Replicator self)
        {
            var g = m.GetComponent<Replicated>();
            return g != null && (g.source == null || g.source == self);
        }
        bool IsMine(CarryItem m) => IsMine(m, this);

        void Recycle()
        {
            var cm = CarryManager.Instance;
            CarryItem target = null;
            if (cm != null)
            {
                // The right hand is checked first, and only items carrying Replicated qualify.
                if (cm.RightItem != null && cm.RightItem.GetComponent<Replicated>() != null) target = cm.RightItem;
                else if (cm.LeftItem != null && cm.LeftItem.GetComponent<Replicated>() != null) target = cm.LeftItem;
            }
            if (target != null)
            {
                cm.Dispose(target, true);
                Play();
                Quarters.Hint("Recycled");
                return;
            }
            Vector3 dst = transform.TransformPoint(ReplicatorGeometry.PadLocal);
            for (int i = CarryItem.All.Count - 1; i >= 0; i--)
            {
                var m = CarryItem.All[i];
                if (m == null || !IsMine(m) || !m.Free) continue;
                // A squared distance of 9 means anything within 3 m. Only the first match is
                // recycled on each press.
                if ((m.transform.position - dst).sqrMagnitude < 9f)
                {
                    CarryNet.Remove(m);
                    Play();
                    Quarters.Hint("Recycled");
                    return;
                }
            }
            Quarters.Hint("Nothing to recycle");
        }

        /// <summary>
        /// The recycle flash and sound, for when the recycling is done
        /// elsewhere.
        /// </summary>
        public void RecycleEffect()
        {
            Play();
            if (flash != null) StartCoroutine(RecycleFlash());
        }

        /// <summary>
        /// A single half-sine over 0.8 s, peaking at intensity 5 at 0.4 s.
        /// </summary>
        IEnumerator RecycleFlash()
        {
            flash.enabled = true;
            float t = 0f;
            while (t < 0.8f)
            {
                t += Time.deltaTime;
                flash.intensity = 2f + 3f * Mathf.Sin(Mathf.Clamp01(t / 0.8f) * Mathf.PI);
                yield return null;
            }
            flash.enabled = false;
        }

        void Play()
        {
            if (audioSource == null) return;
            // The clip is built lazily on first play and then reused by every instance.
            if (clip == null) clip = MakeClip();
            audioSource.PlayOneShot(clip);
        }

        static AudioClip MakeClip()
        {
            int sr = 44100;
            // 1.3 s at 44100 Hz gives 57330 mono samples.
            int n = (int)(sr * 1.3f);
            float[] data = new float[n];
            // A fixed seed makes the hiss identical every time the clip is built.
            var rnd = new System.Random(3);
            float ph = 0f;
            for (int i = 0; i < n; i++)
            {
                // t runs from 0 to 1 across the clip's length.
                float t = (float)i / sr / 1.3f;
                // The pitch sweeps from 380 Hz to 1280 Hz. Accumulating phase keeps the waveform
                // continuous as the frequency changes.
                float f = 380f + 900f * t * t;
                ph += 2f * Mathf.PI * f / sr;
                // The envelope rises from 0.05 to 0.85 at mid-clip and falls back to 0.05.
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t)) * 0.8f + 0.05f;
                float hiss = ((float)rnd.NextDouble() * 2f - 1f) * 0.12f;
                // The hiss grows with t, so the end of the clip is noisier than the start.
                data[i] = (Mathf.Sin(ph) * 0.12f + Mathf.Sin(ph * 2.01f) * 0.05f + hiss * (0.4f + t)) * env;
            }
            var clip = AudioClip.Create("Replicate", n, 1, sr, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
