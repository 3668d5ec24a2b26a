/*
 * Builds, at runtime, a hallway under sickbay's root (ten ribbed bays, a wider lobby and a
 * turbolift at the far end) and, beside it, a mess hall whose floor is a straight wall plus a
 * window arc. It then keeps that hall's lighting and reflections in step with the main camera.
 * Create adds the component, whose Awake sets Instance and Root, then calls Build, which lays
 * geometry and colliders, adds reflection probes and starts a coroutine that renders them two
 * frames later. Static helpers map the hall's frame to sickbay's and sort world points into rooms.
 * Update swaps ambient light and the default reflection source while the camera is in the mess
 * hall, runs scheduled probe bakes, and every half second switches each room's lights by distance;
 * OnDestroy puts render settings back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Enterprise.Deck
{
    /// <summary>
    /// The hallway reached from the sickbay door, with a lift lobby at its far
    /// end and two doors in its outer wall into the mess hall. The mess hall
    /// has a straight wall along the hall, with replicator niches in it, and an
    /// arc of window wall opposite.
    /// </summary>
    public class MessDeck : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the newest MessDeck and cleared in OnDestroy only if it still points at
        /// that one; RoomOf returns -1 while it is null.
        /// </summary>
        public static MessDeck Instance { get; private set; }
        public Transform Root { get; private set; }
        /// <summary>
        /// The mess hall node, placed at x = WallInnerX and z = MessCenterZ in Root's frame; null
        /// until BuildMess runs, which Update checks before using it.
        /// </summary>
        public Transform Mess { get; private set; }
        /// <summary>
        /// Filled in BuildMess, one per ReplicatorZ slot, in index order.
        /// </summary>
        public readonly List<Replicator> Replicators = new List<Replicator>();

        public const int Bays = 10;
        public const float Pitch = 3.5f;
        public const float FirstRib = 0.25f;
        /// <summary>
        /// Equals FirstRib + Bays * Pitch = 0.25 + 35, the z of the last rib; the hall floor starts
        /// at z = 0.
        /// </summary>
        public const float HallLength = 35.25f;
        public const float LobbyDepth = 6f;
        /// <summary>
        /// HallLength + LobbyDepth: 35.25 + 6.
        /// </summary>
        public const float LiftWallZ = 41.25f;

        /// <summary>
        /// With Pitch 3.5, BayZ puts the door centres at z = 12.5 and 26.5, so MessCenterZ is 19.5
        /// and the doors sit 7 m either side of it in the mess hall's frame.
        /// </summary>
        public const int DoorBayA = 3;
        public const int DoorBayB = 7;
        public const float DoorHalf = 0.7f;
        public const float DoorHeight = 2.4f;

        public const float WallOuterX = 1.8f, WallInnerX = 2.5f;
        public const float MessWidth = 22f;
        public const float MessDepth = 12f;
        public const float MessHeight = 4f;
        public const float ArcDegrees = 150f;

        // The window arc spans ArcDegrees with its ends 11 m either side of the
        // room's centre line; the straight side walls meet it at ChordX.
        public static readonly float ArcRadius = 11f / Mathf.Sin(0.5f * ArcDegrees * Mathf.Deg2Rad);
        /// <summary>
        /// With ArcDegrees 150 the half angle is 75°, giving ArcRadius ≈ 11.39 and ArcSag ≈ 8.44,
        /// so ChordX ≈ 3.56 and ArcCx ≈ 0.61; the arc's apex lands at ArcCx + ArcRadius = 12.
        /// </summary>
        public static readonly float ArcSag = ArcRadius * (1f - Mathf.Cos(0.5f * ArcDegrees * Mathf.Deg2Rad));
        public static readonly float ChordX = 12f - ArcSag;
        public static readonly float ArcCx = 12f - ArcRadius;

        // Replicators evenly spaced along the mess hall's wall to the hall.
        public const int ReplicatorCount = 4;
        /// <summary>
        /// Mess-local z of the first and last replicator; ReplicatorZ gives -4.3, about -1.57,
        /// about 1.17 and 3.9 for the four slots.
        /// </summary>
        const float RepFirstZ = -4.3f, RepLastZ = 3.9f;

        /// <summary>
        /// Each list is switched on or off as a group by the distance test in Update; destroyed
        /// entries are skipped.
        /// </summary>
        readonly List<Light> hallLights = new List<Light>();
        readonly List<Light> messLights = new List<Light>();
        /// <summary>
        /// Probes that RenderProbes renders once; the mess hall's probe is taken out of this list
        /// because BakeProbe fills it instead.
        /// </summary>
        readonly List<ReflectionProbe> probes = new List<ReflectionProbe>();
        ReflectionProbe messProbe;
        /// <summary>
        /// probeBaked turns true the first time the camera enters the mess hall and stays so;
        /// ambientSet records that the mess ambient override is active, so leaving or OnDestroy
        /// restores oldMode and oldAmbient.
        /// </summary>
        bool probeBaked, ambientSet;
        AmbientMode oldMode;  Color oldAmbient;
        /// <summary>
        /// Counts down in unscaled seconds to the next light distance check.
        /// </summary>
        float timer;
        Camera cam;
        /// <summary>
        /// Unscaled time at which BakeProbe should next run; -1 means no bake is scheduled.
        /// </summary>
        float probeAt = -1f;

        // While the mess probe is baked, and while the camera is in the mess
        // hall, a dark cubemap stands in for the default reflection source;
        // the previous one is put back afterwards.
        RenderTexture probeCube;
        Cubemap darkSky;
        bool skyOverridden;
        DefaultReflectionMode oldReflMode;
        Texture oldReflTex;

        /// <summary>
        /// Centre z of bay k: bay 0 centres at 0.25 + 1.75 = 2.0.
        /// </summary>
        public static float BayZ(int k) { return FirstRib + (k + 0.5f) * Pitch; }
        public static bool IsDoorBay(int k) { return k == DoorBayA || k == DoorBayB; }
        public static float MessCenterZ { get { return 0.5f * (BayZ(DoorBayA) + BayZ(DoorBayB)); } }
        /// <summary>
        /// Spreads the slots evenly from RepFirstZ to RepLastZ by i / (ReplicatorCount - 1).
        /// </summary>
        public static float ReplicatorZ(int i) { return Mathf.Lerp(RepFirstZ, RepLastZ, i / (float)(ReplicatorCount - 1)); }

        /// <summary>
        /// Where someone stepping out of the turbolift at the sickbay end comes
        /// out: the floor just outside the lift, hall-local (0, 42.7), mapped
        /// into sickbay's frame.
        /// </summary>
        public static void LiftArrival(out Vector3 pos, out float yaw)
        {
            // Hall-local z 42.7 is 1.45 m beyond LiftWallZ; the result is raised 0.1 m above floor
            // level.
            pos = Sickbay.Origin + ToSickbay(0f, 42.7f) + new Vector3(0f, 0.1f, 0f);
            yaw = 0f;
        }

        public static Vector3 ToSickbay(float hallX, float hallZ)
        {
            // The hall root is yawed 180° and moved -0.2 m in z under sickbay (see Create), so x
            // flips sign and z becomes -0.2 - z; hall (0, 42.7) maps to (0, 0, -42.9).
            return new Vector3(-hallX, 0f, -0.2f - hallZ);
        }

        /// <summary>
        /// Which of our rooms a world point is in, for the lighting and window
        /// effects: -1 outside, 4 the hallway, 5 the mess hall. The lobby counts
        /// as the hallway because it is part of that corridor.
        /// </summary>
        public static int RoomOf(Vector3 world)
        {
            if (Instance == null) return -1;
            // The tests run in Root's frame, so they follow the hall wherever sickbay is placed.
            Vector3 p = Instance.Root.InverseTransformPoint(world);
            if (p.y < -1f || p.y > 5.5f) return -1;
            // Lobby box: z from 35.15 to LiftWallZ + 3.3 = 44.55, with |x| under 4.
            if (p.z > 35.15f && p.z < LiftWallZ + 3.3f && Mathf.Abs(p.x) < 4f) return 4;
            // The hall box stops at x = 1.9, exactly where the mess box begins, so a point in a
            // doorway at x ≥ 1.9 can only count as the mess hall.
            if (p.z > -0.3f && p.z <= HallLength && p.x > -2.1f && p.x < 1.9f) return 4;
            // Mess box: x up to 16.5 and within 11.6 m of z = 19.5, so z from 7.9 to 31.1.
            if (p.x >= 1.9f && p.x < 16.5f && Mathf.Abs(p.z - MessCenterZ) < 11.6f) return 5;
            return -1;
        }

        public static bool IsInside(Vector3 world) { return RoomOf(world) >= 0; }

        /// <summary>
        /// The mess hall's floor outline in its own frame: the wall end at
        /// z = -11, the window arc round, and the wall end at z = +11.
        /// </summary>
        public static List<Vector2> Outline(int arcSteps)
        {
            // Points run: the wall end (0, -11), arcSteps + 1 arc points from -75° to +75° about
            // (ArcCx, 0), then (0, 11), arcSteps + 3 in all; x is depth from the hall wall and y
            // carries z. The first and last arc points land at (ChordX, ∓11), where the straight
            // end walls meet them.
            float reach = 11f;
            float halfA = 0.5f * ArcDegrees * Mathf.Deg2Rad;
            var pts = new List<Vector2>();
            pts.Add(new Vector2(0f, -reach));
            for (int i = 0; i <= arcSteps; i++)
            {
                float a = Mathf.Lerp(-halfA, halfA, i / (float)arcSteps);
                pts.Add(new Vector2(ArcCx + ArcRadius * Mathf.Cos(a), ArcRadius * Mathf.Sin(a)));
            }
            pts.Add(new Vector2(0f, reach));
            return pts;
        }

        /// <summary>
        /// Builds the hallway and the mess hall under sickbay's root.
        /// </summary>
        public static MessDeck Create(Transform sickbayRoot)
        {
            // The host sits 0.2 m back along sickbay's z and faces the other way, matching
            // ToSickbay. AddComponent runs Awake at once, so Instance and Root are set before
            // Build.
            var host = new GameObject("Hallway");
            host.transform.SetParent(sickbayRoot, false);
            host.transform.localPosition = new Vector3(0f, 0f, -0.2f);
            host.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var d = host.AddComponent<MessDeck>();
            d.Build();
            return d;
        }

        void Awake()
        {
            Instance = this;
            Root = transform;
        }

        void OnDestroy()
        {
            // Restores only what this instance changed: ambient if its override is active, and the
            // reflection source through DarkSky, which does nothing when not overridden. Clearing
            // Changed drops the callback that refers to this object.
            if (Instance == this) Instance = null;
            if (ambientSet)
            {
                RenderSettings.ambientMode = oldMode;
                RenderSettings.ambientLight = oldAmbient;
            }
            DarkSky(false);
            MessFurniture.Clear();
            MessWindowFx.Changed = null;
            if (probeCube != null) probeCube.Release();
        }

        void Build()
        {
            // Hallway returns probe volumes rather than probes; they become probes only after
            // BuildMess, and the coroutine started next renders every probe then in the list.
            var windowPanes = Hallway();

            DoorBay(DoorBayA);
            DoorBay(DoorBayB);

            HallwayColliders();

            Turbolift.BuildLift(Root, "Lift_Hall", new Vector3(0f, 0f, LiftWallZ), 0f,
                                3.7f, 3.6f, true, LiftDest.Sickbay);

            BuildMess();

            foreach (var pq in windowPanes) AddProbe(Root, pq.pos, pq.size);
            StartCoroutine(RenderProbes());

            Debug.Log("[Deck] Mess hall hallway built: " + HallLength.ToString("0.0")
                      + " m, lift lobby at the far end, mess hall alongside.");
        }

        /// <summary>The hallway bays, lobby and end cap; returns the probe volumes to add.</summary>
        List<CorridorBuilder.ProbeSpec> Hallway()
        {
            var prof = new CorridorBuilder.Prof(WallOuterX);
            var lb = new CorridorBuilder.Prof(3.5f);

            // Rib, floor and wall section per bay, and a light every other bay.
            var probes = new List<CorridorBuilder.ProbeSpec>();
            for (int i = 0; i < Bays; i++)
            {
                var batch = new Batch();
                // Bay i spans z0 to z0 + Pitch; bay 0 starts at 0.25, so its floor is stretched
                // back to z = 0, and the last bay gets a second rib at HallLength to close the
                // run.
                float z0 = FirstRib + i * Pitch;

                CorridorBuilder.Rib(batch, prof, z0);
                if (i == Bays - 1) CorridorBuilder.Rib(batch, prof, HallLength);
                CorridorBuilder.Floor(batch, prof, i == 0 ? 0f : z0, z0 + Pitch);
                CorridorBuilder.Section(batch, prof, z0 + FirstRib, z0 + Pitch - FirstRib, i, false, IsDoorBay(i), i % 2 == 0);

                batch.Build(Root, "Bay_" + i);

                // Lights hang mid-bay on even bays only, five in all.
                if (i % 2 == 0) hallLights.Add(DeckKit.PointLight(Root, new Vector3(0f, 2.7f, z0 + 1.75f), 7.0f, 4.2f, LookKit.WarmLight));
            }

            // The lobby profile has a half width of 3.5 against the hall's 1.8.
            CorridorBuilder.Lobby(Root, lb, 35.5f, LiftWallZ, "Lobby", 1f, HallLength);
            DeckKit.Box("EndCap", Root, new Vector3(0f, 3.5f, -0.1f), new Vector3(3.8f, 0.4f, 0.2f), LookKit.Cream, false);

            // Three probes along the hall, one in the lobby.
            for (int g = 0; g < 3; g++)
                probes.Add(new CorridorBuilder.ProbeSpec { pos = new Vector3(0f, 1.8f, HallLength * (g + 0.5f) / 3f),
                                                           size = new Vector3(3.8f, 3.7f, 12.75f) });
            // The hall probes above centre at 5.875, 17.625 and 29.375 and are 12.75 m long
            // against an 11.75 m third of HallLength, so neighbours overlap by 1 m. This lobby
            // probe centres 3 m past HallLength, half of LobbyDepth.
            probes.Add(new CorridorBuilder.ProbeSpec { pos = new Vector3(0f, 1.8f, HallLength + 3f),
                                                       size = new Vector3(7.4f, 3.7f, 6.6f) });

            // This local list shadows the probes field; no spec becomes a ReflectionProbe until
            // Build passes it to AddProbe.
            return probes;
        }

        /// <summary>
        /// A 1.4 m opening in the hall's outer wall with a sliding door, set in
        /// a frame; the mess hall's inner wall gets the same frame from its own
        /// side.
        /// </summary>
        void DoorBay(int k)
        {
            // The outer wall is filled from zc - 1.5 to zc + 1.5 up to 2.7 m: two 0.8 m jambs
            // beside the 1.4 m opening and a 0.3 m lintel from DoorHeight up. This matches the 3 m
            // gaps left in the outer wall colliders.
            float zc = BayZ(k);
            float mx = WallOuterX + 0.1f;
            float fl = 0.8f;

            var wall = new Batch();
            foreach (float s in new[] { -1f, 1f })
            {
                wall.Box(LookKit.Cream,
                         new Vector3(mx, (DoorHeight + 0.3f) * 0.5f, zc + s * (DoorHalf + fl * 0.5f)),
                         new Vector3(0.2f, DoorHeight + 0.3f, fl), true);
            }
            wall.Box(LookKit.Cream, new Vector3(mx, DoorHeight + 0.15f, zc), new Vector3(0.2f, 0.15f * 2f, 2f * DoorHalf), true);
            wall.Build(Root, "DoorWall_" + k);

            // Passage between the hall's outer wall and the mess hall's wall.
            var arch = new Batch();
            const float archDepth = 0.5f;
            // Midway between the hall wall's outer face at 2.0 and WallInnerX 2.5, so the 0.5 m
            // deep passage fills that gap.
            const float archX = 2.25f;
            foreach (float s in new[] { -1f, 1f })
            {
                // Side linings 0.1 m thick just outside the opening, centred at zc ± 0.75.
                arch.Box(LookKit.Cream, new Vector3(archX, DoorHeight * 0.5f, zc + s * (DoorHalf + 0.05f)),
                         new Vector3(archDepth, DoorHeight, 0.1f), true);
            }
            arch.Box(LookKit.Cream, new Vector3(archX, DoorHeight + 0.1f, zc), new Vector3(archDepth, 0.2f, 2f * DoorHalf + 0.2f), false);
            arch.Build(Root, "DoorPassage_" + k);

            // The frame node turns 90° to face across the hall wall; the inner frame below turns
            // -90° to face the mess hall.
            var node = DeckKit.Node("DoorFrame_" + k, Root, new Vector3(WallOuterX, 0f, zc), 90f);
            var fb = new Batch();
            DoorLook.Surround(fb, DoorHalf, DoorHeight, 0.3f, 0.065f, 0.15f);
            fb.Build(node, "Frame");

            var slide = DeckKit.Node("Doors", node, new Vector3(0f, 0f, 0.1f), 0f);
            // LiftDoor moves the leaves; side holds one sign per leaf, and centerHeight is half of
            // DoorHeight.
            var door = slide.gameObject.AddComponent<LiftDoor>();
            door.leaves = DoorLook.Leaves(slide, DoorHalf, DoorHeight, false);
            door.side = new[] { -1f, 1f };
            door.centerHeight = 1.2f;

            var node2 = DeckKit.Node("DoorFrameIn_" + k, Root, new Vector3(WallInnerX, 0f, zc), -90f);
            var fb2 = new Batch();
            DoorLook.Surround(fb2, DoorHalf, DoorHeight, 0.3f, 0.065f, 0.15f);
            fb2.Build(node2, "Frame");
        }

        void HallwayColliders()
        {
            var cb = new Batch();
            // wt is the wall thickness and ch the ceiling height; outerF 2.0 and lobbyF 3.7 are
            // the outer faces of the hall and lobby side walls.
            float wt = 0.2f, ch = 3.6f, cen = WallOuterX, outerF = cen + wt, lobbyF = 3.5f + wt;
            float lobbyL = LobbyDepth;
            float len = HallLength;
            // Floor and ceiling slabs lie outside the room: floor top at y = 0, ceiling underside
            // at y = ch.
            cb.Solid(new Vector3(0f, -wt * 0.5f, len * 0.5f), new Vector3(2f * outerF, wt, len));
            cb.Solid(new Vector3(0f, ch + wt * 0.5f, len * 0.5f), new Vector3(2f * outerF, wt, len));
            // Lobby slabs run from HallLength to 41.45, LobbyDepth plus one wall thickness.
            cb.Solid(new Vector3(0f, -wt * 0.5f, len + (lobbyL + wt) * 0.5f), new Vector3(2f * lobbyF, wt, lobbyL + wt));
            cb.Solid(new Vector3(0f, ch + wt * 0.5f, len + (lobbyL + wt) * 0.5f), new Vector3(2f * lobbyF, wt, lobbyL + wt));
            cb.Solid(new Vector3(-(cen + wt * 0.5f), ch * 0.5f, len * 0.5f), new Vector3(wt, ch, len));
            float gapHalf = 1.5f;
            // Breakpoints taken in pairs: with doors at 12.5 and 26.5 the outer wall is solid over
            // 0–11, 14–25 and 28–35.25, leaving a 3 m gap at each door.
            var pieces = new[] { 0f, BayZ(DoorBayA) - gapHalf, BayZ(DoorBayA) + gapHalf, BayZ(DoorBayB) - gapHalf, BayZ(DoorBayB) + gapHalf, len };
            for (int i = 0; i < pieces.Length; i += 2)
                cb.Solid(new Vector3(cen + wt * 0.5f, ch * 0.5f, 0.5f * (pieces[i] + pieces[i + 1])),
                         new Vector3(wt, ch, pieces[i + 1] - pieces[i]));
            foreach (float s in new[] { -1f, 1f })
            {
                cb.Solid(new Vector3(s * (lobbyF - wt * 0.5f), ch * 0.5f, len + lobbyL * 0.5f), new Vector3(wt, ch, lobbyL + wt));
                // Short walls from x 1.8 to 3.7 over the lobby's first 0.25 m close the step
                // between hall and lobby width.
                cb.Solid(new Vector3(s * 0.5f * (cen + lobbyF), ch * 0.5f, len + FirstRib * 0.5f), new Vector3(lobbyF - cen, ch, FirstRib));
            }
            cb.Build(Root, "Colliders");
        }

        void BuildMess()
        {
            const float H = MessHeight;
            // In the mess frame the wall to the hall lies just behind x = 0, positive x runs
            // toward the window arc, and z = 0 is midway between the two doors.
            Mess = DeckKit.Node("MessHall", Root, new Vector3(WallInnerX, 0f, MessCenterZ), 0f);

            var b = new Batch();
            var floorMat = MessLook.Floor;
            var wallMat = LookKit.Cream;

            var pts = Outline(48);
            float chord = 11f;
            // The same outline is laid at floor level and at ceiling height H, with the sign of
            // the last argument flipped.
            b.PolyXZ(floorMat, pts, 0f, 1f);
            b.PolyXZ(wallMat, pts, H, -1f);

            // Floor and ceiling slabs over the whole room.
            float len = 13f;
            // 13 m covers the arc's apex at x = 12; 22.6 m covers the end walls at z = ±11.1.
            b.Solid(new Vector3(len * 0.5f, -0.1f, 0f), new Vector3(len, 0.2f, 22.6f));
            b.Solid(new Vector3(len * 0.5f, H + 0.1f, 0f), new Vector3(len, 0.2f, 22.6f));

            // The wall to the hall, broken by the two doors and the replicator
            // niches, and the two short end walls.
            float doorOff = 0.5f * (BayZ(DoorBayB) - BayZ(DoorBayA));
            // Each entry is {centre z, half width, kind}: kind 0 is a door with a lintel above
            // DoorHeight, kind 1 a replicator niche. Sorting by z lets the loop lay solid wall
            // from the last opening's edge, at, to the next one's.
            var dpts = new List<float[]>();
            dpts.Add(new[] { -doorOff, DoorHalf, 0f });
            dpts.Add(new[] { doorOff, DoorHalf, 0f });
            for (int k = 0; k < ReplicatorCount; k++) dpts.Add(new[] { ReplicatorZ(k), 0.55f, 1f });
            dpts.Sort((a, c) => a[0].CompareTo(c[0]));
            // Starts 0.2 m past z = -11 so the wall reaches the outer face of the end wall.
            float at = -chord - 0.2f;
            foreach (var d in dpts)
            {
                float zc = d[0], hw = d[1];
                float lo = zc - hw;
                // Gaps under 1 cm, and negative ones where openings overlap, are skipped; the
                // first piece runs from -11.2 to the door edge at -7.7, 3.5 m long.
                if (lo - at > 0.01f) b.Box(wallMat, new Vector3(-0.1f, H * 0.5f, 0.5f * (at + lo)), new Vector3(0.2f, H, lo - at), true);
                if (d[2] < 0.5f)
                {
                    b.Box(wallMat, new Vector3(-0.1f, 0.5f * (DoorHeight + H), zc), new Vector3(0.2f, H - DoorHeight, 2f * hw), true);
                }
                else
                {
                    using (b.Frame(new Vector3(0f, 0f, zc), 0f))
                    {
                        ReplicatorGeometry.WallAround(b, wallMat, H);
                        ReplicatorGeometry.Niche(b);
                    }
                }
                at = zc + hw;
            }
            // Closes from the last opening's edge, 7.7 after the door at +7, to 11.2.
            b.Box(wallMat, new Vector3(-0.1f, H * 0.5f, 0.5f * (at + chord + 0.2f)), new Vector3(0.2f, H, chord + 0.2f - at), true);
            // End walls at z = ±11.1, from x = -0.1 to ChordX + 0.3, reaching the window arc's
            // ends.
            foreach (float s in new[] { -1f, 1f })
                b.Box(wallMat, new Vector3(0.5f * (ChordX + 0.2f), H * 0.5f, s * (chord + 0.1f)), new Vector3(ChordX + 0.4f, H, 0.2f), true);

            // Colliding segments along the window arc.
            const int winSegs = 30;
            // 30 segments of 5°; each chord is 2R·sin(2.5°) ≈ 0.99 m, lengthened 0.05 m so
            // neighbours overlap, and set half its 0.3 m depth beyond the arc radius.
            for (int s = 0; s < winSegs; s++)
            {
                float a0 = Mathf.Lerp(-0.5f * ArcDegrees * Mathf.Deg2Rad, 0.5f * ArcDegrees * Mathf.Deg2Rad, s / (float)winSegs);
                float a1 = Mathf.Lerp(-0.5f * ArcDegrees * Mathf.Deg2Rad, 0.5f * ArcDegrees * Mathf.Deg2Rad, (s + 1) / (float)winSegs);
                float mid = 0.5f * (a0 + a1);
                float segLen = 2f * ArcRadius * Mathf.Sin(0.5f * (a1 - a0));
                b.SolidYaw(MessLook.P(mid, ArcRadius + 0.15f, H * 0.5f),
                           new Vector3(segLen + 0.05f, H, 0.3f), MessLook.YawAlong(mid));
            }
            MessLook.WindowWall(b);
            MessLook.CeilingFrames(b);
            MessLook.Booths(b);

            MessLook.LampPosts(b);
            MessLook.Divider(b);

            MessLook.Fixtures(b, Mess, messLights);
            MessLook.Backdrop(Mess);

            b.Build(Mess, "Shell");

            MessFurniture.Build(Mess);

            var bar = new Batch();
            MessBar.Build(bar, Mess);
            bar.Build(Mess, "Bar");

            for (int i = 0; i < ReplicatorCount; i++)
            {
                var rep = Replicator.Create(Mess, new Vector3(0f, 0f, ReplicatorZ(i)), 0f);
                Replicators.Add(rep);
            }

            // Four lamps at 3.3 m in the mess frame, two near the hall wall and two deeper in;
            // they join the distance-switched group.
            foreach (var pp in new[] { new[] { 1.8f, -3.5f }, new[] { 1.8f, 3.5f }, new[] { 9.5f, -4f }, new[] { 9.5f, 4f } })
                messLights.Add(DeckKit.PointLight(Mess, new Vector3(pp[0], 3.3f, pp[1]), 7.5f, 0.9f, MessLook.WarmLamp));

            // The mess hall's own probe is baked on demand: the first time the
            // camera stands in this room, and again when the window view changes.
            messProbe = AddProbe(Mess, new Vector3(6f, 2f, 0f), new Vector3(15f, H + 0.4f, 23f));
            // Custom mode makes the probe use customBakedTexture, which BakeProbe fills; taking it
            // out of probes keeps RenderProbes from calling RenderProbe on it.
            messProbe.mode = ReflectionProbeMode.Custom;
            probes.Remove(messProbe);
            // A window change schedules a bake only while messOn is true (camera within 34 m at
            // the last light check); the new time overwrites any pending one.
            MessWindowFx.Changed = () => { if (messOn) probeAt = Time.unscaledTime + 0.6f; };
        }

        ReflectionProbe AddProbe(Transform parent, Vector3 pos, Vector3 size)
        {
            var go = new GameObject("Probe");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var rp = go.AddComponent<ReflectionProbe>();
            // Realtime, but rendered only when the script asks.
            rp.mode = ReflectionProbeMode.Realtime;
            // Script-driven refresh with no time slicing: each RenderProbe call renders every face
            // and mip within one frame.
            rp.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            rp.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
            rp.resolution = 128;
            rp.hdr = true;
            rp.boxProjection = true;
            rp.size = size;
            rp.center = Vector3.zero;
            rp.nearClipPlane = 0.1f;
            rp.farClipPlane = 30f;
            rp.importance = 1;
            probes.Add(rp);
            return rp;
        }

        IEnumerator RenderProbes()
        {
            // Two frames pass before any probe renders; destroyed entries are skipped and the mess
            // probe is baked last.
            yield return null;
            yield return null;
            for (int i = 0; i < probes.Count; i++) if (probes[i] != null) probes[i].RenderProbe();
            BakeProbe();
        }

        /// <summary>Swaps the default reflection source for a dark cubemap (on) or puts the previous one back (off).</summary>
        void DarkSky(bool on)
        {
            // Calls with the current state do nothing, so the saved mode and texture are those in
            // place before the first switch on.
            if (on == skyOverridden) return;
            skyOverridden = on;
            if (on)
            {
                if (darkSky == null)
                {
                    // A 16×16 near-black cubemap, the same colour on all six faces, built once and
                    // reused.
                    darkSky = new Cubemap(16, TextureFormat.RGBA32, false);
                    var blk = new Color[16 * 16];
                    for (int i = 0; i < blk.Length; i++) blk[i] = new Color(0.024f, 0.02f, 0.02f, 1f);
                    for (int f = 0; f < 6; f++) darkSky.SetPixels(blk, (CubemapFace)f);
                    darkSky.Apply();
                }
                oldReflMode = RenderSettings.defaultReflectionMode;
                oldReflTex = RenderSettings.customReflectionTexture;
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflectionTexture = darkSky;
            }
            else
            {
                RenderSettings.defaultReflectionMode = oldReflMode;
                RenderSettings.customReflectionTexture = oldReflTex;
            }
        }

        void BakeProbe()
        {
            if (messProbe == null) return;
            // The dark sky is forced on for the bake so the default reflection captured in the
            // cube is dark, then turned off only if it was off before, as it is not while the
            // camera is in the mess hall.
            bool wasOverridden = skyOverridden;
            DarkSky(true);
            try
            {
                var go = new GameObject("ProbeCamera");
                go.transform.position = messProbe.transform.position;
                // This local camera shadows the cam field; it stays disabled and renders only
                // through RenderToCubemap.
                var cam = go.AddComponent<Camera>();
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 60f;
                cam.allowHDR = true;
                if (probeCube == null)
                {
                    // Created once at 128 per face with half-float colour; mips are generated by
                    // hand after each render.
                    probeCube = new RenderTexture(128, 128, 16, RenderTextureFormat.ARGBHalf);
                    probeCube.dimension = TextureDimension.Cube;
                    probeCube.useMipMap = true;
                    probeCube.autoGenerateMips = false;
                    probeCube.Create();
                }
                // Face mask 63 sets all six face bits, so every face is rendered.
                cam.RenderToCubemap(probeCube, 63);
                probeCube.GenerateMips();
                Destroy(go);
                messProbe.customBakedTexture = probeCube;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Deck] Mess hall reflection could not be taken: " + e.Message);
            }
            if (!wasOverridden) DarkSky(false);
        }

        void Update()
        {
            // Camera.main is looked up again only while the cache is null, e.g. after that camera
            // is destroyed.
            if (cam == null) cam = Camera.main;
            if (cam != null)
            {
                bool messRoom = RoomOf(cam.transform.position) == 5;
                // Only the first entry schedules a bake, half a second later; later rebakes come
                // through MessWindowFx.Changed.
                if (messRoom && !probeBaked)
                {
                    probeBaked = true;
                    probeAt = Time.unscaledTime + 0.5f;
                }
                // ambientSet follows messRoom: entering saves ambient and sets flat warm light,
                // (1, 0.86, 0.68) × 0.35 ≈ (0.35, 0.30, 0.24); leaving restores it. The dark
                // reflection source switches with it.
                if (messRoom != ambientSet)
                {
                    ambientSet = messRoom;
                    DarkSky(messRoom);
                    if (messRoom)
                    {
                        oldMode = RenderSettings.ambientMode;
                        oldAmbient = RenderSettings.ambientLight;
                        RenderSettings.ambientMode = AmbientMode.Flat;
                        RenderSettings.ambientLight = new Color(1f, 0.86f, 0.68f) * 0.35f;
                    }
                    else
                    {
                        RenderSettings.ambientMode = oldMode;
                        RenderSettings.ambientLight = oldAmbient;
                    }
                }
            }
            // Unscaled time keeps scheduled bakes and light checks running when timeScale is zero.
            if (probeAt > 0f && Time.unscaledTime >= probeAt)
            {
                probeAt = -1f;
                BakeProbe();
            }

            timer -= Time.unscaledDeltaTime;
            if (timer > 0f) return;
            // Light switching runs every 0.5 s, not every frame.
            timer = 0.5f;
            if (cam == null) return;
            var c = cam.transform.position;
            // Squared distances skip the square root: hall lights stay on within 48 m of the
            // hall's midpoint (0, 1.6, 17.625), mess lights within 34 m of (6, 1.6, 0) in the mess
            // frame.
            bool inHall = (c - Root.TransformPoint(new Vector3(0f, 1.6f, HallLength * 0.5f))).sqrMagnitude < 48f * 48f;
            bool inMess = Mess != null && (c - Mess.TransformPoint(new Vector3(6f, 1.6f, 0f))).sqrMagnitude < 34f * 34f;
            // Lights are touched only when a group's state flips.
            if (inHall != hallOn)
            {
                hallOn = inHall;
                for (int i = 0; i < hallLights.Count; i++) if (hallLights[i] != null) hallLights[i].enabled = inHall;
            }
            if (inMess != messOn)
            {
                messOn = inMess;
                for (int i = 0; i < messLights.Count; i++) if (messLights[i] != null) messLights[i].enabled = inMess;
            }
        }

        /// <summary>
        /// Both start true because every light is created enabled, so the first check turns off any
        /// group the camera is far from.
        /// </summary>
        bool hallOn = true, messOn = true;
    }

    /// <summary>
    /// One mess table: an id, a position, an oval flag and the seats listed under it.
    /// </summary>
    public class MessTable
    {
        public int id;
        public Vector3 pos;
        public bool oval;
        public readonly List<MessSeatInfo> seats = new List<MessSeatInfo>();
    }
    /// <summary>
    /// One seat, linked both to its CabinSeat and back to its table, with booth and bar flags and
    /// an index.
    /// </summary>
    public class MessSeatInfo
    {
        public CabinSeat seat;
        public MessTable table;
        public bool booth, bar;
        public int index;
    }
}
