/*
 * Drives one sick crew member's figure through a small state machine: standing at a waiting spot,
 * lying on a bed, getting up, then walking a fixed route out of the ward until it destroys itself.
 * Callers choose the state with LieOn, Wait and Recovered. Update then moves the figure each
 * frame. The shared `lie` value (1 flat, 0 upright) blends body tilt, leg animation and label
 * height. Bed poses come from Sickbay.Beds by index, and the exit route comes from Sickbay.Origin
 * and Sickbay.LeaveRoute. Once GettingUp or Leaving, the figure ignores every further LieOn, Wait
 * or Recovered call.
 */
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Deck;
using Enterprise.Player;

namespace Enterprise.Crew
{
    /// <summary>
    /// A sick crew member in sickbay: their own figure in uniform, lying on a bed,
    /// who gets up and walks out the doors when they are better.
    /// </summary>
    public class PatientFigure : MonoBehaviour
    {
        public CrewMember crew;

        enum State { Lying, Waiting, GettingUp, Leaving }
        /// <summary>
        /// A new figure starts standing with no bed until LieOn or Wait gives it somewhere to be.
        /// </summary>
        State state = State.Waiting;
        /// <summary>
        /// -1 means no bed; Seat then yields null and bed placement is skipped.
        /// </summary>
        int bed = -1;
        Vector3 waitSpot;
        HumanFigure fig;
        TextMesh label;
        float lie;              // 1 lying down, 0 standing
        /// <summary>
        /// Smoothed horizontal speed in units per second, fed to the walk animation and capped at
        /// 4.
        /// </summary>
        float speed;
        float getUpT;
        Vector3 lastPos;
        Vector3 getUpFrom;
        Quaternion getUpRot;
        /// <summary>
        /// Exit waypoints walked in order, with routeIndex as the next target; BeginLeaving
        /// rebuilds the list.
        /// </summary>
        readonly List<Vector3> route = new List<Vector3>();
        int routeIndex;
        /// <summary>
        /// Shared by every patient and looked up only while it is still null.
        /// </summary>
        static Font font;

        /// <summary>
        /// Builds a named object under parent with a figure coloured by the station's division, the
        /// species and the hair, plus a name label. The returned component is Waiting with no bed
        /// and lie 0, so it stays put until told otherwise.
        /// </summary>
        public static PatientFigure Create(CrewMember c, Transform parent)
        {
            var go = new GameObject("Patient_" + c.id + "_" + c.name);
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<PatientFigure>();
            p.crew = c;

            var div = CrewInfo.DivisionOf(c.station);
            p.fig = HumanFigure.Build(go.transform, CrewAvatars.UniformColor(div),
                CrewAvatars.SkinColor(c.species), CrewAvatars.HairColor(c));

            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var lblGo = new GameObject("Label");
            lblGo.transform.SetParent(go.transform, false);
            // Same standing height that Update lerps the label from.
            lblGo.transform.localPosition = new Vector3(0, 2.05f, 0);
            p.label = lblGo.AddComponent<TextMesh>();
            p.label.text = CrewChat.ShortName(c);
            p.label.characterSize = 0.022f;
            p.label.fontSize = 64;
            p.label.anchor = TextAnchor.MiddleCenter;
            p.label.alignment = TextAlignment.Center;
            p.label.color = CrewAvatars.UniformColor(div);
            // If the built-in font lookup failed, the label keeps TextMesh's default font and
            // material.
            if (font != null)
            {
                p.label.font = font;
                lblGo.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }
            return p;
        }

        /// <summary>Sick, in a bed.</summary>
        public void LieOn(int bedIndex, bool instant)
        {
            if (state == State.GettingUp || state == State.Leaving) return;
            // An instant call repeated for the bed it already has does not reset lie, so a
            // lie-down still in progress isn't cut short.
            bool already = state == State.Lying && bed == bedIndex;
            bed = bedIndex;
            state = State.Lying;
            // Without instant, Update walks the figure to the bed side and lowers it gradually.
            if (instant && !already)
            {
                lie = 1f;
                PlaceOnBed();
            }
        }

        /// <summary>Standing at the given spot, waiting for a free bed.</summary>
        public void Wait(Vector3 world, bool instant)
        {
            if (state == State.GettingUp || state == State.Leaving) return;
            // Leaving a bed clears the index; a repeated Wait only moves the spot.
            if (state != State.Waiting) { state = State.Waiting; bed = -1; }
            waitSpot = world;
            // lastPos is set too, so the teleport is not read as walking speed next frame.
            if (instant) { transform.position = world; lastPos = world; }
        }

        public void Remove() { Destroy(gameObject); }

        /// <summary>Get up off the bed and walk out.</summary>
        public void Recovered()
        {
            if (state == State.GettingUp || state == State.Leaving) return;
            if (state == State.Waiting)      // never made it onto a bed, just go
            {
                BeginLeaving();
                return;
            }
            // The exact bed pose is kept so getting up interpolates from where the figure really
            // lies.
            getUpFrom = transform.position;
            getUpRot = transform.rotation;
            getUpT = 0f;
            state = State.GettingUp;
        }

        /// <summary>
        /// Null for -1 or for an index outside Sickbay.Beds.
        /// </summary>
        Transform Seat => bed >= 0 && bed < Sickbay.Beds.Count ? Sickbay.Beds[bed].seat : null;

        void PlaceOnBed()
        {
            var seat = Seat;
            if (seat == null) return;
            // Lying along the bed
            transform.position = seat.position + seat.forward * 0.92f + Vector3.up * 0.13f;
            // Only the seat's yaw is used; the lying tilt comes from bodyRoot in Update.
            transform.rotation = Quaternion.Euler(0, seat.eulerAngles.y, 0);
            lastPos = transform.position;
        }

        Vector3 StandBesideBed()
        {
            var seat = Seat;
            // Down on the deck beside the bed, where the walk-out route begins
            var c = seat != null ? seat.position + seat.forward * 1.7f : transform.position;
            c.y = Sickbay.Origin.y;
            return c;
        }

        void BeginLeaving()
        {
            state = State.Leaving;
            route.Clear();
            routeIndex = 0;
            var here = transform.position;
            // The route runs straight along z to Origin.z+4.3, across to Origin.x+0.5, back to
            // z+1.2, over to Origin.x, then through each LeaveRoute offset from Origin.
            route.Add(new Vector3(here.x, Sickbay.Origin.y, Sickbay.Origin.z + 4.3f));
            float floor = Sickbay.Origin.y;
            route.Add(new Vector3(Sickbay.Origin.x + 0.5f, floor, Sickbay.Origin.z + 4.3f));
            route.Add(new Vector3(Sickbay.Origin.x + 0.5f, floor, Sickbay.Origin.z + 1.2f));
            route.Add(new Vector3(Sickbay.Origin.x, floor, Sickbay.Origin.z + 1.2f));
            for (int i = 0; i < Sickbay.LeaveRoute.Length; i++)
                route.Add(Sickbay.Origin + Sickbay.LeaveRoute[i] + new Vector3(0, floor - Sickbay.Origin.y, 0));

            // Registered with LiftDoor.Extra only while walking out; OnDestroy takes it out again.
            LiftDoor.Extra.Add(transform);
        }

        /// <summary>
        /// Runs for every destruction path, both Remove and the end of the route.
        /// </summary>
        void OnDestroy() { LiftDoor.Extra.Remove(transform); }

        void Update()
        {
            float dt = Time.deltaTime;
            switch (state)
            {
                case State.Lying:
                    // Someone still on their feet (given a bed while waiting) walks to its side
                    // first, then lies down onto it.
                    var side = StandBesideBed();
                    // A figure still upright (lie 0) first walks to the bed side. Only when
                    // MoveToward reports arrival does lie start rising, taking about 0.67 s at 1.5
                    // per second.
                    if (lie <= 0f && !MoveToward(side, 1.2f, false)) break;
                    lie = Mathf.MoveTowards(lie, 1f, dt * 1.5f);
                    PlaceOnBed();
                    // Blends from the side spot toward the bed pose. For example, lie 0.5 gives
                    // SmoothStep 0.5, which puts the figure halfway.
                    if (lie < 1f) transform.position = Vector3.Lerp(side, transform.position, Mathf.SmoothStep(0f, 1f, lie));
                    break;

                case State.Waiting:
                    lie = Mathf.MoveTowards(lie, 0f, dt * 1.5f);
                    MoveToward(waitSpot, 1.2f, true);
                    break;

                case State.GettingUp:
                    // Standing up takes 1.3 s, and the clamp stops t overshooting 1.
                    getUpT += dt / 1.3f;
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(getUpT));
                    lie = 1f - t;
                    var stand = StandBesideBed();
                    transform.position = Vector3.Lerp(getUpFrom, stand, t);
                    // Roll up off the back and settle onto their feet, facing out of the ward
                    var upright = Quaternion.LookRotation(new Vector3(-Mathf.Sign(stand.x - Sickbay.Origin.x), 0, 0));
                    transform.rotation = Quaternion.Slerp(getUpRot, upright, t);
                    if (getUpT >= 1f) BeginLeaving();
                    break;

                case State.Leaving:
                    // Lie falls to 0 twice as fast as in Waiting, in case the figure is still
                    // tilted.
                    lie = Mathf.MoveTowards(lie, 0f, dt * 3f);
                    // Return skips the tilt and label work for an object being destroyed.
                    if (routeIndex >= route.Count)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    // Walks at 1.5, slightly faster than 1.2 elsewhere, and advances to the next
                    // waypoint once within reach.
                    if (MoveToward(route[routeIndex], 1.5f, false)) routeIndex++;
                    break;
            }

            // Body tilt: straight up and down to flat on the back. The whole body
            // rolls back, so nothing snaps.
            if (fig != null && fig.bodyRoot != null)
            {
                // lie 1 gives -90° about x, flat on the back.
                fig.bodyRoot.localRotation = Quaternion.Euler(-90f * Mathf.SmoothStep(0, 1, lie), 0, 0);

                var delta = transform.position - lastPos;
                delta.y = 0;
                // Horizontal speed only; a zero dt (paused) gives 0 instead of dividing by zero.
                float ds = dt > 0 ? delta.magnitude / dt : 0f;
                // Frame-rate independent smoothing: at 60 fps the blend factor is 1−e^(−1/6) ≈
                // 0.15 per frame.
                speed = Mathf.Lerp(speed, Mathf.Min(ds, 4f), 1f - Mathf.Exp(-10f * dt));
                // The legs only walk when standing
                fig.Animate(lie > 0.5f ? 0f : speed, 0f, false, false, false, false, false, false, 0f);
            }
            // Updated even without a figure, so speed always measures one frame's movement.
            lastPos = transform.position;

            if (label != null)
            {
                // The label rides on the chest when lying down, over the head when standing
                label.transform.localPosition = Vector3.Lerp(new Vector3(0, 2.05f, 0), new Vector3(0, 0.95f, -0.92f), lie);
            }
        }

        /// <summary>
        /// Steps on the horizontal plane only, never overshooting: the move is min(distance,
        /// moveSpeed·dt). Height is unchanged. It turns at up to 360° per second toward the travel
        /// direction and returns true without moving once within 0.06.
        /// </summary>
        bool MoveToward(Vector3 target, float moveSpeed, bool faceRoom)
        {
            var to = target - transform.position;
            to.y = 0;
            float d = to.magnitude;
            if (d < 0.06f) return true;
            var dir = to / d;
            transform.position += dir * Mathf.Min(d, moveSpeed * Time.deltaTime);
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(dir, Vector3.up), 360f * Time.deltaTime);
            return false;
        }

        void LateUpdate()
        {
            if (label == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            // The label shows only within 7 units of the main camera.
            bool near = Vector3.Distance(cam.transform.position, transform.position) < 7f;
            label.gameObject.SetActive(near);
            // The label's forward is turned to point away from the camera, so the text faces the
            // viewer.
            if (near) label.transform.rotation = Quaternion.LookRotation(label.transform.position - cam.transform.position);
        }
    }
}
