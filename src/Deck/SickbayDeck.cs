using System.Collections.Generic;
using UnityEngine;
using Enterprise.Access;
using Enterprise.Missions;
using Enterprise.Net;
using Enterprise.Padd;
using Enterprise.Player;

namespace Enterprise.Deck
{
    // Sickbay, built at runtime well away from the ship's main scene: the ward with its eight
    // biobeds, the doctor's office behind the glass wall at the west end, the nurse's desk by the
    // door, and outside the door the hallway to the lift and the mess hall (MessDeck).
    [DefaultExecutionOrder(-80)]
    public class Sickbay : MonoBehaviour
    {
        /// <summary>
        /// 250 m along -X, clear of the main scene and of the crew deck (CrewDeck.IsOnDeck is
        /// x &gt; 150). y stays 0: CrewAnchors finds the floor by casting down from 2.2 m.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(-250f, 0f, 0f);

        public static Sickbay Instance { get; private set; }

        /// <summary>The biobeds in SickbayBuilder's order: Beds[i] is "Biobed i+1".</summary>
        public static readonly List<BiobedInfo> Beds = new List<BiobedInfo>();

        // Walks in sickbay-local coordinates. The door is the 2.5 m opening at z = 0; the hallway
        // runs from it along -z to the lift lobby, whose lift wall is at z = -41.45 (MessDeck's
        // hall frame is turned 180 degrees and set 0.2 back). Crew start in the lift cab, walk the
        // hall, and go on to their station's approach point: the doctor along the red floor line
        // to the office doorway and round the east end of the curved desk, the nurse just inside
        // the door to the desk by the front wall.
        public static readonly Vector3[] DoctorRoute =
        {
            new Vector3(0f, 0f, -39.5f), new Vector3(0f, 0f, -1.5f), new Vector3(0f, 0f, 1.2f),
            new Vector3(-7.2f, 0f, 2.4f), new Vector3(-8.8f, 0f, 2.4f), new Vector3(-8.8f, 0f, 0.5f),
        };
        public static readonly Vector3[] NurseRoute =
        {
            new Vector3(0f, 0f, -39.5f), new Vector3(0f, 0f, -1.5f), new Vector3(0f, 0f, 0.6f),
        };
        /// <summary>
        /// A recovered patient's way out, after PatientFigure has brought them to just inside the
        /// door: down the hallway and into the lift cab. Offsets from Origin.
        /// </summary>
        public static readonly Vector3[] LeaveRoute =
        {
            new Vector3(0f, 0f, -1.5f), new Vector3(0f, 0f, -39.5f), new Vector3(0f, 0f, -42.9f),
        };

        const string PrivacyType = "sb_privacy";
        // The office's frosted panes (glass wall and door leaves), shown while privacy is on.
        readonly List<GameObject> frosted = new List<GameObject>();
        PrivacyButton button;
        bool privacy, hooked;
        int rosterSeen;
        PrivacyButton aimed;
        Camera cam;
        PlayerController pc;
        GUIStyle promptStyle;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance != null) return;
            if (GameObject.Find("TurboliftDoor") == null) return;   // only where a turbolift leads here
            new GameObject("Sickbay").AddComponent<Sickbay>();
        }

        void Awake()
        {
            Instance = this;
            transform.position = Origin;
            Build();
        }

        void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            Beds.Clear();
        }

        // ------------------------------------------------------------------ reads

        public static Vector3 ToWorld(Vector3 local)
        {
            return Instance != null ? Instance.transform.TransformPoint(local) : Origin + local;
        }

        static Vector3 ToLocal(Vector3 world)
        {
            return Instance != null ? Instance.transform.InverseTransformPoint(world) : world - Origin;
        }

        /// <summary>Inside the sickbay's walls (office included); the hallway is MessDeck's.</summary>
        public static bool IsInside(Vector3 world)
        {
            Vector3 p = ToLocal(world);
            return p.y > -1f && p.y < 4.5f && p.z > 0f && p.z < 11f && Mathf.Abs(p.x) < SickbayBuilder.WallX + 0.2f;
        }

        /// <summary>Inside the doctor's office, west of the glass wall.</summary>
        public static bool InOffice(Vector3 world)
        {
            return IsInside(world) && ToLocal(world).x < SickbayBuilder.OfficeX;
        }

        // Rides here arrive at the hall's lift, which MessDeck builds.
        public static void LiftArrival(out Vector3 pos, out float yaw) { MessDeck.LiftArrival(out pos, out yaw); }

        public static bool BedHasPlayer(int bed) { return PlayerOnBed(bed) != null; }

        // The name of the player (local or remote) lying on bed i, or null.
        static string PlayerOnBed(int i)
        {
            Transform seat = i >= 0 && i < Beds.Count ? Beds[i].seat : null;
            if (seat == null) return null;
            if (PlayerController.CurrentSeat == seat) return Profiles.Local.name ?? "You";
            var ns = NetSession.Instance;
            if (ns == null || !ns.IsOnline || NetAvatars.Instance == null) return null;
            // Remote seats are matched the way StationGate matches them, by hierarchy path.
            string path = StationGate.SeatPath(seat);
            foreach (var a in NetAvatars.Instance.All)
                if (a != null && a.Last != null && a.Last.seated && a.Last.sp == path)
                {
                    var p = ns.Find(a.Peer);
                    return p != null ? p.name : "Crewman";
                }
            return null;
        }

        /// <summary>The status board: players on biobeds first, then the crew patients from the hook.</summary>
        public static List<PatientRow> Rows()
        {
            var rows = new List<PatientRow>();
            for (int i = 0; i < Beds.Count; i++)
            {
                string who = PlayerOnBed(i);
                if (who != null) rows.Add(new PatientRow { bed = i + 1, name = who, status = "Resting", player = true });
            }
            if (SickbayHooks.Patients != null) rows.AddRange(SickbayHooks.Patients());
            return rows;
        }

        /// <summary>
        /// Who is on duty at a sickbay station, by its access id ("Medical" for the doctor,
        /// "Nurse"): the crew member from the hook, otherwise a player operating the station;
        /// null for nobody.
        /// </summary>
        public static string DutyName(string station)
        {
            var hook = station == "Nurse" ? SickbayHooks.Nurse : SickbayHooks.Doctor;
            string crew = hook != null ? hook() : null;
            if (crew != null) return crew;
            if (StationGate.LocalOperates && StationGate.MyPoint != null && StationGate.MyPoint.Id == station)
                return Profiles.Tag(Profiles.Local);
            var who = StationGate.RemoteOperator(station);
            var ns = NetSession.Instance;
            return who != null && ns != null ? Profiles.Tag(ns.Find(who.Peer)) : null;
        }

        // ------------------------------------------------------------------ build

        void Build()
        {
            Transform root = transform;
            Beds.Clear();

            var b = new Batch();
            var glass = new Batch { castShadows = false };
            var frost = new Batch();
            SickbayBuilder.Shell(b);
            SickbayBuilder.OfficeGlass(b, glass, frost);
            SickbayBuilder.Beds(b);
            SickbayBuilder.Transporter(b);
            SickbayBuilder.Lab(b);
            SickbayBuilder.FrontWallDecor(b);
            b.Build(root, "Room");
            glass.Build(root, "OfficeGlass");
            frosted.Add(frost.Build(root, "OfficeFrost"));

            // The biobeds and the transporter chair; W/A/S/D gets you up from either.
            foreach (var s in b.seatMarks)
            {
                var seat = CabinSeat.Create(root, s.pos, s.yaw, s.label, s.sleep);
                seat.verb = "Press E to lie down - ";
                seat.wasdGetsUp = true;
                if (s.label.StartsWith("Biobed"))
                    Beds.Add(new BiobedInfo { index = Beds.Count, seat = seat.transform, path = StationGate.SeatPath(seat.transform) });
            }

            // The office's sliding doors: two 0.7 m leaves in the 1.4 m doorway of the glass wall.
            var doors = DeckKit.Node("OfficeDoors", root, new Vector3(SickbayBuilder.OfficeX, 0f, SickbayBuilder.OfficeDoorZ), 90f);
            var slide = doors.gameObject.AddComponent<LiftDoor>();
            slide.leaves = SickbayBuilder.OfficeLeaves(doors, SickbayBuilder.OfficeDoorHalf, 2.4f, frosted);
            slide.side = new[] { -1f, 1f };
            slide.centerHeight = 1.2f;

            Station("Station_Medical", SickbayBuilder.DoctorChair, SickbayBuilder.DoctorChairYaw, SickbayBuilder.DoctorDesk);
            Station("Station_Nurse", SickbayBuilder.NurseChair, 0f, SickbayBuilder.NurseDesk);

            // The privacy switch on the front wall inside the office, beside its door: it frosts
            // the office glass.
            var go = DeckKit.Box("PrivacyButton", root, new Vector3(SickbayBuilder.OfficeX - 0.6f, 1.3f, 0.02f),
                                 new Vector3(0.18f, 0.24f, 0.04f), LookKit.MedWhite, true);
            button = go.AddComponent<PrivacyButton>();
            button.lamp = DeckKit.Box("Lamp", go.transform, new Vector3(0f, 0.25f, 0.6f), new Vector3(0.6f, 0.2f, 0.5f),
                                      LookKit.MedDrawerGlow).GetComponent<Renderer>();
            SetPrivacy(false);

            MessDeck.Create(root);

            Debug.Log("[Deck] Sickbay built: " + Beds.Count + " biobeds, the doctor's office and the nurse's desk, "
                      + "hallway and mess hall outside the door.");
        }

        // A station the way the bridge has them: Station_X with its desk, a Chair and the
        // SitPoint in it facing the desk; AccessPoint's bridge defaults grade it as they do any Station_.
        void Station(string name, Vector3 chair, float yaw, System.Action<Batch> desk)
        {
            var st = DeckKit.Node(name, transform, new Vector3(chair.x, 0f, chair.z), 0f);
            var b = new Batch();
            // The builder draws in room coordinates; the frame moves that into the station's.
            using (b.Frame(-st.localPosition, 0f)) desk(b);
            b.Build(st, "Desk");
            var sit = DeckKit.Node("SitPoint", DeckKit.Node("Chair", st, Vector3.zero), new Vector3(0f, chair.y, 0f), yaw);
            // Built after the scene's seats were gathered, so registered like the cabins' seats.
            PlayerController.ExtraSeats.Add(sit);
        }

        // ------------------------------------------------------------------ privacy

        void SetPrivacy(bool on)
        {
            privacy = on;
            foreach (var g in frosted) if (g != null) g.SetActive(on);
            if (button != null && button.lamp != null)
                button.lamp.sharedMaterial = on ? LookKit.MedAmberGlow : LookKit.MedDrawerGlow;
        }

        void SendPrivacy(NetSession ns)
        {
            if (ns != null && ns.IsOnline) ns.Send(PrivacyType, JsonUtility.ToJson(new PrivacyMsg { on = privacy }));
        }

        void OnPrivacy(int from, string json)
        {
            PrivacyMsg m = null;
            try { m = JsonUtility.FromJson<PrivacyMsg>(json); } catch (System.Exception) { }
            if (m != null) SetPrivacy(m.on);
        }

        void Update()
        {
            var ns = NetSession.Instance;
            if (ns != null && !hooked) { ns.On(PrivacyType, OnPrivacy); hooked = true; }
            // Whoever presses the switch tells everyone; the host also tells a newcomer.
            if (ns != null && ns.IsHost)
            {
                if (ns.Roster.Count > rosterSeen && privacy) SendPrivacy(ns);
                rosterSeen = ns.Roster.Count;
            }

            aimed = null;
            if (cam == null) cam = Camera.main;
            if (pc == null) pc = ShipLink.Player();
            if (cam == null || pc == null || !pc.enabled || !IsInside(cam.transform.position)) return;
            var padd = PaddHost.Instance;
            if ((padd != null && padd.IsBusy) || PlayerController.CurrentSeat != null || NetChat.IsTyping || Turbolift.Travelling) return;

            var hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), 2.4f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Collider hit = null;
            foreach (var h in hits)
            {
                if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                if (h.collider.transform.IsChildOf(cam.transform)) continue;
                if (h.distance < best) { best = h.distance; hit = h.collider; }
            }
            aimed = hit != null ? hit.GetComponent<PrivacyButton>() : null;
            if (aimed == null) return;

            PlayerController.InteractClaimed = true;
            PlayerController.CrosshairHot = true;
            if (PadInput.InteractKey || PadInput.ClickDown)
            {
                SetPrivacy(!privacy);
                SendPrivacy(ns);
            }
        }

        void OnGUI()
        {
            if (aimed == null) return;
            if (promptStyle == null)
            {
                promptStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
                promptStyle.normal.textColor = new Color(1f, 0.75f, 0.40f);
            }
            GUI.Label(new Rect(0f, Screen.height * 0.72f, Screen.width, 40f),
                      "Press E - office privacy glass " + (privacy ? "off" : "on"), promptStyle);
        }
    }
}
