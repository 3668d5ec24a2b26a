/*
 * Adds turbolift cabs to the deck and moves the player between them. It is a single scene object,
 * created after the scene loads when a TurboliftDoor exists. At Start it cuts a doorway into the
 * bridge wall and builds a cab behind it; the public static builders make lobby lifts the same
 * way. Each cab registers an arrival point in a static dictionary that Arrival reads. Every frame
 * Update casts a ray from the main camera to find the aimed LiftButton and, on interact, starts
 * Travel, which fades out, teleports to that arrival and fades back in. OnGUI draws the fade
 * overlay and the prompt.
 */
using System.Collections;
using Enterprise.Missions;
using Enterprise.Net;
using Enterprise.Padd;
using Enterprise.Player;
using Enterprise.Ship;
using UnityEngine;

namespace Enterprise.Deck
{
    /// One destination button on a lift panel; looking at it highlights it.
    public class LiftButton : MonoBehaviour
    {
        /// <summary>
        /// The deck this button sends the player to.
        /// </summary>
        public LiftDest dest;
        /// <summary>
        /// True when the button names the lift it sits in; such a button is drawn as on, never
        /// starts a ride and its prompt reads "You are on" instead.
        /// </summary>
        public bool here;
    }

    /// The turbolift: lift cabs with destination panels. Picking a destination fades the screen
    /// and moves the player to that lift.
    [DefaultExecutionOrder(-90)]
    public class Turbolift : MonoBehaviour
    {
        /// <summary>
        /// Longest ray, in world units, at which a button can still be aimed at.
        /// </summary>
        public const float Reach = 2.4f;
        /// <summary>
        /// Fade durations in seconds of unscaled time, so the fade runs at the same speed whatever
        /// Time.timeScale is.
        /// </summary>
        private const float FadeOut = 0.3f, FadeIn = 0.4f;
        /// <summary>
        /// DoorHalf is half the opening's width (a 1.4 wide opening); wall above DoorHeight is
        /// filled by a lintel.
        /// </summary>
        private const float DoorHalf = 0.7f, DoorHeight = 2.4f;
        /// <summary>
        /// CarHalf is half the cab's inner width, so side walls sit just outside ±CarHalf; it is
        /// also how far in front of the bridge door the fallback arrival lies.
        /// </summary>
        private const float CarHalf = 1.2f, CarDepth = 2.5f, CarHeight = 3f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object, so a
        /// second instance being destroyed cannot clear the live one.
        /// </summary>
        public static Turbolift Instance { get; private set; }
        /// <summary>
        /// Static and reset in OnDestroy, so a ride cut short by destroying the object does not
        /// leave input blocked.
        /// </summary>
        public static bool Travelling { get; private set; }

        /// <summary>
        /// The button aimed at this frame; recomputed at the top of every Update and read by OnGUI
        /// for the prompt.
        /// </summary>
        private LiftButton target;
        private Camera cam;
        private PlayerController pc;
        /// <summary>
        /// Alpha of the black overlay, 0 clear to 1 fully black; only Travel changes it.
        /// </summary>
        private float fade;
        /// <summary>
        /// Built lazily inside OnGUI, because GUI.skin can only be read during OnGUI.
        /// </summary>
        private GUIStyle promptStyle;

        // the arrival point of each registered lift
        private static readonly System.Collections.Generic.Dictionary<LiftDest, Transform> arrivals = new();

        /// <summary>
        /// Runs once at game start, after the first scene has loaded; a lift object is made only if
        /// none exists yet and the scene has a TurboliftDoor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Instance != null) return;
            if (GameObject.Find("TurboliftDoor") == null) return;
            new GameObject("Turbolift").AddComponent<Turbolift>();
        }

        /// <summary>
        /// The DefaultExecutionOrder of -90 runs this script's Update before scripts at the default
        /// order of 0, so flags it sets are already set when their Update runs in the same frame.
        /// </summary>
        private void Awake() => Instance = this;
        private void Start() => BuildBridgeLift();

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Travelling = false;
        }

        private void Update()
        {
            // Aim and highlight are cleared first, so every early return below leaves no button
            // aimed at.
            target = null;
            DeckPanel.SetAimed(0, null);
            if (Travelling) return;
            // Looked up lazily and retried each frame until both exist.
            if (cam == null) cam = Camera.main;
            if (pc == null) pc = ShipLink.Player();
            if (cam == null || pc == null) return;

            var host = PaddHost.Instance;
            bool padBusy = host != null && host.IsBusy;
            // No aiming while seated, typing in chat, while the player controller is off (as
            // during a ride) or while the pad is busy.
            if (PlayerController.CurrentSeat != null || NetChat.IsTyping || !pc.enabled || padBusy) return;

            // one ray towards the middle of the screen, and take the nearest button on it
            target = AimedButton();
            if (target == null) return;
            // Only set when a button is actually aimed at.
            PlayerController.InteractClaimed = true;
            // The crosshair lights only for buttons that lead somewhere else.
            PlayerController.CrosshairHot = !target.here;
            DeckPanel.SetAimed(0, target.gameObject);

            // The coroutine sets Travelling before its first yield, so the next frame's Update
            // returns early and a second press cannot start a second ride.
            if (!target.here && (PadInput.InteractKey || PadInput.ClickDown))
                StartCoroutine(Travel(target.dest));
        }

        private LiftButton AimedButton()
        {
            // All layers, triggers ignored; RaycastAll gives hits in no set order, hence the sort.
            var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, Reach, ~0,
                QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                // Colliders belonging to a character controller, such as the player's own body,
                // are passed over.
                if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                if (h.collider.transform.IsChildOf(cam.transform)) continue;
                // The nearest remaining collider decides: if it carries no LiftButton the result
                // is null, so a wall in front of a panel blocks it.
                return h.collider.GetComponent<LiftButton>();
            }
            return null;
        }

        private IEnumerator Travel(LiftDest dest)
        {
            Travelling = true;
            // The controller's own state is remembered and restored at the end, rather than forced
            // back on.
            bool wasEnabled = pc.enabled;
            pc.enabled = false;

            float t = 0f;
            while (t < FadeOut) { fade = Mathf.Clamp01(t / FadeOut); yield return null;
                                  t += Time.unscaledDeltaTime; }
            // Set to fully black before the teleport, because the loop exits with fade below 1.
            fade = 1f;
            Arrival(dest, out var pos, out var yaw);
            pc.Teleport(pos, yaw);
            // Two frames pass at full black so the player is standing at the new spot before
            // anything is shown.
            yield return null;
            yield return null;  // land there before the fade opens
            t = 0f;
            while (t < FadeIn) { fade = 1f - Mathf.Clamp01(t / FadeIn); yield return null;
                                 t += Time.unscaledDeltaTime; }
            fade = 0f;
            // Input is handed back only after the screen is clear.
            pc.enabled = wasEnabled;
            Travelling = false;
        }

        // where a ride to the given destination ends, and which way the player then faces
        public static void Arrival(LiftDest dest, out Vector3 pos, out float yaw)
        {
            // a registered lift's own arrival point
            if (arrivals.TryGetValue(dest, out var t) && t != null)
            { pos = t.position; yaw = t.eulerAngles.y; return; }
            // otherwise the room says where its lift is
            if (dest == LiftDest.CrewDeck)
            { CrewDeck.LiftArrival(out pos, out yaw); return; }
            // Unregistered rooms supply their own arrival points through these calls.
            if (dest == LiftDest.Sickbay)
            { Sickbay.LiftArrival(out pos, out yaw); return; }
            // Last fallback: just in front of the bridge's TurboliftDoor marker.
            var door = GameObject.Find("TurboliftDoor");
            if (door == null)
            {
                // With no door either, the player goes to PlayerStart, or to the origin facing yaw
                // 0.
                var s = GameObject.Find("PlayerStart");
                pos = s != null ? s.transform.position : Vector3.zero;
                yaw = s != null ? s.transform.eulerAngles.y : 0f;
                return;
            }
            // The door's backward direction, flattened to the ground; for a door facing +Z, out2
            // is (0,0,-1), so the player lands 1.2 behind the door and faces atan2(0,-1) = 180
            // degrees, away from it.
            var out2 = -door.transform.forward;
            out2.y = 0;
            out2.Normalize();
            pos = door.transform.position + out2 * CarHalf;
            // 0.1 above the door's pivot height.
            pos.y = door.transform.position.y + 0.1f;
            yaw = Mathf.Atan2(out2.x, out2.z) * Mathf.Rad2Deg;
        }

        private void OnGUI()
        {
            // The overlay is skipped once fade is practically zero.
            if (fade > 0.001f)
            {
                var c = GUI.color;
                // A very low GUI.depth draws this over OnGUI output from scripts with a higher
                // depth.
                GUI.depth = -1000;
                GUI.color = new Color(0, 0, 0, fade);
                // A white texture tinted by GUI.color gives full-screen black at alpha fade; the
                // previous color is restored below.
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = c;
            }
            // The prompt shows only while a button is aimed at and no ride is running.
            if (target == null || Travelling) return;
            if (promptStyle == null)
            {
                promptStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
                promptStyle.normal.textColor = new Color(1f, 0.75f, 0.4f);
            }
            string name = PlaceName(target.dest);
            string text = target.here ? "You are on " + name : "Press E - turbolift to " + name;
            // A 40 pixel, full-width strip at 72 percent of the screen height.
            GUI.Label(new Rect(0, Screen.height * 0.72f, Screen.width, 40), text, promptStyle);
        }

        /// <summary>
        /// Any destination other than CrewDeck or Bridge gets the mess hall and sickbay name.
        /// </summary>
        public static string PlaceName(LiftDest d)
            => d == LiftDest.CrewDeck ? "the Crew Deck" : d == LiftDest.Bridge ? "the Bridge" : "the Mess Hall & Sickbay";

        public static string PlaceCaps(LiftDest d)
            => d == LiftDest.CrewDeck ? "CREW DECK" : d == LiftDest.Bridge ? "BRIDGE" : "MESS HALL & SICKBAY";

        /// <summary>
        /// The long sickbay name is split over two lines to fit on a button.
        /// </summary>
        private static string PlaceButton(LiftDest d) { return d == LiftDest.Sickbay ? "MESS HALL\n& SICKBAY" : PlaceCaps(d); }

        /// A lift in a lobby wall: the wall with its opening, the lobby panels, and the cab behind it.
        public static Transform BuildLift(Transform parent, string name, Vector3 wallPos, float yaw,
                                          float lobbyHalfWidth, float height, bool register)
            => BuildLift(parent, name, wallPos, yaw, lobbyHalfWidth, height, register, LiftDest.CrewDeck);

        /// <summary>
        /// The same lift with a chosen destination for here; the shorter overload above passes
        /// CrewDeck.
        /// </summary>
        public static Transform BuildLift(Transform parent, string name, Vector3 wallPos, float yaw,
                                          float lobbyHalfWidth, float height, bool register, LiftDest here)
        {
            // Everything below is placed in this node's local space, with the wall plane at z 0 to
            // 0.2 and the cab towards +Z.
            var node = DeckKit.Node(name, parent, wallPos, yaw);
            var cream = LookKit.Cream;

            // the wall the lift is in, with the opening that gets the doors
            float doorHalf = DoorHalf, h = height;
            // Width of the wall on each side of the opening; with lobbyHalfWidth 4 each piece is
            // 3.3 wide, centred at ±2.35, spanning 0.7 to 4.
            float piece = lobbyHalfWidth - doorHalf;
            foreach (float s in new[] { -1f, 1f })
            {
                DeckKit.Box("WallPiece", node, new Vector3(s * (doorHalf + piece * 0.5f), h * 0.5f, 0.1f),
                    new Vector3(piece, h, 0.2f), cream, true);
            }
            // Fills above the opening; with height 3.5 the lintel is 1.1 tall, centred at 2.95.
            DeckKit.Box("Lintel", node, new Vector3(0, (DoorHeight + h) * 0.5f, 0.1f),
                new Vector3(2f * doorHalf, h - DoorHeight, 0.2f), cream, true);

            // Lobby door units, panels and screen are drawn into one batch, then built under node
            // as LobbyWall.
            var b = new Batch();
            foreach (float s in new[] { -1f, 1f })
            {
                using (b.Frame(new Vector3(s * 1.8f, 0, 0), 0f))
                {
                    DoorLook.Unit(b, 1.5f, 0.5f, true);
                }

                // the panels on the lobby wall
                CorridorBuilder.RaisedPanel(b, s * 1.8f, 1.65f, 1.5f, 0.9f, 0.18f);
                CorridorBuilder.DrawerPanel(b, s * 3.0f, 0.20f, 0.8f, 1.75f);
            }
            CorridorBuilder.SmallScreen(b, 0f + 1.05f, 1.25f);
            b.Build(node, "LobbyWall");

            // wallT 0.2 matches the back face of the 0.2 thick wall pieces.
            BuildDoorAndCar(node, 0.2f, here, register, 0.05f, true);
            return node;
        }

        // ------------------------------- the turbolift on the bridge ------------------------------

        /// Cuts a doorway into the bridge wall at the TurboliftDoor and puts a lift behind it.
        private static void BuildBridgeLift()
        {
            // Both the door marker and the Bridge object are needed.
            var door = GameObject.Find("TurboliftDoor");
            var bridge = GameObject.Find("Bridge");
            if (door == null || bridge == null) return;
            // A LiftBridge already present means the doorway has been cut, so it is not built
            // twice.
            if (GameObject.Find("LiftBridge") != null) return;

            var c = bridge.transform.position;
            var toDoor = door.transform.position - c;
            // Bearing from the bridge centre to the door, with 0 degrees along +Z and 90 along +X.
            float yaw = Mathf.Atan2(toDoor.x, toDoor.z) * Mathf.Rad2Deg;

            // the two wall planks either side of the door get a doorway cut in them
            var planks = new System.Collections.Generic.List<Transform>();
            // Only direct children of Bridge named Wall_ whose bearing lies within 7 degrees of
            // the door's are taken.
            foreach (Transform plank in bridge.transform)
            {
                if (!plank.name.StartsWith("Wall_")) continue;
                var d = plank.position - c;
                if (Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, yaw)) < 7f)
                    planks.Add(plank);
            }
            // The cut assumes exactly one plank on each side of the door; any other count leaves
            // the bridge without lift doors.
            if (planks.Count != 2)
            {
                Debug.LogWarning($"[Deck] Bridge wall around the TurboliftDoor not found ({planks.Count} segments): no lift doors on the bridge.");
                return;
            }

            float plankThick = planks[0].localScale.z;
            float radius = 5f;
            // The horizontal distance to the plank's centre, less half its thickness, divided by
            // cos 5 degrees; a plank 8 out and 0.2 thick gives (8 - 0.1) / 0.9962 ≈ 7.93.
            float centreAlong = (new Vector2(planks[0].position.x - c.x, planks[0].position.z - c.z).magnitude
                                 - plankThick * 0.5f) / Mathf.Cos(radius * Mathf.Deg2Rad);

            var frame = new GameObject("LiftBridge").transform;
            // Frame sits at the bridge centre at door height; the Anchor is pushed out along the
            // door's bearing and turned so its +Z points away from the centre, putting the cab
            // outside the bridge.
            frame.position = new Vector3(c.x, door.transform.position.y, c.z);
            Vector3 outwards = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
            var doors = new GameObject("Anchor").transform;
            doors.SetParent(frame, false);
            doors.position = frame.position + outwards * centreAlong;
            doors.rotation = Quaternion.Euler(0, yaw, 0);

            foreach (var plank in planks)
            {
                var r = plank.GetComponent<Renderer>();
                // The plank's own material is reused so the cut pieces match; cream only if it has
                // no renderer.
                var wallMat = r != null ? r.sharedMaterial : DeckKit.Mat(DeckKit.Cream, 0.4f);
                float plankHalf = plank.localScale.x * 0.5f;
                float pA = Mathf.Atan2(plank.position.x - c.x, plank.position.z - c.z) * Mathf.Rad2Deg;
                // +1 when the plank's bearing is greater than the door's, -1 otherwise; it mirrors
                // the pieces so the gap always faces the door.
                float side = Mathf.DeltaAngle(yaw, pA) > 0 ? 1f : -1f;

                var frag = new GameObject("WallCut").transform;
                frag.SetParent(frame, false);
                frag.SetPositionAndRotation(new Vector3(plank.position.x, frame.position.y, plank.position.z), plank.rotation);
                float height = plank.localScale.y;
                // The plank keeps all but the DoorHalf nearest the door, so the two planks leave a
                // 1.4 opening; a 2 wide plank keeps 1.3, centred 0.35 out on its far side.
                float outer = 2f * plankHalf - DoorHalf;
                DeckKit.Box("Wall", frag, new Vector3(side * (plankHalf - outer * 0.5f), height * 0.5f, 0),
                    new Vector3(outer, height, plankThick), wallMat, true);
                // The 0.7 wide lintel covers the removed strip from DoorHeight up, at 0.65 towards
                // the door.
                DeckKit.Box("Lintel", frag, new Vector3(side * (-plankHalf + 0.35f), (DoorHeight + height) * 0.5f, 0),
                    new Vector3(0.7f, height - DoorHeight, plankThick), wallMat, true);

                // the old plank is hidden and no longer collides
                if (r != null) r.enabled = false;
                // Its collider is turned off too, or the player could not walk through the new
                // opening.
                var col = plank.GetComponent<Collider>();
                if (col != null) col.enabled = false;
            }

            // the old door marker is hidden as well
            foreach (var r in door.GetComponentsInChildren<Renderer>()) r.enabled = false;

            // The plank's thickness is passed as wallT so the cab starts behind the bridge wall.
            BuildDoorAndCar(doors, plankThick, LiftDest.Bridge, true, 0.1f, true);
            Debug.Log($"[Deck] Bridge turbolift: doorway cut into the wall at {yaw:0} degrees.");
        }

        /// The lift doors and, unless withCar is false, the cab behind them along +Z with its
        /// display, destination panel, light and arrival point.
        /// floorStart: where the cab floor begins.
        public static void BuildDoorAndCar(Transform parent, float wallT, LiftDest here, bool register,
                                           float floorStart, bool redDoor, bool withCar = true)
        {
            var cream = DeckKit.Mat(DeckKit.Cream, 0.35f);
            var dado = DeckKit.Mat(DeckKit.Dado, 0.5f);
            var deckFloor = DeckKit.Mat(new Color(0.12f, 0.13f, 0.16f), 0.6f);
            var inlay = DeckKit.Mat(new Color(0.22f, 0.24f, 0.29f), 0.7f);
            var ceiling = DeckKit.Mat(DeckKit.Grey, 0.6f, 0.4f);
            var chrome = DeckKit.Mat(new Color(0.7f, 0.7f, 0.74f), 0.85f, 0.9f);
            DeckKit.Mat(DeckKit.Dark, 0.95f);
            var teal = DeckKit.Glow(DeckKit.Teal);
            var orange = DeckKit.Glow(DeckKit.Orange);
            var yellow = DeckKit.Glow(DeckKit.Amber);
            var warm = DeckKit.Glow(DeckKit.Warm);

            // Every lift other than the bridge one uses the standard doorway surround and door
            // leaves; the bridge gets its own posts, header and leaves.
            bool lobby = here != LiftDest.Bridge;
            if (lobby)
            {
                // the standard doorway surround
                var frame = new Batch();
                DoorLook.Surround(frame, DoorHalf, DoorHeight, 0.4f, 0.07f, 0.18f);
                frame.Build(parent, "DoorFrame");
            }
            else
            {
                // === the doorway: two posts, a header, and lights on them ===
                foreach (float s in new[] { -1f, 1f })
                {
                    DeckKit.Box("Post", parent, new Vector3(s * 0.77f, 1.27f, -0.04f),
                        new Vector3(0.14f, 2.54f, 0.1f), ceiling);
                    DeckKit.Box("PostLight", parent, new Vector3(s * 0.69f, 1.2f, -0.085f),
                        new Vector3(0.025f, 2.3f, 0.02f), warm);
                }
                DeckKit.Box("Header", parent, new Vector3(0f, 2.47f, -0.04f),
                    new Vector3(1.68f, 0.14f, 0.1f), ceiling);
                DeckKit.Box("TopLight", parent, new Vector3(0f, 2.47f, -0.095f),
                    new Vector3(0.6f, 0.04f, 0.02f), yellow);
            }

            // The leaves sit 0.1 into the opening, inside the wall's depth.
            var doors = DeckKit.Node("Doors", parent, new Vector3(0, 0, 0.1f));
            var leaves = new Transform[2];
            // The same signs mark each leaf's side for LiftDoor.
            float[] sign = { -1, 1 };
            if (lobby)
            {
                leaves = DoorLook.Leaves(doors, DoorHalf, DoorHeight, true);
            }
            else
            {
                // closed lift car doors with a dark edge and an inset window
                var metal = redDoor
                    ? DeckKit.Glow(new Color(0.55f, 0.08f, 0.05f))
                    : DeckKit.Mat(new Color(0.42f, 0.46f, 0.53f), 0.65f, 0.35f);
                var insetMat = redDoor
                    ? DeckKit.Glow(new Color(0.34f, 0.04f, 0.03f))
                    : DeckKit.Mat(new Color(0.3f, 0.34f, 0.41f), 0.7f, 0.3f);
                for (int i = 0; i < 2; i++)
                {
                    // Each leaf is centred DoorHalf/2 out, so the closed 0.7 wide leaves meet at x
                    // 0 and fill ±0.7; centred at 1.2 and 2.4 tall, they span 0 to DoorHeight.
                    var leaf = DeckKit.Node("Leaf", doors, new Vector3(sign[i] * DoorHalf * 0.5f, 1.2f, 0), 0f);
                    DeckKit.Box("Body", leaf, Vector3.zero, new Vector3(DoorHalf, DoorHeight, 0.05f), metal, true);
                    DeckKit.Box("Edge", leaf, new Vector3(-sign[i] * 0.32f, 0, -0.03f),
                        new Vector3(0.04f, 2.2f, 0.015f), warm);
                    DeckKit.Box("Inset", leaf, new Vector3(sign[i] * 0.03f, 0.1f, -0.03f),
                        new Vector3(0.5f, 1.5f, 0.015f), insetMat);
                    leaves[i] = leaf;
                }
            }

            var door = doors.gameObject.AddComponent<LiftDoor>();
            door.leaves = leaves;
            door.side = sign;
            // Matches the leaves' centre height.
            door.centerHeight = 1.2f;

            // withCar false leaves just the doors, with no cab and no arrival point.
            if (!withCar) return;

            // For a lobby lift (wallT 0.2, floorStart 0.05): backZ 0.25, frontZ 2.75, and floor
            // and ceiling run from 0.05 to 2.85, so lining is 2.8 and zMid 1.45.
            float backZ = wallT + 0.05f, frontZ = backZ + CarDepth, lining = frontZ + 0.1f - floorStart;
            var car = DeckKit.Node("Car", parent, Vector3.zero);
            float zMid = (floorStart + frontZ + 0.1f) * 0.5f;

            DeckKit.Box("Floor", car, new Vector3(0, -0.045f, zMid), new Vector3(2.6f, 0.1f, lining), deckFloor, true);
            // backZ + 1.25 is the middle of the 2.5 deep cab; inlay, ceiling light, point light
            // and side trims are all centred there.
            DeckKit.Box("Inlay", car, new Vector3(0, 0.008f, backZ + 1.25f), new Vector3(1.7f, 0.006f, 1.7f), inlay);
            foreach (float sx in new[] { -1f, 1f })
            {
                DeckKit.Box("InlayLine", car, new Vector3(sx * 0.85f, 0.012f, backZ + 1.25f),
                    new Vector3(0.025f, 0.006f, 1.7f), teal);
                DeckKit.Box("InlayLine", car, new Vector3(0, 0.012f, backZ + 1.25f + sx * 0.85f),
                    new Vector3(1.7f, 0.006f, 0.025f), teal);
            }

            DeckKit.Box("Ceiling", car, new Vector3(0, 3.05f, zMid), new Vector3(2.6f, 0.1f, lining), DeckKit.Mat(DeckKit.Ceiling, 0.3f), true);
            DeckKit.Box("CeilingLight", car, new Vector3(0, 2.98f, backZ + 1.25f), new Vector3(1.5f, 0.03f, 1.5f), warm);
            DeckKit.Box("CeilingRing", car, new Vector3(0, 2.985f, backZ + 1.25f), new Vector3(1.65f, 0.02f, 1.65f), orange);

            foreach (float sx in new[] { -1f, 1f })
            {
                DeckKit.Box("SideWall", car, new Vector3(sx * (CarHalf + 0.05f), 1.55f, lining * 0.5f + floorStart),
                    new Vector3(0.1f, 3.1f, lining), cream, true);
                float wz = backZ + 1.25f;
                DeckKit.Box("SideDado", car, new Vector3(sx * (CarHalf - 0.01f), 0.45f, wz),
                    new Vector3(0.03f, 0.9f, CarDepth), dado);
                DeckKit.Box("SideTeal", car, new Vector3(sx * (CarHalf - 0.0120f), 0.93f, wz),
                    new Vector3(0.025f, 0.035f, CarDepth), teal);
                DeckKit.Box("SideOrange", car, new Vector3(sx * (CarHalf - 0.0120f), 2.7f, wz),
                    new Vector3(0.025f, 0.05f, CarDepth), orange);
                // The handrail is only on the -X wall; the destination panel is on the +X wall.
                if (sx < 0f) DeckKit.Box("Rail", car, new Vector3(sx * (CarHalf - 0.1f), 1f, wz),
                    new Vector3(0.04f, 0.04f, 2f), chrome);
                // Posts at wz ± 1, the two ends of the 2 long rail.
                if (sx < 0f) foreach (float z in new[] { -1f, 1f })
                    DeckKit.Box("RailPost", car, new Vector3(sx * (CarHalf - 0.0550f), 1f, wz + z * 2f * 0.5f),
                        new Vector3(0.1f, 0.03f, 0.03f), chrome);
            }
            // 0.1 thick, so it runs from frontZ to frontZ + 0.1, where the floor lining ends.
            DeckKit.Box("BackWall", car, new Vector3(0, 1.55f, frontZ + 0.05f),
                new Vector3(2.6f, 3.1f, 0.1f), cream, true);
            DeckKit.Box("BackDado", car, new Vector3(0, 0.45f, frontZ - 0.01f),
                new Vector3(2.4f, 0.9f, 0.03f), dado);
            DeckKit.Box("BackTeal", car, new Vector3(0, 0.93f, frontZ - 0.0120f),
                new Vector3(2.4f, 0.035f, 0.025f), teal);
            DeckKit.Box("BackOrange", car, new Vector3(0, 2.7f, frontZ - 0.0120f),
                new Vector3(2.4f, 0.05f, 0.025f), orange);

            foreach (float s in new[] { -1f, 1f })
            {
                // Fills between the opening edge and the cab side: 0.5 wide, centred at ±0.95.
                DeckKit.Box("FrontLining", car, new Vector3(s * (DoorHalf + CarHalf) * 0.5f, 1.5f, backZ - 0.1f),
                    new Vector3(CarHalf - DoorHalf, 3f, 0.2f), cream, true);
            }
            // Closes the cab front above the opening, from 2.4 to 3.0.
            DeckKit.Box("FrontLintel", car, new Vector3(0, 2.7f, backZ - 0.1f),
                new Vector3(2f * DoorHalf, 0.6f, 0.2f), cream, true);

            foreach (float s in new[] { -1f, 1f })
            {
                DeckKit.Box("JambLight", car, new Vector3(s * (DoorHalf + 0.05f), 1.2f, backZ - 0.005f),
                    new Vector3(0.03f, 2.2f, 0.015f), yellow);
            }

            // === location display on the back wall, destination panel on the side: Bridge / Crew Deck / Mess Hall ===
            {
                // Bridge is TL-1 and Sickbay TL-4; any other lift is TL-2 when registered and TL-3
                // when not.
                string hereCode = here == LiftDest.Bridge ? "TL-1" : here == LiftDest.Sickbay ? "TL-4" : register ? "TL-2" : "TL-3";
                var panel = DeckPanel.Create(car, "Display", new Vector3(0, 1.9f, frontZ), 0f, 1.3f,
                    hereCode, "TURBOLIFT", "LOCATION");
                // Smaller text for the longer sickbay name.
                panel.AddText(PlaceCaps(here),
                    here == LiftDest.Sickbay ? 100 : 150, SnwStyle.Data, TextAnchor.MiddleCenter,
                    new Vector2(0f, -10f), new Vector2(1500f, 300f));
                // The panel faces into the cab from the +X side wall, turned 90 degrees.
                MakeLiftPanel(car, new Vector3(CarHalf, 1.4f, backZ + 0.9f), 90f, here, hereCode);
            }

            DeckKit.PointLight(car, new Vector3(0, 2.6f, backZ + 1.25f), 4.5f, 2f, new Color(1f, 0.95f, 0.88f));

            // where a ride to this lift ends
            var arrive = DeckKit.Node("Arrival", parent, new Vector3(0, 0.1f, backZ + CarHalf), 180f);
            // Only registered lifts become ride targets; a later registration for the same
            // destination replaces the earlier one. The arrival sits inside the cab and faces back
            // towards the doors.
            if (register) arrivals[here] = arrive;
        }

        /// One lift's control panel. Three destinations, same order everywhere, the one you are in is shown as on.
        public static DeckPanel MakeLiftPanel(Transform parent, Vector3 localPos, float yaw,
                                              LiftDest hereDest, string code)
        {
            var panel = DeckPanel.Create(parent, "LiftPanel", localPos, yaw, 0.8f, code, "TURBOLIFT", "SELECT DECK");
            // Fixed order, so every panel shows Bridge, Crew Deck, Mess Hall left to right.
            var dests = new[] { LiftDest.Bridge, LiftDest.CrewDeck, LiftDest.Sickbay };
            for (int i = 0; i < dests.Length; i++)
            {
                var d = dests[i];
                bool here = d == hereDest;
                // Buttons at x -520, 0 and 520; the look callback uses the here captured for this
                // button, so only the current deck shows as on.
                var b = panel.AddButton(PlaceButton(d), new Vector2((i - 1) * 520f, -5f),
                    new Vector2(500f, 300f), 56, () => here ? PanelLook.On : PanelLook.Idle);
                // AimedButton reads LiftButton from the hit collider's own GameObject, so it goes
                // on the button's hit object rather than the panel.
                var lift = b.hit.AddComponent<LiftButton>();
                lift.dest = d;
                lift.here = here;
            }
            return panel;
        }
    }
}
