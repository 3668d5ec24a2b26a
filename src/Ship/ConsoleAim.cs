using UnityEngine;

namespace Enterprise.Ship
{
    /// <summary>
    /// Asks the physics engine, along the player's look ray, whether anything
    /// solid stands between them and the thing they are aiming at. A wall or
    /// a closed door does.
    /// </summary>
    public static class ConsoleAim
    {
        public const float Reach = 2f;

        // Reused every call.
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private static Transform player;

        public static bool Blocked(Ray ray, float distanceToScreen, Camera cam)
        {
            // The ray stops 0.05 short of the screen so the screen's own collider is not hit; a
            // screen within 0.1 counts as unblocked.
            float length = distanceToScreen - 0.05f;
            if (length <= 0.05f) return false;

            // Find the player once. Without this the ray reports the player's
            // own collider as an obstruction: the camera is a child of it and
            // stands inside it.
            if (player == null && cam != null)
            {
                Player.PlayerController p = cam.GetComponentInParent<Player.PlayerController>();
                if (p != null) player = p.transform;
            }

            // RaycastNonAlloc returns hits in no set order and at most 16, so any non-player hit
            // blocks. Triggers never block.
            int count = Physics.RaycastNonAlloc(ray, hits, length, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Transform t = hits[i].collider.transform;
                // Until a PlayerController is found, this check is skipped and the player's
                // collider may count as a blocker.
                if (player != null && t.IsChildOf(player)) continue;
                // Skip the camera's own colliders.
                if (cam != null && t.IsChildOf(cam.transform)) continue;
                return true;
            }
            return false;
        }
    }
}
