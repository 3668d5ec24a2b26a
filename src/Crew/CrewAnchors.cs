namespace Enterprise.Crew
{
    using System.Collections.Generic;
    using UnityEngine;

    // Marks where a station puts a person. The anchor is the final resting spot: the seat of a chair,
    // or the spot at a console, facing it. Explicit anchors are child objects found by name
    // (Anchor_Helm, Anchor_Ops, ...); stations without one get an automatic anchor.
    //
    // Children named Waypoint_01, Waypoint_02, ... replace the automatic walkway path between the
    // lift and a station.
    public class CrewAnchors : MonoBehaviour
    {
        /// <summary>
        /// Nine slots, one per CrewStation value up to Nurse; Awake grows a shorter inspector array
        /// to nine so indices 7 and 8 are always valid.
        /// </summary>
        public Transform[] station = new Transform[CrewInfo.StationCount];                 // indexed by CrewStation
        public Transform turbolift;
        public Transform entry;                                        // where the person steps on the bridge
        public List<Transform> waypoints = new List<Transform>();      // optional hand-placed path
        /// <summary>
        /// Same indexing as station; stays null for any station whose anchor could not be found,
        /// and PathIn then skips it.
        /// </summary>
        private readonly Transform[] approach = new Transform[CrewInfo.StationCount];      // per-station stopping point, built in code

        // Automatic walkway. Crew walk the ring on the walkway around the centre of the bridge to their
        // station; inner stations are entered through the gap in the rail. Built in code, so there is
        // nothing to author; Waypoint_NN anchors override it.
        [Header("Automatic route")]
        [Tooltip("Centre of the bridge (the walkway ring is around it).")]
        public Vector3 center = Vector3.zero;
        [Tooltip("Radius of the walkway between the railing and the perimeter stations.")]
        public float ringRadius = 5f;
        [Tooltip("Inner area (helm, ops, captain's chair) is inside this radius; crew enter it through the back gap.")]
        public float innerRadius = 4f;
        [Tooltip("Where the gap in the railing is (angle in degrees, 180 = behind the captain).")]
        public float gapAngle = 180f;
        [Tooltip("Old capsule models only: how far a seated officer is lowered from the anchor.")]
        public float sitDrop = 0.45f;
        [Tooltip("Command (the XO) stands by the captain's chair instead of sitting.")]
        public bool commandStands = true;

        /// <summary>
        /// One point every RingStep degrees, so 24 entries; AddArc wraps its indices modulo this
        /// count.
        /// </summary>
        readonly List<Transform> ring = new List<Transform>();
        Transform autoRoot;

        public static CrewAnchors Instance { get; private set; }

        void Awake()
        {
            // Last one awake wins; anything reading Instance before this runs sees null.
            Instance = this;
            if (station == null) station = new Transform[CrewInfo.StationCount];
            else if (station.Length < CrewInfo.StationCount) System.Array.Resize(ref station, CrewInfo.StationCount);
            // Manual anchors must be read before BuildAuto, which only fills the slots still
            // empty.
            FindManual();
            BuildAuto();
        }

        void FindManual()
        {
            // Explicit anchors win, and waypoints (Waypoint_01, Waypoint_02...) replace the automatic path.
            waypoints.Clear();
            var found = new List<Transform>();
            foreach (Transform t in transform)
            {
                string nm = t.name;
                if (nm == "Anchor_Helm") station[(int)CrewStation.Helm] = t;
                else if (nm == "Anchor_Ops") station[(int)CrewStation.Ops] = t;
                else if (nm == "Anchor_Comms") station[(int)CrewStation.Comms] = t;
                else if (nm == "Anchor_Science") station[(int)CrewStation.Science] = t;
                else if (nm == "Anchor_Engineering") station[(int)CrewStation.Engineering] = t;
                else if (nm == "Anchor_Tactical") station[(int)CrewStation.Tactical] = t;
                else if (nm == "Anchor_Command") station[(int)CrewStation.Command] = t;
                else if (nm == "Turbolift") turbolift = t;
                else if (nm == "Entry") entry = t;
                else if (nm.StartsWith("Waypoint_")) found.Add(t);
            }
            // Ordinal sort keeps Waypoint_01 before Waypoint_02 regardless of hierarchy order; it
            // needs zero-padded numbers, as Waypoint_10 would sort before Waypoint_2.
            found.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            waypoints.AddRange(found);
        }

        // Console objects per station, in CrewStation order; Command has none.
        static readonly string[] StationObjects =
            { "Station_Helm", "Station_Ops", "Station_Comms", "Station_Science", "Station_Engineering", "Station_Tactical", null, "Station_Medical", "Station_Nurse" };

        void BuildAuto()
        {
            // All generated points live under this one child, so they move with the rig and are
            // easy to find in the hierarchy.
            var go = new GameObject("Auto");
            go.transform.SetParent(transform, false);
            autoRoot = go.transform;

            // Every perimeter station gets its seat anchor from the console it is built around.
            for (int i = 0; i < 7; i++)
            {
                if (station[i] != null) continue;
                // Indices 0 to 5 have console names; index 6 (Command) maps to null and falls
                // through to the captain's chair below.
                Transform seat = i < 6 ? FirstSeat(StationObjects[i]) : null;
                if (seat != null) station[i] = Point(autoRoot, "Anchor_" + (CrewStation)i, seat.position, seat.rotation);
                else if (i == 6)
                {
                    var chair = GameObject.Find("CaptainChair");
                    if (chair != null)
                    {
                        // One metre to the chair's right, at floor height, turned only about Y so
                        // the XO stands upright even if the chair is tilted.
                        Vector3 p = chair.transform.position + chair.transform.right * 1.0f;
                        station[6] = Point(autoRoot, "Anchor_Command", Floor(p), Quaternion.Euler(0f, chair.transform.eulerAngles.y, 0f));
                    }
                }
            }

            // Approach point per station: a little short of it, from where crew walk in.
            for (int i = 0; i < 7; i++)
            {
                if (station[i] == null) continue;
                // Sitting stations stop 0.7 m short, the standing XO 0.5 m.
                bool sits = Sits((CrewStation)i);
                // Flat keeps the offset horizontal, so a tilted anchor cannot push the approach
                // point up or down before Floor sets the height.
                Vector3 p = station[i].position - Flat(station[i].forward) * (sits ? 0.7f : 0.5f);
                approach[i] = Point(autoRoot, "Approach_" + (CrewStation)i, Floor(p), station[i].rotation);
            }

            // Lift arrival: just inside the doors, facing the centre.
            if (turbolift == null)
            {
                var door = GameObject.Find("TurboliftDoor");
                if (door != null)
                {
                    // Points from the door towards the bridge centre; a door exactly at the centre
                    // would give a zero vector and an undefined look rotation.
                    Vector3 inward = Flat(center - door.transform.position).normalized;
                    turbolift = Point(autoRoot, "Turbolift", Floor(door.transform.position + inward * 0.5f), Quaternion.LookRotation(inward));
                }
            }
            // Stepping in from the lift, out on the walkway.
            if (entry == null && turbolift != null) entry = Point(autoRoot, "Entry", RingPos(AngleOf(turbolift.position)), turbolift.rotation);

            // Built whether or not the lift exists, because AddArc indexes this list for every
            // bridge route.
            for (int a = 0; a < 360; a += RingStep)
                ring.Add(Point(autoRoot, "Ring_" + a, RingPos(a), Quaternion.identity));

            Vector3 b = Dir(gapAngle);
            // GapOut sits 0.5 m outside the inner radius and GapIn 0.9 m inside it, so the walker
            // crosses the rail line through the gap; with innerRadius 4 that is 4.5 m and 3.1 m
            // from centre.
            gapOut = Point(autoRoot, "GapOut", Floor(center + b * (innerRadius + 0.5f)), Quaternion.identity);
            gapIn = Point(autoRoot, "GapIn", Floor(center + b * (innerRadius - 0.9f)), Quaternion.identity);
            // Horizontal unit vector across the gap; SideL and SideR sit 1.3 m either side of it,
            // 1.4 m inside the inner radius.
            Vector3 side = Vector3.Cross(Vector3.up, b).normalized;
            sideL = Point(autoRoot, "SideL", Floor(center + b * (innerRadius - 1.4f) - side * 1.3f), Quaternion.identity);
            sideR = Point(autoRoot, "SideR", Floor(center + b * (innerRadius - 1.4f) + side * 1.3f), Quaternion.identity);
        }

        static Transform FirstSeat(string stationName)
        {
            if (stationName == null) return null;
            var go = GameObject.Find(stationName);
            if (go == null) return null;
            // Includes the console's own transform; the first child named SitPoint in hierarchy
            // order is used.
            foreach (var t in go.GetComponentsInChildren<Transform>())
                if (t.name == "SitPoint") return t;
            return null;
        }

        static Transform Point(Transform parent, string name, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(name).transform;
            go.SetParent(parent, false);
            go.SetPositionAndRotation(pos, rot);
            return go;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        static Vector3 Floor(Vector3 p)
        {
            // Casts down from 2.2 m over 6 m and keeps the lowest near-flat surface (normal.y
            // above 0.7, about 45 degrees), so a chair top or console is not taken for the floor;
            // with no hit the height becomes 0.
            var hits = Physics.RaycastAll(new Vector3(p.x, 2.2f, p.z), Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            foreach (var h in hits)
                if (h.normal.y > 0.7f && h.point.y < best) best = h.point.y;
            p.y = best == float.MaxValue ? 0f : best;
            return p;
        }

        /// <summary>
        /// Angle 0 is +Z and 90 is +X, clockwise seen from above; AngleOf is its inverse and
        /// returns 0 to 360.
        /// </summary>
        Vector3 Dir(float deg) { float r = deg * Mathf.Deg2Rad; return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)); }
        Vector3 RingPos(float deg) { return Floor(center + Dir(deg) * ringRadius); }
        float AngleOf(Vector3 p) { var d = p - center; return Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f); }
        bool Inner(Vector3 p) { return Flat(p - center).magnitude < innerRadius; }

        public Transform Station(CrewStation s)
        {
            int i = (int)s;
            // Sickbay slots are only filled on first use, and retried on every call while they are
            // still missing.
            if (i >= 7 && station[i] == null) ResolveSickbay(i);
            return station[i];
        }

        // Sickbay's consoles are the module's own seats, so its anchors come from Sickbay.Instance on
        // demand; Station() retries while the module is not there yet. The route enters on the
        // ward's own turbolift, not the bridge's, and each role walks its own leg.
        void ResolveSickbay(int i)
        {
            // Returns quietly if BuildAuto has not run or the sickbay module is not present yet,
            // so a later call can try again.
            if (autoRoot == null || Enterprise.Deck.Sickbay.Instance == null) return;
            Transform seat = FirstSeat(StationObjects[i]);
            if (seat == null) return;
            station[i] = Point(autoRoot, "Anchor_" + (CrewStation)i, seat.position, seat.rotation);
            approach[i] = Point(autoRoot, "Approach_" + (CrewStation)i, Floor(seat.position - Flat(seat.forward) * 0.7f), seat.rotation);
            // The lift point and both routes are built once, with the first sickbay station
            // resolved, and shared by doctor and nurse.
            if (sickDoor == null)
            {
                Enterprise.Deck.Turbolift.Arrival(Enterprise.Deck.LiftDest.Sickbay, out var sp, out var sf);
                sickDoor = Point(autoRoot, "SickbayLift", sp, Quaternion.Euler(0f, sf, 0f));
                for (int w = 0; w < Enterprise.Deck.Sickbay.DoctorRoute.Length; w++)
                    doctorRoute.Add(Point(autoRoot, "DoctorRoute_" + w, Floor(Enterprise.Deck.Sickbay.ToWorld(Enterprise.Deck.Sickbay.DoctorRoute[w])), Quaternion.identity));
                for (int w = 0; w < Enterprise.Deck.Sickbay.NurseRoute.Length; w++)
                    nurseRoute.Add(Point(autoRoot, "NurseRoute_" + w, Floor(Enterprise.Deck.Sickbay.ToWorld(Enterprise.Deck.Sickbay.NurseRoute[w])), Quaternion.identity));
            }
        }

        /// <summary>
        /// Every station sits except Command when commandStands is set.
        /// </summary>
        public bool Sits(CrewStation s) { return !(s == CrewStation.Command && commandStands); }

        // Route from the way they arrive to the station. Bridge officers walk the ring on the
        // walkway to their station: in, around, up to it. No teleport. Sickbay is its own module
        // with a ward turbolift: the doctor walks DoctorRoute, the nurse walks NurseRoute.
        public List<Transform> PathIn(CrewStation s)
        {
            var path = new List<Transform>();
            // Sickbay routes never use the bridge lift, ring or hand-placed waypoints.
            if (s == CrewStation.Medical || s == CrewStation.Nurse)
            {
                Transform medTarget = Station(s);
                // An empty list makes CrewAvatar snap straight to its seat.
                if (medTarget == null) return path;
                if (sickDoor != null) path.Add(sickDoor);
                path.AddRange(s == CrewStation.Medical ? doctorRoute : nurseRoute);
                if (approach[(int)s] != null) path.Add(approach[(int)s]);
                path.Add(medTarget);
                return path;
            }
            if (turbolift != null) path.Add(turbolift);
            if (entry != null) path.Add(entry);
            Transform target = Station(s);
            if (target == null) return path;

            // Hand-placed waypoints replace the whole automatic ring and gap route, for every
            // bridge station alike.
            if (waypoints.Count > 0)
            {
                path.AddRange(waypoints);
            }
            else if (entry != null)
            {
                bool inner = Inner(target.position);
                float from = AngleOf(entry.position);
                // Inner stations are entered through the back gap, so the way around stops there;
                // perimeter stations walk around to their own spot and stay on the walkway.
                float to = inner ? gapAngle : AngleOf(target.position);
                AddArc(path, from, to);
                if (inner)
                {
                    path.Add(gapOut);
                    path.Add(gapIn);
                    // Head for the console's side, clear of the captain's chair.
                    Vector3 rel = target.position - center;
                    // Dot with the gap's side vector tells which side of the gap line the console
                    // is on; a negative result picks SideL.
                    bool left = Vector3.Dot(rel, Vector3.Cross(Vector3.up, Dir(gapAngle))) < 0f;
                    path.Add(left ? sideL : sideR);
                }
            }
            // The last two stops are the approach point and the anchor itself; CrewAvatar arrives
            // as soon as the anchor is next, so it snaps onto the seat from the approach point.
            if (approach[(int)s] != null) path.Add(approach[(int)s]);
            path.Add(target);
            return path;
        }

        public List<Transform> PathOut(CrewStation s)
        {
            // Built fresh and reversed, so the way out ends at the lift (or sickbay lift) and
            // starts on the seat.
            var path = PathIn(s);
            path.Reverse();
            return path;
        }

        void AddArc(List<Transform> path, float from, float to)
        {
            // Signed shortest turn, from -180 to 180, so crew always go the short way around the
            // ring.
            float d = Mathf.DeltaAngle(from, to);
            int dir = d >= 0f ? 1 : -1;
            int steps = Mathf.FloorToInt(Mathf.Abs(d) / RingStep);
            // First ring index past the start in the walking direction; e.g. from 50 going up
            // gives 60, going down gives 45.
            int start = dir > 0 ? Mathf.CeilToInt(from / RingStep) : Mathf.FloorToInt(from / RingStep);
            for (int k = 0; k <= steps; k++)
            {
                int idx = start + k * dir;
                float a = idx * RingStep;
                if (Mathf.Abs(Mathf.DeltaAngle(from, a)) < 3f) continue;      // never doubles back on the start
                if (dir * Mathf.DeltaAngle(a, to) < 3f) break;                // cut the corner into the gap
                // Double modulo keeps negative indices in range: idx -1 becomes 23.
                path.Add(ring[((idx % ring.Count) + ring.Count) % ring.Count]);
            }
            // Always ends on the ring point nearest the target angle, added unless the loop has
            // just added it; e.g. 178 degrees rounds to index 12 (180).
            Transform last = ring[Mathf.RoundToInt(Mathf.Repeat(to, 360f) / RingStep) % ring.Count];
            if (path.Count == 0 || path[path.Count - 1] != last) path.Add(last);
        }

        /// <summary>
        /// Must divide 360 evenly, or the ring index arithmetic in AddArc and the final lookup
        /// would drift.
        /// </summary>
        const int RingStep = 15;
        readonly List<Transform> doctorRoute = new List<Transform>();
        readonly List<Transform> nurseRoute = new List<Transform>();
        Transform gapOut, gapIn, sideL, sideR, sickDoor;
    }
}
