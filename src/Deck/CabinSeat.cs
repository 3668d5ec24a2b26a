/*
 * Creates a chair or bed object under a cabin and adds its transform to
 * PlayerController.ExtraSeats. OnDestroy removes it again, so the list keeps no destroyed seats.
 */
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Net;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    // One berth inside a cabin: a chair for working, or a bed for resting.
    public class CabinSeat : MonoBehaviour
    {
        public string label = "seat";
        [Tooltip("Text before the label in the prompt, for example \"Press E to lie down - \". Empty = the default.")]
        public string verb = "";
        public bool sleep;
        [Tooltip("Lying here, W/A/S/D also gets you up (a medical biobed).")]
        public bool wasdGetsUp;

        public static CabinSeat Create(Transform cabin, Vector3 localPos, float localYaw, string label, bool sleep)
        {
            GameObject go = new GameObject(sleep ? "CabinBed" : "CabinSeat");
            go.transform.SetParent(cabin, false);
            go.transform.localPosition = localPos;
            // Only yaw is applied, so the seat stays upright in the cabin's frame.
            go.transform.localRotation = Quaternion.Euler(0f, localYaw, 0f);
            CabinSeat s = go.AddComponent<CabinSeat>();
            s.label = label;
            s.sleep = sleep;

            // Only seats made through Create are registered; a CabinSeat added any other way is
            // not.
            Enterprise.Player.PlayerController.ExtraSeats.Add(go.transform);
            return s;
        }

        private void OnDestroy()
        {
            Enterprise.Player.PlayerController.ExtraSeats.Remove(transform);
        }
    }
}
