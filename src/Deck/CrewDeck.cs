using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    // One crew deck, built at runtime well away from the ship's main scene: a corridor of cabin
    // slots on either side with a lobby at each end.
    public partial class CrewDeck : MonoBehaviour
    {
        /// <summary>
        /// The deck sits 250 m along X so it never overlaps the main scene; IsOnDeck depends on
        /// that gap.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(250f, 0f, 0f);
        public const int Slots = 11;            // cabin slots per side
        public const float Pitch = 3.5f;
        public const float CorridorHalf = 1.8f;
        public const float WallT = 0.2f;        // walls, floor and ceiling slab thickness
        public const float Height = 3.6f;
        public const float LobbyDepth = 6f;
        public const float LobbyHalf = 3.5f;

        public static CrewDeck Instance { get; private set; }

        /// <summary>
        /// 11 slots at 3.5 give a 38.5 m run.
        /// </summary>
        public static float CorridorLength { get { return Slots * Pitch; } }

        public static float SlotZ(int slot) { return (slot + 0.5f) * Pitch; }   // centre of a cabin slot along the run

        // True for a position on this deck, which sits far off along X.
        public static bool IsOnDeck(Vector3 worldPos) { return worldPos.x > Origin.x - 100f; }

        // Where a lift arrival starts on this deck: in the aft lobby just off the floor, facing
        // along the corridor.
        public static void LiftArrival(out Vector3 pos, out float yaw)
        {
            // -4.6 places the arrival inside the aft lobby, which spans -6 to -0.25; the 0.1 lift
            // keeps it off the floor collider.
            pos = Origin + new Vector3(0f, 0.1f, -4.6f);
            yaw = 0f;
        }

        public Transform Root { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            if (Instance != null) return;
            // Build only in scenes that contain the turbolift door, once per load.
            if (GameObject.Find("TurboliftDoor") == null) return;   // only where a turbolift leads here
            new GameObject("CrewDeck").AddComponent<CrewDeck>();
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { Boot(); }

        void Awake()
        {
            Instance = this;
            transform.position = Origin;
            Root = transform;
            Build();
        }

        /// <summary>
        /// Clears the singleton only if it is still this one, so a newer deck is not unset.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        System.Collections.IEnumerator RenderProbes(List<ReflectionProbe> list)
        {
            // Waits two frames so the built geometry and lights exist before the probes render.
            yield return null;
            yield return null;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) list[i].RenderProbe();
        }

        static bool SlotClaimed(int side, int slot) { return CabinList.Claims(side, slot); }
    }
}
