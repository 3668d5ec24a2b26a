namespace Enterprise.Crew
{
    using System.Collections.Generic;
    using UnityEngine;

    // One person on the bridge. Walks along its path, then holds its seat until the next stop.
    //
    // Without an Animator the script simply slides the body along its path; with one, the Animator is
    // picked up from the children and its Speed, Sitting and Talking parameters are driven if present.
    //
    // An avatar built from a HumanFigure (player-made crew) passes in its own figure to animate instead:
    // it walks the same path and seats itself the same way, but the gait, the seated pose and the
    // speaking are the figure's own Animate call.
    public class CrewAvatar : MonoBehaviour
    {
        public float walkSpeed = 1.4f;
        public float runSpeed = 3.4f;
        public float turnSpeed = 360f;

        public CrewMember crew;
        public CrewStation station;

        List<Transform> path = new List<Transform>();
        int index;
        State state;
        bool sits = true;                 // XO stands at the console instead (CrewAnchors.Sits)
        float sitDrop = 0.45f;            // old capsule models only: how far the body is lowered into the chair
        Transform stationAnchor;
        bool placeholder;
        Animator anim;
        bool hasSpeed, hasSitting, hasTalking;
        float talkUntil, fallenAt;
        Enterprise.Player.HumanFigure fig;
        TextMesh label;
        float speed, sitAmount;
        Vector3 lastPos;

        enum State { Walking, Seated, Leaving, Fallen }

        public bool IsGone { get; private set; }

        // The figure's jointed parts need their own driving (animation + voice); the placeholder does not.
        public void Init(CrewMember c, CrewStation st, CrewAnchors anchors, bool instant, Enterprise.Player.HumanFigure figure, TextMesh nameLabel)
        {
            crew = c;
            station = st;
            fig = figure;
            // Set exactly when a figure is passed in, so placeholder here means the HumanFigure
            // path.
            placeholder = figure != null;
            label = nameLabel;

            stationAnchor = anchors.Station(st);
            sits = anchors.Sits(st);
            sitDrop = anchors.sitDrop;
            anim = GetComponentInChildren<Animator>();
            if (anim != null)
                foreach (var p in anim.parameters)
                {
                    if (p.name == "Speed" && p.type == AnimatorControllerParameterType.Float) hasSpeed = true;
                    if (p.name == "Sitting" && p.type == AnimatorControllerParameterType.Bool) hasSitting = true;
                    if (p.name == "Talking" && p.type == AnimatorControllerParameterType.Bool) hasTalking = true;
                }

            path = anchors.PathIn(st);
            // A path with no route, no anchor or an instant start puts the avatar on its seat at
            // once.
            if (instant || path.Count == 0 || stationAnchor == null)
            {
                SnapToStation();
                return;
            }
            // Starts at the lift, facing the way it will walk.
            transform.position = path[0].position;
            transform.rotation = path[0].rotation;
            lastPos = transform.position;
            // Starts walking towards the second point; the first is where it already stands.
            index = 1;
            state = State.Walking;
            // A path of one point is already "there"; don't sit idle waiting for a Walk() that will never arrive.
            if (path.Count == 1) SnapToStation();
        }

        void SnapToStation()
        {
            state = State.Seated;
            if (stationAnchor == null) return;
            ApplySeat();
            // The figure's hips must reach the seat itself this frame: one frame of standing-height
            // seated pose reads as a fall.
            transform.position = SeatPosition();
            // The figure skips the ramp and starts fully seated, matching the hips drop applied in
            // SeatPosition.
            if (fig != null) sitAmount = sits ? 1f : 0f;
            lastPos = transform.position;
        }

        // Where the seated officer's hips/body reference point must sit, for the model in use.
        Vector3 SeatPosition()
        {
            Vector3 p = stationAnchor.position;
            if (fig != null)
            {
                // Figure crew lower by 0.98 m, its own hips height, instead of sitDrop.
                if (sits) p.y -= 0.98f;          // figure's hips-to-floor distance
            }
            else if (sits && !(hasSitting && anim != null))
                p.y -= sitDrop;                  // old capsule has no seated pose of its own
            return p;
        }

        // Puts the body on its seat and sets the Animator's seated values.
        void ApplySeat()
        {
            Vector3 p = stationAnchor.position;
            // Capsule without a Sitting parameter is lowered by sitDrop; with a Sitting animation
            // the pose itself does the lowering.
            if (sits && !(hasSitting && anim != null)) p.y -= sitDrop;
            transform.position = p;
            transform.rotation = stationAnchor.rotation;
            if (anim != null && hasSitting) anim.SetBool("Sitting", sits);
            if (anim != null && hasSpeed) anim.SetFloat("Speed", 0f);
            // Figure path: sitAmount ramps toward the seated value in Update and speed drives the gait.
        }

        public void Leave(CrewAnchors anchors, bool instant)
        {
            if (state == State.Fallen) return;          // already on the deck
            // No lift to walk to, or an instant leave, removes the avatar at once.
            if (instant || anchors == null || anchors.turbolift == null)
            {
                Finish();
                return;
            }
            path = anchors.PathOut(station);
            index = 1;
            // Stood up to go back to the turbolift: the figure interpolates back to standing via sitAmount;
            // the Animator and the capsule get their standing pose at once.
            if (anim != null && hasSitting) anim.SetBool("Sitting", false);
            if (fig == null && sits && !(hasSitting && anim != null))
                transform.position += Vector3.up * sitDrop;
            state = State.Leaving;
            // Fewer than two points leaves nowhere to walk.
            if (path.Count < 2) Finish();
        }

        // The injured crewmember falls where they are: the avatar lies down and removes itself a few
        // seconds on.
        public void Collapse()
        {
            if (state == State.Fallen) return;
            state = State.Fallen;
            fallenAt = Time.time;
            // Animator off so it cannot override the topple rotation set in Update.
            if (anim != null) anim.enabled = false;
            if (label != null) label.gameObject.SetActive(false);
            if (fig != null) sitAmount = 0f;
        }

        // Fresh record for the same body; there is nothing to move, only the name label to update.
        public void Refresh(CrewMember c)
        {
            if (c == null) return;
            crew = c;
            if (label != null)
            {
                string want = CrewChat.ShortName(c);
                if (label.text != want) label.text = want;
            }
        }

        // Keeps the avatar talking for the given number of seconds.
        public void SetTalking(float seconds) { talkUntil = Time.time + seconds; }

        void Finish()
        {
            IsGone = true;
            Destroy(gameObject);
        }

        void Update()
        {
            bool alert = CrewManager.Instance != null && CrewManager.Instance.Data.alert != ShipAlert.Green;
            switch (state)
            {
                case State.Walking:
                case State.Leaving:
                    Walk(alert ? runSpeed : walkSpeed);
                    break;
                case State.Fallen:
                    // Topples to lie flat on the deck, then goes.
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(90f, transform.eulerAngles.y, 0f), 180f * Time.deltaTime);
                    // Lies about eight seconds; the topple to 90 degrees at 180 degrees a second
                    // is done within about half a second.
                    if (Time.time - fallenAt > 8f) Finish();
                    break;
                case State.Seated:
                    if (anim != null && hasSpeed) anim.SetFloat("Speed", 0f);
                    // Keep sitting still while the player walks around him; ease back if the body is bumped.
                    if (stationAnchor != null)
                    {
                        // At 1.6 m/s the body is drawn back onto the seat if the player's collider
                        // shoves it.
                        transform.position = Vector3.MoveTowards(transform.position, SeatPosition(), 1.6f * Time.deltaTime);
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, stationAnchor.rotation, turnSpeed * Time.deltaTime);
                    }
                    break;
            }

            bool talk = Time.time < talkUntil;
            if (anim != null && hasTalking) anim.SetBool("Talking", talk);

            // Player-made crew: drive the jointed figure from the measured ground speed, smoothed.
            // While seated, speed is overridden to 0 so it holds the seat pose.
            if (fig != null && state != State.Fallen)
            {
                Vector3 v = transform.position - lastPos;
                v.y = 0f;
                // Measured from the actual movement, so the gait follows any source of motion,
                // capped at 6 m/s; a zero deltaTime gives rate 0.
                float rate = Time.deltaTime > 0f ? v.magnitude / Time.deltaTime : 0f;
                // Frame-rate independent smoothing, closing about 63% of the gap every 0.1 s.
                speed = Mathf.Lerp(speed, Mathf.Min(rate, 6f), 1f - Mathf.Exp(-10f * Time.deltaTime));
                // Sitting and standing take 0.4 s to blend fully at 2.5 per second.
                sitAmount = Mathf.MoveTowards(sitAmount, (state == State.Seated && sits) ? 1f : 0f, Time.deltaTime * 2.5f);
                fig.Animate(state == State.Seated ? 0f : speed, sitAmount, talk, false, false, false, false, false, 0f);
            }
            lastPos = transform.position;
        }

        // Moves at a fixed speed toward the next waypoint, one corner at a time.
        // A missing waypoint is skipped.
        void Walk(float moveSpeed)
        {
            if (index >= path.Count) { Arrive(); return; }
            Transform target = path[index];
            if (target == null) { index++; return; }
            // Only on the way in: the anchor is not walked to but snapped onto, so the seat pose
            // is exact.
            if (state == State.Walking && target == stationAnchor) { Arrive(); return; }

            Vector3 to = target.position - transform.position;
            to.y = 0f;                      // do not let a raised waypoint lift the walker off the floor
            float dist = to.magnitude;
            // Within 8 cm counts as reached; the walker then moves on next frame.
            if (dist < 0.08f)
            {
                index++;
                if (index >= path.Count) Arrive();
                return;
            }
            Vector3 dir = to / dist;
            float step = Mathf.Min(dist, moveSpeed * Time.deltaTime);
            Vector3 p = transform.position + dir * step;
            // Height follows the same fraction of the remaining distance, so it reaches the
            // waypoint's floor height on arrival.
            p.y = Mathf.Lerp(transform.position.y, target.position.y, Mathf.Clamp01(step / Mathf.Max(0.01f, dist)));
            transform.position = p;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir, Vector3.up), turnSpeed * Time.deltaTime);

            if (anim != null && hasSpeed) anim.SetFloat("Speed", moveSpeed);
        }

        void Arrive()
        {
            // The stop at the lift is the last stop of the way out, not the arrival.
            if (state == State.Leaving) { Finish(); return; }
            SnapToStation();
        }

        // Names only where they are needed: within 7 m of the camera, and only while names are switched on.
        void LateUpdate()
        {
            // Fallen crew keep their label hidden, as Collapse set it.
            if (label == null || state == State.Fallen) return;
            var cam = Camera.main;
            if (cam == null) return;
            bool show = Vector3.Distance(cam.transform.position, transform.position) < 7f
                && CrewAvatars.Instance != null && CrewAvatars.Instance.showNames;
            label.gameObject.SetActive(show);
            if (show)
                label.transform.rotation = Quaternion.LookRotation(label.transform.position - cam.transform.position);
        }
    }
}
