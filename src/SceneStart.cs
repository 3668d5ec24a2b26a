using Enterprise.Audio;
using Enterprise.Crew;
using Enterprise.Missions;
using Enterprise.Padd;
using Enterprise.Player;
using Enterprise.Ship;
using UnityEngine;

namespace Enterprise
{
    /// <summary>What the scene held: the ship's systems, the bridge and the player. The bridge is a
    /// ring of wall planks round the centre; the viewscreen is ahead (+Z) and the turbolift behind.</summary>
    public static class SceneStart
    {
        // Wall planks: one every 10 degrees, so the lift door falls between two of them.
        const float WallRadius = 8.8f, WallHeight = 3.2f, WallThick = 0.2f;
        // Perimeter seats sit outside the crew's 5 m walkway, facing their consoles at 6.78 m.
        const float SeatRing = 5.9f, SeatHeight = 0.47f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // ShipManager wakes first and loads the ship the others read.
            new GameObject("Ship", typeof(ShipManager), typeof(ShipController), typeof(EngineeringSystem),
                           typeof(SensorSystem), typeof(ShipDebugKeys));
            new GameObject("SpaceView", typeof(SpaceView), typeof(WarpEffect));
            new GameObject("Missions", typeof(MissionManager), typeof(LogBook), typeof(ShipLogger),
                           typeof(StarbaseDock), typeof(SpeechInput));
            new GameObject("Crew", typeof(CrewManager), typeof(CrewChat), typeof(CrewOrders), typeof(CrewDuties),
                           typeof(CrewBanter), typeof(CrewQuestions), typeof(CrewVoices), typeof(CrewAvatars),
                           typeof(GeminiClient), typeof(StarbaseManager));

            BuildBridge();
            // The anchors are read from the stations and the lift door in Awake.
            new GameObject("CrewAnchors", typeof(CrewAnchors));

            new GameObject("HelmPanel", typeof(HelmPanel));
            new GameObject("EngineeringPanel", typeof(EngineeringPanel));
            new GameObject("SciencePanel", typeof(SciencePanel));
            new GameObject("ShipStatusScreen", typeof(ShipStatusScreen));
            new GameObject("HelmAudio", typeof(HelmAudio));
            new GameObject("PaddHost", typeof(PaddHost));

            // The player's Start moves this camera into its head.
            new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera";
            new GameObject("Player", typeof(PlayerController));
        }

        static void BuildBridge()
        {
            var bridge = new GameObject("Bridge").transform;
            Block("Floor", bridge, new Vector3(0f, -0.1f, 0f), 0f, new Vector3(2f * WallRadius + 0.4f, 0.2f, 2f * WallRadius + 0.4f));
            float plank = 2f * (WallRadius + WallThick * 0.5f) * Mathf.Tan(5f * Mathf.Deg2Rad);
            for (int i = 0; i < 36; i++)
            {
                float a = 5f + i * 10f;
                Block("Wall_" + i, bridge, Dir(a) * WallRadius + Vector3.up * (WallHeight * 0.5f), a,
                      new Vector3(plank, WallHeight, WallThick));
            }

            // Behind the captain, on the wall's inner face, facing out into the lift.
            Node("TurboliftDoor", bridge, Dir(180f) * (WallRadius - WallThick * 0.5f), 180f);
            // A wide screen ahead, about the 2048 x 384 shape of the space camera's picture.
            var screen = GameObject.CreatePrimitive(PrimitiveType.Quad).transform;
            screen.name = "Viewscreen";
            screen.SetParent(bridge, false);
            screen.localPosition = new Vector3(0f, 1.9f, 8f);
            screen.localScale = new Vector3(6.4f, 1.2f, 1f);

            // Helm and ops face the viewscreen inside the rail; the helm console stands in front
            // of its seat, so its PADD lands beside it at about (-1.2, 2.05).
            Station(bridge, "Station_Helm", new Vector3(-2f, 0f, 1.2f), 0f);
            Station(bridge, "Station_Ops", new Vector3(2f, 0f, 1.2f), 0f);
            // The perimeter consoles are placed out from the ring centre through their seats.
            Station(bridge, "Station_Comms", Dir(56f) * SeatRing, 56f);
            Station(bridge, "Station_Science", Dir(104f) * SeatRing, 104f);
            Station(bridge, "Station_Engineering", Dir(276f) * SeatRing, 276f);
            Station(bridge, "Station_Tactical", Dir(304f) * SeatRing, 304f);

            // The PADD rests at (0.55, 0.75, 0.1) in the chair's own space, so the chair is unscaled.
            var captain = Node("CaptainChair", bridge, new Vector3(0f, 0f, -1f), 0f);
            Block("Seat", captain, new Vector3(0f, SeatHeight * 0.5f, 0f), 0f, new Vector3(0.6f, SeatHeight, 0.6f));
            Node("SitPoint", captain, Vector3.up * SeatHeight, 0f);

            Node("PlayerStart", null, new Vector3(0f, 0f, -3f), 0f);
        }

        // Station_X at the ring centre, with its Chair and the SitPoint on the chair facing the console.
        static void Station(Transform bridge, string name, Vector3 seat, float yaw)
        {
            var st = Node(name, bridge, Vector3.zero, 0f);
            var chair = Block("Chair", st, new Vector3(seat.x, SeatHeight * 0.5f, seat.z), yaw, new Vector3(0.5f, SeatHeight, 0.5f));
            Node("SitPoint", chair, new Vector3(0f, 0.5f, 0f), 0f);
        }

        static Transform Block(string name, Transform parent, Vector3 pos, float yaw, Vector3 size)
        {
            var t = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            t.name = name;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            t.localScale = size;
            return t;
        }

        static Transform Node(string name, Transform parent, Vector3 pos, float yaw)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }

        // Bearing in degrees clockwise from +Z, as the consoles and the crew's ring measure it.
        static Vector3 Dir(float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }
    }
}
