/*
 * Drives a first-person player on a CharacterController: each frame Update reads mouse, keyboard
 * and TouchState input, turns the body and head, then hands off to walking or seated logic.
 * Walking moves, crouches and jumps the body, picks the nearest seat in front of the head and
 * shows a prompt; interact starts the Sit coroutine, and Stand later returns the body to the spot
 * it left. While either coroutine runs, transitioning stops look and movement, but UpdateLean
 * still places the head. Public statics share seat, posture and input-claim state with other
 * systems, and OnGUI draws the crosshair and prompt.
 */
namespace Enterprise.Player
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Enterprise.Deck;
    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>
    /// Start and Teleport fetch this controller with GetComponent and never add one; Start then
    /// overwrites its height, radius, center and step offset.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : MonoBehaviour
    {
        public float walkSpeed = 2.5f;
        public float runSpeed = 4.5f;
        public float gravity = -15f;
        public float lookSensitivity = 1.0f;
        public float interactDistance = 2.2f;
        public float eyeHeight = 1.7f;
        /// <summary>
        /// Sit lowers the body by eyeHeight minus this value, so the head ends this far above the
        /// seat point; with the defaults the body drops 0.98 m.
        /// </summary>
        public float seatedEyeHeight = 0.72f;

        [Header("Jump and crouch (Space, Ctrl)")]
        public float jumpHeight = 0.8f;

        /// <summary>
        /// The crouch factor, from 0 to 1, blends eye height from eyeHeight toward this value, body
        /// height from 1.8 toward crouchBodyHeight, and speed toward crouchSpeed.
        /// </summary>
        public float crouchEyeHeight = 1.05f;
        public float crouchBodyHeight = 1.1f;
        public float crouchSpeed = 1.3f;

        /// <summary>
        /// Set only when Sit finishes and cleared as soon as Stand begins, so it stays null while
        /// walking or sitting down.
        /// </summary>
        public static Transform CurrentSeat;
        public static bool Lying;
        public static readonly List<Transform> ExtraSeats = new List<Transform>();
        public static bool Crouching;
        public static bool Pointing;

        // Other systems register why the seat under your feet can't be used right now;
        // the prompt shows that instead of "Press E to sit".
        public static Func<Transform, string> SeatBlocked;

        // Claimed by another system for this same right-click: the player shouldn't lean then.
        public static bool RightMouseClaimed;

        private CharacterController cc;
        private Camera playerCam;
        private Transform head;
        private Transform[] sitPoints;
        /// <summary>
        /// Rebuilt each frame by UpdateWalking or UpdateSeated and blanked by Sit, Stand or a
        /// claimed interact; OnGUI draws it whenever it is non-empty.
        /// </summary>
        private string prompt = "";

        /// <summary>
        /// seated becomes true only after Sit arrives and false only after Stand arrives;
        /// transitioning covers both animations in between.
        /// </summary>
        private bool seated;
        private bool transitioning;
        private bool lying;
        private float yaw;
        private float pitch;
        private float yVel;
        private float seatYawCenter;
        /// <summary>
        /// lean, lieBlend and crouch are blend factors from 0 to 1; satAt is the Time.time when the
        /// player last sat down.
        /// </summary>
        private float lean;
        private float lieBlend;
        private float satAt;
        private float crouch;

        /// <summary>
        /// The body position captured when Sit begins; Stand moves the body back here.
        /// </summary>
        private Vector3 standPos;

        // Cutscenes take the stage: WASD and mouselook stop until
        // this is cleared.
        public static bool InputFrozen;

        public static bool CrosshairHot
        {
            // Setting true stamps the current frame, and reading is true on that frame and the
            // next, so a stamp on frame 100 reads true on frames 100 and 101 and false on 102;
            // setting false does nothing.
            get => Time.frameCount - crosshairHotFrame <= 1;
            set { if (value) crosshairHotFrame = Time.frameCount; }
        }

        /// <summary>
        /// Starts at -10 so the flag reads false on the first frames: on frame 0 the gap is 10.
        /// </summary>
        private static int crosshairHotFrame = -10;

        // One keypress, one winner: a screen that hears the key calls `InteractClaimed = true` and
        // the walk-up prompt won't also fire on it. Cleared every frame.
        public static bool InteractClaimed
        {
            // True only on the frame that set it, so no reset is needed; setting false has no
            // effect.
            get => Time.frameCount == interactClaimedFrame;
            set { if (value) interactClaimedFrame = Time.frameCount; }
        }

        private static int interactClaimedFrame = -10;

        private GUIStyle promptStyle;

        private void Start()
        {
            cc = GetComponent<CharacterController>();
            // With a center at half the 1.8 m height, the capsule bottom sits on the transform
            // origin, so transform.position is the feet; SetCrouch keeps this.
            cc.height = 1.8f;
            cc.radius = 0.3f;
            cc.center = new Vector3(0f, 0.9f, 0f);
            cc.stepOffset = 0.31f;

            var start = GameObject.Find("PlayerStart");
            if (start != null)
            {
                // The controller is disabled while the position is written directly, so it doesn't
                // keep its old position.
                cc.enabled = false;
                transform.position = start.transform.position;
                yaw = start.transform.eulerAngles.y;
                cc.enabled = true;
            }

            // Yaw turns the body, pitch turns this Head child, and the camera hangs under it at
            // zero offset.
            head = new GameObject("Head").transform;
            head.SetParent(transform, false);
            head.localPosition = new Vector3(0f, eyeHeight, 0f);

            playerCam = Camera.main;
            if (playerCam != null)
            {
                playerCam.transform.SetParent(head, false);
                playerCam.transform.localPosition = Vector3.zero;
                playerCam.transform.localRotation = Quaternion.identity;
                playerCam.nearClipPlane = 0.05f;
                playerCam.fieldOfView = 75f;
            }

            var points = new List<Transform>();
            // Scans every Transform once for the exact name SitPoint; seats created after Start
            // only count if added to ExtraSeats.
            foreach (var t in FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                if (t.name == "SitPoint")
                {
                    points.Add(t);
                }
            }

            sitPoints = points.ToArray();

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // For story moments — drop me here, facing this way.
        public void Teleport(Vector3 position, float yawDegrees)
        {
            if (cc == null)
            {
                cc = GetComponent<CharacterController>();
            }

            // Seated, lying and transitioning are left unchanged; pitch, vertical speed and crouch
            // are reset, and SetCrouch restores full height before the controller is enabled
            // again.
            cc.enabled = false;
            transform.position = position;
            yaw = yawDegrees;
            pitch = 0f;
            yVel = 0f;
            SetCrouch(0f);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            if (head != null)
            {
                head.localRotation = Quaternion.identity;
            }

            cc.enabled = true;
        }

        // Static state must not follow this player into other scenes.
        private void OnDestroy()
        {
            CurrentSeat = null;
            Lying = false;
            Crouching = false;
            Pointing = false;
            LookScale = 1f;
            RightMouseClaimed = false;
            InputFrozen = false;
            crosshairHotFrame = -10;
        }

        /// <summary>
        /// Multiplies the look delta along with lookSensitivity; 0 stops mouselook without freezing
        /// movement.
        /// </summary>
        public static float LookScale = 1f;

        private void Update()
        {
            // Nothing runs while frozen, not even head placement, though a running Sit or Stand
            // coroutine still advances.
            if (InputFrozen)
            {
                return;
            }

            // Runs before the transitioning check so the head keeps following lieBlend while Sit
            // and Stand animate it.
            UpdateLean();

            if (transitioning)
            {
                return;
            }

            // LookDelta already scales mouse pixels by 0.1, so a 50-pixel move yields 5 degrees at
            // sensitivity 1.
            var mouse = LookDelta() * lookSensitivity * LookScale;
            yaw += mouse.x;
            // Mouse-up gives positive y, and a negative pitch about X looks up, hence the
            // subtraction.
            pitch = Mathf.Clamp(pitch - mouse.y, -80f, 80f);

            if (seated)
            {
                // DeltaAngle handles wrap-around: center 350 and yaw 100 give 110, clamped to 85,
                // so yaw becomes 435, the same as 75 degrees.
                yaw = seatYawCenter + Mathf.Clamp(Mathf.DeltaAngle(seatYawCenter, yaw), -85f, 85f);
                // Lying keeps the gaze between -90 and -15, above level; Sit sets -75 for a bed.
                pitch = lying ? Mathf.Clamp(pitch, -90f, -15f) : Mathf.Clamp(pitch, -60f, 60f);
            }

            if (lying)
            {
                // Lying keeps the body on the bed's heading and swivels only the head, so the
                // body-space LieHead offset stays aligned with the bed.
                transform.rotation = Quaternion.Euler(0f, seatYawCenter, 0f);
                head.localRotation = Quaternion.Euler(pitch, Mathf.DeltaAngle(seatYawCenter, yaw), 0f);
            }
            else
            {
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                head.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            }

            if (seated)
            {
                UpdateSeated();
            }
            else
            {
                UpdateWalking();
            }

            // A screen up close claimed E this frame — it owns the prompt.
            if (InteractClaimed)
            {
                prompt = "";
            }
        }

        private void UpdateLean()
        {
            if (head == null)
            {
                return;
            }

            // Lean only when seated upright, not moving between poses, and right mouse is held and
            // unclaimed; at 4 per second a full lean takes 0.25 s.
            var wanted = seated && !lying && !transitioning && !RightMouseClaimed && RightHeld() ? 1f : 0f;
            lean = Mathf.MoveTowards(lean, wanted, Time.deltaTime * 4f);

            // At full lean the eye drops 0.08 m and moves 0.45 m forward; crouch 0.5 gives an eye
            // height of 1.375 m.
            var upright = new Vector3(0f, Mathf.Lerp(eyeHeight, crouchEyeHeight, crouch) - 0.08f * lean, 0.45f * lean);
            head.localPosition = lieBlend > 0f ? Vector3.Lerp(upright, LieHead, lieBlend) : upright;

            if (playerCam != null)
            {
                // Narrowing from 75 to 62 degrees at full lean; this line sets the FOV every frame
                // the head exists.
                playerCam.fieldOfView = Mathf.Lerp(75f, 62f, lean);
            }
        }

        private static readonly Vector3 LieHead = new Vector3(0f, 0.2f, -1.62f);

        private void UpdateWalking()
        {
            var move = MoveInput();
            var dir = transform.right * move.x + transform.forward * move.y;
            // Normalised only above length 1, so diagonal keys (length 1.414) become 1 while a
            // partial touch stick keeps its slower speed.
            if (dir.sqrMagnitude > 1f)
            {
                dir.Normalize();
            }

            var wantCrouch = CrouchHeld();
            // Releasing crouch under a low ceiling keeps the player crouched until RoomToStand
            // succeeds.
            if (!wantCrouch && crouch > 0f && !RoomToStand())
            {
                wantCrouch = true;
            }

            SetCrouch(Mathf.MoveTowards(crouch, wantCrouch ? 1f : 0f, Time.deltaTime * 6f));

            // Crouch 0.5 while walking gives a speed between 2.5 and 1.3, which is 1.9.
            var speed = Mathf.Lerp(RunHeld() ? runSpeed : walkSpeed, crouchSpeed, crouch);

            if (cc.isGrounded && yVel < 0f)
            {
                // A small steady downward pull keeps the controller on the ground instead of
                // letting fall speed build up.
                yVel = -2f;
            }

            if (cc.isGrounded && crouch < 0.4f && JumpPressed())
            {
                // Launch speed for the set jump height: with gravity -15 and 0.8 m this is the
                // square root of 24, about 4.9 m/s; no jump above crouch 0.4.
                yVel = Mathf.Sqrt(-2f * gravity * jumpHeight);
            }

            yVel += gravity * Time.deltaTime;
            cc.Move((dir * speed + Vector3.up * yVel) * Time.deltaTime);

            Transform best = null;
            // Starting at interactDistance limits seats to 2.2 m horizontally; Consider lowers it,
            // so the nearest wins, and a later seat at exactly the same distance replaces an
            // earlier one.
            var bestDist = interactDistance;
            foreach (var sp in sitPoints)
            {
                Consider(sp, ref best, ref bestDist);
            }

            // Seats registered by other systems; destroyed ones drop out of the list.
            for (var i = ExtraSeats.Count - 1; i >= 0; i--)
            {
                if (ExtraSeats[i] == null)
                {
                    ExtraSeats.RemoveAt(i);
                    continue;
                }

                Consider(ExtraSeats[i], ref best, ref bestDist);
            }

            // A non-null reason from SeatBlocked replaces the prompt and stops sitting on this
            // frame.
            var blocked = best != null && SeatBlocked != null ? SeatBlocked(best) : null;
            if (blocked != null)
            {
                prompt = blocked;
                return;
            }

            var cabinSeat = best != null ? best.GetComponent<CabinSeat>() : null;
            // A CabinSeat's own non-empty verb wins, then the sleep verb for CabinBed, then the
            // sit verb; Label supplies the rest.
            var verb = cabinSeat != null && !string.IsNullOrEmpty(cabinSeat.verb)
                ? cabinSeat.verb
                : best != null && best.name == "CabinBed" ? "Press E to sleep - " : "Press E to sit - ";
            prompt = best != null ? verb + Label(best) : "";

            if (best != null && InteractPressed())
            {
                // StartCoroutine runs Sit up to its first yield at once, so transitioning is
                // already true when this frame ends.
                StartCoroutine(Sit(best));
            }
        }

        private void Consider(Transform sp, ref Transform best, ref float bestDist)
        {
            if (sp == null)
            {
                return;
            }

            var to = sp.position - head.position;
            // Only horizontal distance counts, so seat height doesn't matter for range.
            var dist = new Vector3(to.x, 0f, to.z).magnitude;
            if (dist > bestDist)
            {
                return;
            }

            // Uses the full 3D gaze, so the seat must lie within about 69.5 degrees of where the
            // head points; looking far up or down can exclude it.
            if (Vector3.Dot(head.forward, to.normalized) < 0.35f)
            {
                return;
            }

            best = sp;
            bestDist = dist;
        }

        private void UpdateSeated()
        {
            var cabinSeat = CurrentSeat != null ? CurrentSeat.GetComponent<CabinSeat>() : null;
            var allowAny = cabinSeat != null && cabinSeat.wasdGetsUp;

            if (lying)
            {
                prompt = allowAny ? "E or W/A/S/D: get up" : "E: get up";
            }
            else
            {
                prompt = allowAny
                    ? (RightMouseClaimed ? "E or W/A/S/D: get up" : "Right mouse: lean in      E or W/A/S/D: get up")
                    : (RightMouseClaimed ? "E: stand" : "Right mouse: lean in      E: stand");
            }

            // With wasdGetsUp, movement input stands up only after 0.7 s seated and above a stick
            // length of about 0.32, so keys still held from walking in are ignored.
            if (InteractPressed() || (allowAny && Time.time - satAt > 0.7f && MoveInput().sqrMagnitude > 0.1f))
            {
                StartCoroutine(Stand());
            }
        }

        private void SetCrouch(float c)
        {
            c = Mathf.Clamp01(c);
            Crouching = c > 0.5f;
            // Crouching is refreshed on every call; the resize is skipped only when the value is
            // unchanged and the controller already has a height.
            if (Mathf.Approximately(c, crouch) && cc != null && !Mathf.Approximately(cc.height, 0f))
            {
                return;
            }

            crouch = c;
            if (cc == null)
            {
                return;
            }

            // Crouch 0.5 gives a 1.45 m body centered at 0.725 m, keeping the feet on the
            // transform origin.
            var h = Mathf.Lerp(1.8f, crouchBodyHeight, crouch);
            cc.height = h;
            cc.center = new Vector3(0f, h * 0.5f, 0f);
        }

        private bool RoomToStand()
        {
            // Probes a 0.28 m sphere 1.5 m above the feet on all layers, ignoring triggers; any
            // collider that is not this controller or a child blocks standing.
            var hits = Physics.OverlapSphere(transform.position + Vector3.up * 1.5f, 0.28f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h != cc && !h.transform.IsChildOf(transform))
                {
                    return false;
                }
            }

            return true;
        }

        private IEnumerator Sit(Transform seat)
        {
            // Leaves crouch, saves the standing spot, and disables the controller so the coroutine
            // moves the transform freely without gravity.
            SetCrouch(0f);
            transitioning = true;
            prompt = "";
            standPos = transform.position;
            cc.enabled = false;

            var sleep = seat.name == "CabinBed";
            var startPos = transform.position;
            var startYaw = yaw;
            var startPitch = pitch;
            // A bed puts the body 0.92 m along the bed's forward and 0.13 m up; a chair lowers it
            // by the eye-height difference.
            var targetPos = sleep
                ? seat.position + seat.forward * 0.92f + Vector3.up * 0.13f
                : seat.position + Vector3.up * (seatedEyeHeight - eyeHeight);
            var targetYaw = seat.eulerAngles.y;
            var targetPitch = sleep ? -75f : 0f;

            var t = 0f;
            while (t < 1f)
            {
                // Takes 1 s for a bed and 0.6 s for a chair; t may pass 1, but SmoothStep clamps,
                // so the last frame lands exactly on target.
                t += Time.deltaTime / (sleep ? 1.0f : 0.6f);
                var a = Mathf.SmoothStep(0f, 1f, t);
                transform.position = Vector3.Lerp(startPos, targetPos, a);
                transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(startYaw, targetYaw, a), 0f);
                head.localRotation = Quaternion.Euler(Mathf.Lerp(startPitch, targetPitch, a), 0f, 0f);
                lieBlend = sleep ? a : 0f;
                yield return null;
            }

            // Seated state and the statics are committed only after arrival, and seatYawCenter
            // fixes the centre for the yaw clamp.
            yaw = targetYaw;
            pitch = targetPitch;
            seatYawCenter = targetYaw;
            seated = true;
            lying = sleep;
            Lying = sleep;
            CurrentSeat = seat;
            satAt = Time.time;
            transitioning = false;
        }

        private IEnumerator Stand()
        {
            transitioning = true;
            // CurrentSeat and Lying clear at once, while seated stays true until the body is back
            // up.
            CurrentSeat = null;
            Lying = false;
            prompt = "";

            var startPos = transform.position;
            var wasLying = lying;
            var lie0 = lieBlend;
            var pitch0 = pitch;
            // The head's yaw offset from the bed, unwound to zero with the lie blend; wasLying
            // drives the animation because lying is cleared immediately.
            var dyaw = Mathf.DeltaAngle(seatYawCenter, yaw);
            lying = false;

            var t = 0f;
            while (t < 1f)
            {
                t += Time.deltaTime / (wasLying ? 0.8f : 0.5f);
                var a = Mathf.SmoothStep(0f, 1f, t);
                transform.position = Vector3.Lerp(startPos, standPos, a);

                if (wasLying)
                {
                    lieBlend = lie0 * (1f - a);
                    head.localRotation = Quaternion.Euler(Mathf.Lerp(pitch0, 0f, a), dyaw * (1f - a), 0f);
                }

                yield return null;
            }

            if (wasLying)
            {
                // After lying, yaw and pitch reset to the bed's heading and level, matching the
                // head just unwound; from a chair the clamped look is kept.
                yaw = seatYawCenter;
                pitch = 0f;
            }

            lieBlend = 0f;
            // The controller is enabled only once the body is back at standPos.
            cc.enabled = true;
            seated = false;
            transitioning = false;
        }

        /// <summary>
        /// A CabinSeat label wins; a Chair under a station gives the grandparent name minus
        /// Station_, so Station_Helm becomes Helm; CaptainChair gives Captain.
        /// </summary>
        private static string Label(Transform seat)
        {
            var cabinSeat = seat.GetComponent<CabinSeat>();
            if (cabinSeat != null)
            {
                return cabinSeat.label;
            }

            var parent = seat.parent;
            if (parent == null)
            {
                return "seat";
            }

            if (parent.name == "Chair" && parent.parent != null)
            {
                return parent.parent.name.Replace("Station_", "");
            }

            return parent.name == "CaptainChair" ? "Captain" : parent.name;
        }

        // Two orange lines for a crosshair, plus the prompt below it.
        private void OnGUI()
        {
            var cx = Screen.width * 0.5f;
            var cy = Screen.height * 0.5f;

            // Bigger and brighter while the crosshair is hot.
            var len = CrosshairHot ? 12f : 7f;
            var thick = CrosshairHot ? 3f : 2f;
            // GUI.color is saved and restored so later GUI drawing isn't tinted.
            var c = GUI.color;
            GUI.color = CrosshairHot ? new Color(1f, 0.5f, 0.1f, 1f) : new Color(1f, 0.78f, 0.4f, 0.85f);
            // Each bar is twice len long: 24 by 3 pixels when hot, 14 by 2 otherwise.
            GUI.DrawTexture(new Rect(cx - len, cy - thick * 0.5f, len * 2f, thick), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx - thick * 0.5f, cy - len, thick, len * 2f), Texture2D.whiteTexture);
            GUI.color = c;

            if (!string.IsNullOrEmpty(prompt))
            {
                if (promptStyle == null)
                {
                    // Built lazily here because GUI.skin is only usable inside OnGUI.
                    promptStyle = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 24,
                        alignment = TextAnchor.MiddleCenter
                    };

                    promptStyle.normal.textColor = new Color(1f, 0.75f, 0.4f);
                }

                // A full-width band 40 pixels tall, starting at 72% of screen height.
                GUI.Label(
                    new Rect(0f, Screen.height * 0.72f, Screen.width, 40f),
                    prompt,
                    promptStyle);
            }
        }

        private Vector2 MoveInput()
        {
            var kb = Keyboard.current;
            if (kb == null)
            {
                return TouchState.Move;
            }

            var v = new Vector2(
                (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f),
                (kb.wKey.isPressed ? 1f : 0f) - (kb.sKey.isPressed ? 1f : 0f));

            // Any WASD input beats the touch stick; opposite keys cancel to zero, which then falls
            // back to touch.
            return v.sqrMagnitude > 0f ? v : TouchState.Move;
        }

        private Vector2 LookDelta()
        {
            // TouchState.Look is cleared by EndFrame, so touch look adds only one frame's delta.
            var m = Mouse.current != null ? Mouse.current.delta.ReadValue() * 0.1f : Vector2.zero;
            return m + TouchState.Look;
        }

        private bool RunHeld()
        {
            return (Keyboard.current != null && Keyboard.current.leftShiftKey.isPressed) || TouchState.Run;
        }

        private bool CrouchHeld()
        {
            if (TouchState.Crouch)
            {
                return true;
            }

            var kb = Keyboard.current;
            if (kb == null || !kb.leftCtrlKey.isPressed)
            {
                return false;
            }

            // Ctrl-key shortcuts must not crouch the player.
            return !kb.mKey.isPressed && !kb.f1Key.isPressed && !kb.f2Key.isPressed && !kb.f3Key.isPressed &&
                   !kb.f4Key.isPressed && !kb.f5Key.isPressed && !kb.f6Key.isPressed && !kb.f7Key.isPressed &&
                   !kb.f8Key.isPressed && !kb.f9Key.isPressed && !kb.f10Key.isPressed && !kb.f11Key.isPressed &&
                   !kb.f12Key.isPressed;
        }

        private bool JumpPressed()
        {
            // wasPressedThisFrame gives one jump per press; the touch flag is likewise cleared
            // each frame.
            return (Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame) || TouchState.Jump;
        }

        private bool RightHeld()
        {
            return Mouse.current != null && Mouse.current.rightButton.isPressed;
        }

        private bool InteractPressed()
        {
            // A claimed keypress is ignored here, so neither sitting nor standing reacts to it.
            if (InteractClaimed)
            {
                return false;
            }

            return Enterprise.Missions.PadInput.InteractKey;
        }
    }
}
