using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>The three pads at their stations (and one spare), placed on a flat surface near
    /// each station. A pad rests on the desk/console beside its station's display, turned toward
    /// the nearest seat; the spare sits on a small table of its own.
    /// 
    /// Where the station's display is found, the pad goes BesideScreen along the display's right
    /// axis and IntoDesk along its forward axis; otherwise it starts from a fixed spot shifted
    /// toward the seat. Height is the surface a downward ray finds, so each pad rests on the
    /// table it's on rather than at a shared y.</summary>
    public static class PaddSpawner
    {
        // (station, display anchor, side of the display's right axis, fallback xz, app to open).
        private struct Spot { public string station, display; public float side, x, z; public string app; }
        private static readonly Spot[] Spots =
        {
            new Spot { station = "Station_Helm",        display = "HelmConsole",              side = +1f, x = -1.2f,  z =  2.05f, app = "starmap" },
            new Spot { station = "Station_Science",     display = "Station_Science Display",  side = +1f, x =  6.68f, z = -2.56f, app = "library" },
            new Spot { station = "Station_Engineering", display = "Station_Engineering Display", side = +1f, x = -6.95f, z =  1.67f, app = "status" },
        };
        private static readonly Vector3 TableSpot = new Vector3(-3f, 0, -0.2f);
        const float BesideScreen = 0.86f, IntoDesk = 0.15f;

        public static void Spawn()
        {
            if (GameObject.Find("Bridge") == null) return;     // hangar and the rest keep theirs
            // Syncs once before the loop so station and display transforms found below match their
            // colliders.
            Physics.SyncTransforms();
            for (int i = 0; i < Spots.Length; i++)
            {
                var st = Spots[i];
                var stat = GameObject.Find(st.station);
                if (stat == null) continue;
                var scr = GameObject.Find(st.display);
                // Out from the screen along its own right axis, then onto the surface below.
                string key = "PADD_" + st.station.Replace("Station_", "");
                if (scr != null)
                {
                    var f = scr.transform;
                    // With BesideScreen 0.86 and IntoDesk 0.15, the pad lands 0.86m to the
                    // display's right and 0.15m in front of it, before the ray sets its height.
                    Vector3 side = f.position + f.right * (st.side * BesideScreen) + f.forward * IntoDesk;
                    // The offset comes from the display itself, so no extra shift toward the seat
                    // is applied; the fallback spot gets 0.25m.
                    Place(key, new Vector3(side.x, 0, side.z), stat.transform, st.app, rayFrom: 1.8f, towardSeat: 0f);
                }
                else Place(key, new Vector3(st.x, 0, st.z), stat.transform, st.app, rayFrom: 1.8f, towardSeat: 0.25f);
            }
            // The table must exist before the spare is placed, or the ray would find only the
            // floor beneath it.
            BuildTable();
            Place("PADD_Spare", new Vector3(TableSpot.x, 0, TableSpot.z), null, null, rayFrom: 2f, towardSeat: 0f);
        }

        /// Rest one pad on the surface at `xz`. `station` orients it toward that station's seat;
        /// `rayFrom` is the height the drop starts from.
        static void Place(string name, Vector3 xz, Transform station, string app, float rayFrom, float towardSeat)
        {
            Vector3 pos = xz;
            Vector3 normal = Vector3.up;
            Transform seat = station != null ? NearestSeat(station, xz) : null;
            if (seat != null && towardSeat > 0f)
            {
                Vector3 d = seat.position - xz; d.y = 0;   // shift toward the seat on the floor plane
                pos += d.normalized * towardSeat;
            }
            // Only the xz of pos is used; the ray starts at rayFrom and reaches 6m down.
            if (SurfaceBelow(pos, rayFrom, out RaycastHit hit))
            {
                pos = hit.point;                            // rest on the surface the ray found
                normal = hit.normal;
            }
            else
            {
                Debug.LogWarning("[PADD] No surface for " + name);
                // With no surface found no pad is created at all, so that station ends up without
                // one.
                return;
            }

            // The pad faces away from the seat, projected onto the surface plane so it lies flat;
            // with no seat it faces world forward.
            Vector3 toward = seat != null ? pos - seat.position : Vector3.forward;
            toward = Vector3.ProjectOnPlane(toward, normal);
            // When the seat is almost straight along the normal the projection is near zero and
            // LookRotation would fail, so world forward is projected instead.
            if (toward.sqrMagnitude < 1e-4f) toward = Vector3.ProjectOnPlane(Vector3.forward, normal);

            var go = Padd.PaddModel.Build(name, out Material mat);
            var item = go.AddComponent<PaddItem>();
            item.Setup(mat);
            item.startApp = app;
            // The centre sits 7.5mm along the surface normal so the pad does not sink into the
            // surface it rests on; on a tilted surface the offset follows the tilt, not world up.
            go.transform.position = pos + normal * 0.0075f;   // centre 7.5mm proud of the surface
            go.transform.rotation = Quaternion.LookRotation(toward.normalized, normal);
            item.StoreWorldPose();
            item.SetKey(name);
        }

        /// Nearest hit beneath xz, casting down from height `from`. Carry items and the
        /// CharacterController are skipped.
        static bool SurfaceBelow(Vector3 xz, float from, out RaycastHit best)
        {
            // Transforms moved this frame must be pushed to physics first, or the ray tests stale
            // collider positions; the spare's table built just before is one such case.
            Physics.SyncTransforms();
            var hits = Physics.RaycastAll(new Vector3(xz.x, from, xz.z), Vector3.down, 6f, ~0,
                QueryTriggerInteraction.Ignore);
            best = default(RaycastHit);
            bool any = false;
            float lowest = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                // Other pads and carried items are skipped so a pad never stacks on one already
                // placed or held.
                if (hits[i].collider.GetComponentInParent<CarryItem>() != null) continue;
                if (hits[i].collider.GetComponentInParent<CharacterController>() != null) continue;
                // RaycastAll returns hits in no set order, so the smallest distance is kept by
                // hand: the first surface under the start height, not the floor beneath it.
                if (hits[i].distance < lowest) { lowest = hits[i].distance; best = hits[i]; any = true; }
            }
            return any;
        }

        static Transform NearestSeat(Transform station, Vector3 from)
        {
            Transform best = null; float bd = float.MaxValue;
            var ts = station.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < ts.Length; i++)
            {
                if (ts[i].name != "SitPoint") continue;
                // Squared distance keeps the order of true distance, so no square root is needed;
                // the first SitPoint wins a tie.
                float d = (ts[i].position - from).sqrMagnitude;
                if (d < bd) { bd = d; best = ts[i]; }
            }
            return best;
        }

        /// The spare's table: a plain console with a shelf — flat surface to put it down and pick it
        /// up. Stands on the floor the ray finds below it.
        static void BuildTable()
        {
            Vector3 pos = TableSpot;
            if (SurfaceBelow(new Vector3(TableSpot.x, 0, TableSpot.z), 1.5f, out RaycastHit floor)) pos.y = floor.point.y;
            else pos.y = 0.3f;                               // no floor found
            var root = new GameObject("SparePaddTable") { transform = { position = pos, rotation = Quaternion.identity } };
            var dark = new Color(0.20f, 0.22f, 0.26f); var trim = new Color(0.92f, 0.62f, 0.14f);
            // Top is at 0.80m and 0.04m thick, so its upper face is 0.82m up; the sides span 0 to
            // 0.78m, just under it.
            Solid(root.transform, "Top",     0f,   0.80f, 0f,     0.500f, 0.04f, 0.90f, dark);
            Solid(root.transform, "TopTrim", 0.245f, 0.80f, 0f,   0.012f, 0.044f, 0.90f, trim);
            Solid(root.transform, "SideL",   0f,   0.39f, -0.40f, 0.46f, 0.78f, 0.05f, dark);
            Solid(root.transform, "SideR",   0f,   0.39f,  0.40f, 0.46f, 0.78f, 0.05f, dark);
            Solid(root.transform, "Shelf",   0f,   0.25f, 0f,     0.46f, 0.03f, 0.76f, dark);
        }

        static void Solid(Transform parent, string name, float x, float y, float z, float sx, float sy, float sz, Color c)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            p.name = name; p.transform.SetParent(parent, false);
            p.transform.localPosition = new Vector3(x, y, z); p.transform.localScale = new Vector3(sx, sy, sz);
            p.GetComponent<Renderer>().sharedMaterial = Padd.PaddModel.Mat(c);
        }
    }
}
