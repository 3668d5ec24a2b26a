using UnityEngine;
using Enterprise.Net;

namespace Enterprise.Deck
{
    // Counts frames while the camera is on the deck and prints the average and
    // the lowest rate every ten seconds, with the number of players present.
    public class DeckPerf : MonoBehaviour
    {
        /// <summary>
        /// 1000 fps is the starting lowest rate, so the first real frame always replaces it.
        /// </summary>
        float t, frames, worst = 1000f;
        Camera cam;
        void Update()
        {
            // Only sample while the camera is actually on the deck.
            if (!cam) cam = Camera.main;
            // Leaving the deck or losing the camera drops the partial window, so each report
            // covers only continuous time spent on the deck.
            if (!cam || !CrewDeck.IsOnDeck(cam.transform.position))
            { t = 0; frames = 0; worst = 1000f; return; }
            float dt = Time.unscaledDeltaTime;
            // A zero step would make 1/dt infinite, so such frames are neither counted nor timed.
            if (dt <= 0f) return;
            t += dt;
            frames++;
            // The dips are what the eye reads as dropped frames, not the mean.
            worst = Mathf.Min(worst, 1f / dt);
            if (t < 10f) return;
            // Starts at 1 for the local player; only remote avatars come from the list.
            int players = 1;
            var net = NetAvatars.Instance;
            // Entries that have been destroyed but are still listed are not counted.
            if (net) foreach (RemoteAvatar r in net.All) { if (r) players++; }
            Debug.Log("[Deck] " + Mathf.RoundToInt(frames / t) + " fps average, "
                + Mathf.RoundToInt(worst) + " fps lowest over " + t.ToString("0")
                + " s, " + players + (players == 1 ? " player" : " players"));
            t = 0; frames = 0; worst = 1000f;
        }
    }
}
