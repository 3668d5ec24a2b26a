/*
 * Builds one cabin's geometry, door, panels, windows, PADDs and lights at runtime, then wires up
 * its culling. BuildAll skips any definition that does not fit the eleven corridor slots and
 * builds a CabinBuilder for each of the rest. The constructor places and turns the root node.
 * Build then runs a fixed order: interior shell and furniture, doorway, panels and replicators,
 * windows, PADDs, lights, and only then bakes the shared Batch `b`. The windows add their dark
 * boxes to that batch, so they must run before it is built. The resulting CabinView and CabinCull
 * are filled from the collected lights, light groups and window nodes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>
    /// Builds one cabin from a CabinDef, in its own local space, turned to face the main
    /// corridor from its hull side.
    ///
    /// Everything is runtime-built -- no prefab assets.
    /// </summary>
    public class CabinBuilder
    {
        const float DoorHalf = 0.55f;      // half the doorway between the jambs
        const float DoorHeight = 2.3f;
        const float UnitLen = 0.62f;

        readonly CabinDef d;
        readonly Transform root;
        /// <summary>
        /// Derived once in the constructor from the span: a one-slot cabin gets tw 3.5, W 3.3 and
        /// hw 1.65.
        /// </summary>
        readonly float tw, W, D, H;        // target width (the slots), the usable width, depth, height
        readonly float hw;                 // half the usable width
        /// <summary>
        /// Measured in the cabin's turned local frame, so its sign already accounts for the hull
        /// side.
        /// </summary>
        readonly float doorX;              // the door's local x
        CabinView view;
        CabinInterior interior;
        Batch b;
        /// <summary>
        /// Every starfield and window node built here, handed to CabinCull so it can switch them
        /// off with the room.
        /// </summary>
        readonly List<GameObject> windows = new List<GameObject>();
        const float P = 0.2f;              // panel width
        const float PanelX = 0.93f;        // panel offset either side of the doorway
        const float PanelY = 1.45f;

        CabinBuilder(CabinDef def, Transform deck)
        {
            d = def;
            // Each corridor slot is 3.5 m, and W leaves one panel width P out of the slot total.
            tw = d.span * 3.5f;
            W = tw - P;
            hw = W * 0.5f;
            D = d.Depth;
            H = d.Height;

            // For the captain's cabin (slot 3, span 3) this is (3 + 1.5) * 3.5 = 15.75 m along the
            // hull.
            float x = (d.slot + d.span * 0.5f) * 3.5f;            // centre, along the hull
            float az = CrewDeck.SlotZ(d.DoorSlot);                // the door's own corridor slot
            // A Y rotation of +90 maps local +x onto world -z, and -90 onto +z, so the along-hull
            // offset is negated by side to land in local x.
            doorX = -d.side * (az - x);

            root = new GameObject("Cabin_" + d.id).transform;
            root.SetParent(deck, false);
            // The root sits 2 m off the centreline on its own side, and the turn points local +z
            // away from the corridor, so the room's depth D runs outward from there.
            root.localPosition = new Vector3(d.side * 2f, 0f, x);
            root.localRotation = Quaternion.Euler(0f, d.side * 90f, 0f);
        }

        public static Dictionary<string, CabinView> BuildAll(Transform deck)
        {
            var all = new Dictionary<string, CabinView>();
            foreach (var def in CabinList.All)
            {
                // Rejects any span that would run past slot 10, matching the corridor's eleven
                // slots; such a cabin is left out of the returned map.
                if (def.slot < 0 || def.slot + def.span > 11)
                {
                    Debug.LogWarning($"[Deck] Cabin {def.id} does not fit the corridor " +
                                     $"(slot {def.slot}, span {def.span}).");
                    continue;
                }
                // Keyed by id, so a later definition with the same id replaces the earlier entry
                // in the map.
                all[def.id] = new CabinBuilder(def, deck).Build();
            }
            return all;
        }

        CabinView Build()
        {
            // The view must exist before DoorWall, because the panels and door are registered on
            // it.
            view = root.gameObject.AddComponent<CabinView>();
            view.def = d;
            // The captain's view reports a fixed 19.2 m, while the interior is still laid out with
            // W (10.3 m for three slots).
            view.width = d.type == CabinType.Captain ? CaptainWidth : W;
            view.depth = D;
            b = new Batch();

            // The interior writes into the same batch `b` that BuildSpace later adds to, so the
            // whole room merges into one mesh.
            interior = new CabinInterior(d, b, W, D, H, doorX);
            interior.Shell();
            interior.Furnish();

            DoorWall();

            // The room's own panels.
            foreach (var p in interior.panels)
            {
                // Office panels take the whole panel record; every other panel is a control panel
                // built from its title, pose, width and buttons.
                if (p.office) CabinPanels.Office(view, root, p);
                else CabinPanels.Control(view, root, "Panel_" + p.title, p.pos, p.yaw,
                                         p.width, p.title, p.btns);
            }

            // The replicators the interior placed.
            foreach (var r in interior.replicators)
                Replicator.Create(root, r.pos, r.yaw);

            // Must stay ahead of b.Build below, since BuildSpace puts its dark boxes into `b`.
            Window();
            Padds();
            // Runs before the culling setup, so a fallback lamp added here is included in
            // cull.lights.
            Lights();

            // Bakes everything queued in `b` into the "Interior" object; anything added to `b`
            // after this line would not appear.
            var go = b.Build(root, "Interior");
            // Seat marks are gathered by the batch during building and only become seats once it
            // is baked.
            foreach (var s in b.seatMarks) CabinSeat.Create(root, s.pos, s.yaw, s.label, s.sleep);

            var col = go.transform.Find("Colliders");
            // Moves the colliders out from under the baked mesh object and onto the root.
            if (col != null) col.SetParent(root, false);

            // Render culling: the room is hidden (renderers and lights off) whenever the camera
            // is neither inside it nor near the door.
            var cull = root.gameObject.AddComponent<CabinCull>();
            // The culling targets are the merged mesh renderer and the batch's separate no-shadow
            // renderer.
            cull.interior = go.GetComponent<MeshRenderer>();
            cull.extra = b.NoShadowRenderer;
            cull.lights = interior.lights.ToArray();
            cull.groupOf = new int[interior.lights.Count];
            // Starts at one so that even a cabin whose lights all sit in group 0 gets a mask of 1.
            int groups = 1;
            for (int i = 0; i < cull.groupOf.Length; i++)
            {
                // Lights without a listed group fall into group 0; the group count is the highest
                // group plus one.
                cull.groupOf[i] = i < interior.lightGroups.Count ? interior.lightGroups[i] : 0;
                groups = Mathf.Max(groups, cull.groupOf[i] + 1);
            }
            // For groups {0, 1, 1} the count is 2, giving mask (1 << 2) - 1 = 3, one bit per
            // group.
            view.groupMask = (1 << groups) - 1;
            cull.allMask = view.groupMask;
            view.cull = cull;
            cull.windows = windows.ToArray();
            // Falls back to the root when no door was made, so the distance check always has a
            // point to measure from.
            cull.doorRef = view.door != null ? view.door.transform : root;
            // The captain's half-width is a fixed 10.6; a one-slot cabin gets 3.5 / 2 + 0.5 =
            // 2.25.
            cull.halfWidth = d.type == CabinType.Captain ? 10.6f : tw * 0.5f + 0.5f;
            // Extends the inside check one metre past the room's depth.
            cull.depth = D + 1f;
            return view;
        }

        /// <summary>The nameplate panel's title.</summary>
        string PanelTitle()
        {
            // The captain gets a fixed title; every other cabin shows its label upper-cased with
            // the invariant culture.
            return d.type == CabinType.Captain ? "CAPTAIN'S QRTRS" : d.label.ToUpperInvariant();
        }

        const float CaptainWidth = 19.2f;

        // -----------------------------------------------------------------------------------------
        // Doorway: the frame, the sliding leaves, the door's access point, the nameplate and the
        // control panels outside and inside.

        void DoorWall()
        {
            // The frame sits 0.2 m on the corridor side of the root's local z = 0, centred on the
            // door's x.
            var opening = DeckKit.Node("DoorFrame", root, new Vector3(doorX, 0f, -0.2f), 0f);

            var frame = new Batch();
            DoorLook.Surround(frame, DoorHalf, DoorHeight, 0.30f, 0.065f, 0.15f);
            frame.Build(opening, "Frame");

            var doors = DeckKit.Node("Doors", opening, new Vector3(0f, 0f, 0.1f), 0f);
            // The false argument and the two DoorHalf-wide leaves are passed as DoorLook expects;
            // leafSides gives one leaf -1 and the other +1.
            var leaves = DoorLook.Leaves(doors, DoorHalf, DoorHeight, false);
            var leafSides = new float[] { -1f, 1f };

            var cd = doors.gameObject.AddComponent<CabinDoor>();
            cd.leaves = leaves;
            cd.side = leafSides;
            cd.halfWidth = DoorHalf;
            cd.centerHeight = 1.15f;
            // The door opens by itself for the cabin's occupants.
            string cabinId = d.id;
            // Evaluated on each call, not once, and returns false while Quarters or the local
            // profile is missing. Only the id string is captured.
            cd.autoFor = () => Quarters.Instance != null && Enterprise.Net.Profiles.Local != null &&
                               Quarters.Instance.IsOccupant(cabinId, Enterprise.Net.Profiles.Local.name);

            var access = doors.gameObject.AddComponent<Enterprise.Access.AccessPoint>();
            access.accessId = "Door_" + d.id;
            access.displayName = d.label + " door";
            // The access point's id is "Door_" plus the cabin id, so every cabin door has its own
            // access entry.
            access.requiredClearance = 5;
            cd.access = access;
            view.door = cd;
            view.access = access;

            // Outside, on one side of the door: the nameplate with the occupants and bed count.
            var name = MiniPanel.Create(opening, "NamePanel", new Vector3(-PanelX, PanelY, 0f), 0f, P,
                                        PanelTitle(), 0, 300f);
            // Kept on the view and filled in elsewhere with the occupants' names; it starts empty.
            view.plateNames = name.AddText("", 44, Enterprise.Ship.SnwStyle.Text, TextAnchor.MiddleCenter,
                                           new Vector2(0f, name.BodyCenterY + 14f), new Vector2(380f, 250f));
            // Prints "1 BED" for one and "N BEDS" for any other count, including zero.
            int beds = d.beds;
            name.AddText(beds.ToString() + (beds == 1 ? " BED" : " BEDS"), 26, Enterprise.Ship.SnwStyle.TextDim,
                         TextAnchor.MiddleCenter, new Vector2(0f, -name.HeightUnits * 0.5f + 30f), new Vector2(380f, 34f));

            // Outside, on the other side: the door controls.
            CabinPanels.Control(view, opening, "ControlPanel", new Vector3(PanelX, PanelY, 0f), 0f, P, "DOOR",
                new CabinPanels.Btn("CALL", DoorControl.Bell, 0),
                new CabinPanels.Btn("ENTER", DoorControl.Enter, 0),
                new CabinPanels.Btn("LOCK", DoorControl.LockOutside, 0));

            // Inside: open, let in, lock from inside, and the room's lights.
            CabinPanels.Control(view, root, "InnerPanel", new Vector3(doorX + PanelX, PanelY, 0f), 180f, P, "DOOR",
                new CabinPanels.Btn("OPEN", DoorControl.Exit, 0),
                new CabinPanels.Btn("LET IN", DoorControl.LetIn, 0),
                new CabinPanels.Btn("LOCK", DoorControl.LockInside, 0),
                new CabinPanels.Btn("ROOM", DoorControl.Lights, CabinPanels.AllLights));

            // The spot the chime sounds from.
            view.insideSpot = DeckKit.Node("ChimeSpot", root,
                new Vector3(doorX + DoorHalf + 0.8f, 1.9f, 0.3f), 0f);
        }

        // -----------------------------------------------------------------------------------------
        // A pair of round buttons on a captioned plate: the left one a cool momentary, the right
        // one lit red while the cabin is locked.

        void Controls(Transform parent, Vector3 pos, Quaternion rot, float spread, float radius,
                      string leftText, DoorControl leftKind, string rightText, DoorControl rightKind,
                      float plateW, float plateH, float captionY)
        {
            // Copied into a local so the lock lambda below captures only the id.
            string id = d.id;
            var left = DoorLook.Button(parent, pos + rot * new Vector3(-spread, 0f, 0f), rot, radius,
                                       LookKit.CoolGlow, leftKind.ToString());
            var right = DoorLook.Button(parent, pos + rot * new Vector3(+spread, 0f, 0f), rot, radius,
                                        LookKit.GreenLight, rightKind.ToString());
            var lc = left.AddComponent<DeckControl>();
            lc.kind = leftKind; lc.cabin = view;
            var rc = right.AddComponent<DeckControl>();
            rc.kind = rightKind; rc.cabin = view;

            var lb = left.AddComponent<LookButton>();
            // Assumes each button has a child named "Mesh" carrying the renderer.
            lb.rend = left.transform.Find("Mesh").GetComponent<MeshRenderer>();
            lb.idle = LookKit.CoolGlow; lb.alt = LookKit.CoolGlow;

            var rb = right.AddComponent<LookButton>();
            rb.rend = right.transform.Find("Mesh").GetComponent<MeshRenderer>();
            rb.idle = LookKit.GreenLight; rb.alt = LookKit.RedLight;   // lit-red stands for locked
            // The right button shows its red alt colour whenever Locked reports the cabin locked.
            // The left button's idle and alt colours are the same, so it never changes.
            rb.useAlt = () => Locked(id);

            // The caption sits just below each face.
            var plate = DoorLook.Plate(parent, pos + rot * new Vector3(0f, 0f, -0.002f), rot, plateW, plateH);
            // Turns a metre offset into plate text units, taking the plate as 800 units across;
            // for spread 0.1 and plateW 0.4 that is 200.
            float px = spread / plateW * 800f;
            plate.Add(leftText,  56, LookPlate.TextColor, new Vector2(-px, -captionY),
                      new Vector2(300f, 80f), TextAnchor.MiddleCenter);
            plate.Add(rightText, 56, LookPlate.TextColor, new Vector2( px, -captionY),
                      new Vector2(300f, 80f), TextAnchor.MiddleCenter);
        }

        static bool Locked(string id)
        {
            // Reads as unlocked when no Quarters instance exists.
            return Quarters.Instance != null && Quarters.Instance.IsLocked(id);
        }

        // -----------------------------------------------------------------------------------------
        // Windows: a recessed pane with its own starfield on every façade facet, and the
        // portholes grouped into runs, each run one wider star window.

        void Window()
        {
            var widths = interior.portholes;
            float yc = interior.portholeY0;
            // The seed comes from the id's first two character codes, so each cabin's stars are
            // the same on every run; "B1" gives 1000 + 66 * 31 + 49 = 3095.
            int seed = 1000 + d.id[0] * 31 + (d.id.Length > 1 ? d.id[1] : 0);
            // The porthole boxes run from just behind the back wall (D + P) to 1.7 m past the
            // room's depth.
            float farZ = D + P;
            float insideZ = D + 1.7f;

            for (int wv = 0; wv < interior.facets.Count; wv++)
            {
                var facet = interior.facets[wv];
                var wn = DeckKit.Node("Window" + wv, root, facet.pos, facet.yaw);
                windows.Add(wn.gameObject);
                // Keeps a 0.1 m margin from each facet edge.
                float hx = facet.halfW - 0.10f;
                // The pane is 1.6 m tall and centred 0.45 m above the porthole line.
                float wyc = yc + 0.45f, wh = 0.80f;
                var wb = new Batch();
                var wsk = LookKit.SpaceDark;
                // The back of the recess is 1.7 m out. Top, bottom and sides are 1.5 m deep,
                // centred at 0.95 m, so they span 0.2 to 1.7 m.
                wb.Box(wsk, new Vector3(0f, wyc, 1.7f), new Vector3(2f * hx, 2f * wh, 0.05f), false);
                wb.Box(wsk, new Vector3(0f, wyc + wh, 0.95f), new Vector3(2f * hx, 0.05f, 1.5f), false);
                wb.Box(wsk, new Vector3(0f, wyc - wh, 0.95f), new Vector3(2f * hx, 0.05f, 1.5f), false);
                foreach (float sx in new float[] { -1f, 1f })
                    wb.Box(wsk, new Vector3(sx * hx, wyc, 0.95f), new Vector3(0.05f, 2f * wh, 1.5f), false);
                // Each facet's recess is its own mesh, not part of the room batch, so it can be
                // listed in `windows` and hidden separately.
                wb.Build(wn, "Space");

                var sn = DeckKit.Node("Stars" + wv, root, facet.pos, facet.yaw);
                float sxl = -hx + 0.05f, sxr = hx - 0.05f;
                var sb = sn.gameObject.AddComponent<StarWindow>();
                // Each facet gets its own seed step of 97. The 21 m footprint makes its StarWindow
                // treat a wide area around the root as "in the room".
                sb.Build(sxl, sxr, wyc - wh + 0.10f, wyc + wh - 0.10f, 0.30f, 1.6f, seed + wv * 97,
                         D, 21f);
                windows.Add(sn.gameObject);
            }

            // Portholes closer than 1.3 m share one window.
            int index = 0;
            // Consecutive entries less than 1.3 apart join one run. For {-1.0, 0.0, 2.0} the first
            // two form a run and 2.0 stands alone, giving two windows.
            for (int i = 0; i < widths.Length; )
            {
                int j = i;
                while (j + 1 < widths.Length && widths[j + 1] - widths[j] < 1.3f) j++;
                BuildSpace(index++, widths[i], widths[j], yc, farZ, insideZ, seed);
                i = j + 1;
            }
        }

        /// <summary>One star window across a run of portholes: its dark box goes into the room's
        /// batch, its starfield onto a node of its own.</summary>
        void BuildSpace(int index, float gmin, float gmax, float y0, float zr0, float zr1, int seed)
        {
            var sk = LookKit.SpaceDark;
            // Pads each run by 0.6 m on both sides but clamps it inside the cabin wall. For tw 3.5
            // and run [-1, 0] that gives sl -1.6 and sr 0.6.
            float sl = Mathf.Max(gmin - 0.6f, -tw * 0.5f + P * 0.5f);
            float sr = Mathf.Min(gmax + 0.6f,  tw * 0.5f - P * 0.5f);
            float wxc = (sl + sr) * 0.5f, whx = (sr - sl) * 0.5f;
            float wyc = y0 + 0.45f, wh = 0.80f;
            // zr0 and zr1 are the farZ and insideZ passed in by Window.
            float wzf = zr0, wza = zr1;
            // These boxes go into the room batch `b`, not a separate one, so this must run before
            // Build bakes it.
            b.Box(sk, new Vector3(wxc, wyc, wza), new Vector3(2f * whx, 2f * wh, 0.05f), false);
            b.Box(sk, new Vector3(wxc, wyc + wh, (wzf + wza) * 0.5f), new Vector3(2f * whx, 0.05f, wza - wzf), false);
            b.Box(sk, new Vector3(wxc, wyc - wh, (wzf + wza) * 0.5f), new Vector3(2f * whx, 0.05f, wza - wzf), false);
            foreach (float side in new float[] { -1f, 1f })
                b.Box(sk, new Vector3(wxc + side * whx, wyc, (wzf + wza) * 0.5f),
                      new Vector3(0.05f, 2f * wh, wza - wzf), false);

            // Placed at the root's origin, since the star bounds are already in the cabin's own
            // coordinates.
            var node = DeckKit.Node("Window" + index, root, Vector3.zero, 0f);
            windows.Add(node.gameObject);
            var sb = node.gameObject.AddComponent<StarWindow>();
            // The starfield is inset 0.05 m sideways, 0.1 m vertically and 0.1 m in depth from the
            // box, and uses the cabin's real width tw as its footprint.
            sb.Build(sl + 0.05f, sr - 0.05f, wyc - wh + 0.10f, wyc + wh - 0.10f,
                     zr0 + 0.10f, zr1 - 0.10f, seed + index * 97, d.Depth, tw);
        }

        // -----------------------------------------------------------------------------------------

        /// <summary>One PADD per bed, laid on the desk.</summary>
        void Padds()
        {
            // Cabins without a desk get no PADDs at all.
            if (!interior.hasDesk) return;
            // A positive desk yaw faces the PADDs toward local +x; anything else faces them toward
            // -x.
            Vector3 look = interior.deskYaw > 0f ? Vector3.right : Vector3.left;
            for (int i = 0; i < d.beds; i++)
            {
                // One bed puts its PADD centred. Otherwise the first goes at -0.32 m and every
                // later one at +0.32 m.
                float dz = d.beds == 1 ? 0f : i == 0 ? -0.32f : 0.32f;
                var padd = Enterprise.Padd.PaddModel.Build("PADD_" + d.id + "_" + (i + 1), out Material screen);
                var item = padd.AddComponent<Enterprise.Carry.PaddItem>();
                item.Setup(screen);
                // The pose is set in world space, so the desk's local position is converted
                // through the root.
                padd.transform.position = root.TransformPoint(new Vector3(interior.deskPos.x, 0.7675f, interior.deskPos.z + dz));
                padd.transform.rotation = root.rotation * Quaternion.LookRotation(look, Vector3.up);
                // Stored only after position and rotation are set, so the remembered pose is the
                // desk spot.
                item.StoreWorldPose();
                // The key is the object's name, for example "PADD_B1_2".
                item.SetKey(padd.name);
            }
        }

        // -----------------------------------------------------------------------------------------
        // Lights: the room's lamps, moved under the cabin's root; a room without any gets one
        // warm point light.

        void Lights()
        {
            // A room with no lamps gets one warm light centred in the room, 0.55 m under the
            // ceiling. Its third argument is the larger of 3.8 and 0.85 D, which gives 4.25 for a
            // 5 m room.
            if (interior.lights.Count == 0)
                interior.lights.Add(DeckKit.PointLight(root, new Vector3(0f, H - 0.55f, D * 0.5f),
                                                       Mathf.Max(3.8f, D * 0.85f), 3f, LookKit.WarmLight));
            // Reparented with worldPositionStays false, so each light's position is read as local
            // to the cabin root.
            foreach (var l in interior.lights) l.transform.SetParent(root, false);
        }
    }
}
