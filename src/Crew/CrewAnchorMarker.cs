namespace Enterprise.Crew
{
    using UnityEngine;

    // Colour tag for an anchor object.
    // Entirely optional; anchors still work without it.
    public class CrewAnchorMarker : MonoBehaviour
    {
        /// <summary>
        /// Default is an amber tag.
        /// </summary>
        public Color color = new Color(1f, 0.7f, 0.2f, 1f);
    }
}
