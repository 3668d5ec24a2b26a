using UnityEngine;
using Enterprise.Player;

namespace Enterprise.Carry
{
    // The ship's meshes have no colliders of their own, so a dropped item had
    // nothing to land on. Give the meshes that could be a surface a collider:
    // cubes get a box, named shaped parts a mesh collider.
    public static class CarrySurfaces
    {
        // Thinner than this and a fast-falling item can pass straight through.
        const float MinThickness = 0.02f;

        // Below this the prop is light trim - not something you would set anything on.
        const float MinSize = 0.15f;

        /// <summary>
        /// Cubes whose names contain any of these words get no collider, since they are trim or
        /// decals. Matching is case-sensitive and on substrings, so "Toolbar" also matches.
        /// </summary>
        static readonly string[] Skip = { "Glow", "Light", "Strip", "Icon", "Emblem", "Tick",
                                          "Tag", "Btn", "Button", "Bar", "Line", "Outline" };

        // Shaped parts that get a mesh collider copying their exact shape.
        static readonly string[] MeshParts = { "Wedge", "Slab", "Pedestal", "Housing" };

        /// <summary>
        /// Runs once from CarryManager.Start; renderers that already have a collider are left
        /// alone, so running it again adds no duplicates.
        /// </summary>
        public static void Prepare()
        {
            // The player's own capsule should never collide with the new colliders.
            CharacterController player = null;
            // Without a player in the scene the new colliders still get added, just without the
            // ignore.
            PlayerController pc = Object.FindFirstObjectByType<PlayerController>();
            if (pc != null) player = pc.GetComponent<CharacterController>();

            Transform[] all = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
            for (int n = 0; n < all.Length; n++)
            {
                // Only the bridge, the captain's chair and the stations.
                string name = all[n].name;
                // Only these roots and what is under them; everything else in the scene is left
                // without colliders.
                if (name != "Bridge" && name != "CaptainChair" && !name.StartsWith("Station_")) continue;

                // Inactive renderers are skipped and get no collider.
                MeshRenderer[] mrs = all[n].GetComponentsInChildren<MeshRenderer>(false);
                for (int i = 0; i < mrs.Length; i++) AddCollider(mrs[i], player);
            }
        }

        static void AddCollider(MeshRenderer r, CharacterController player)
        {
            // An existing collider of any kind is kept as it is.
            if (r.GetComponent<Collider>() != null) return;
            // Part of a carried item, not of the ship.
            if (r.GetComponentInParent<CarryItem>() != null) return;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;

            // Small trim should never be something you set things down on.
            Vector3 size = r.bounds.size;
            // Example: a 0.1 x 0.1 x 0.12 knob is skipped because its largest side is under 0.15.
            if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) < MinSize) return;

            Collider col;
            // Matched by the mesh asset's name, so only meshes named "Cube" get a box.
            if (mf.sharedMesh.name == "Cube")
            {
                if (Matches(r.name, Skip)) return;
                col = AddBox(r);
            }
            else if (Matches(r.name, MeshParts))
            {
                MeshCollider mc = r.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = mf.sharedMesh;
                col = mc;
            }
            else return;

            // Ignored collisions only apply to the player capsule found at Prepare time.
            if (player != null) Physics.IgnoreCollision(player, col);
        }

        static Collider AddBox(MeshRenderer r)
        {
            BoxCollider bc = r.gameObject.AddComponent<BoxCollider>();

            // In local space: the mesh is a unit cube under a per-part scale. The clamp
            // keeps a very thin slab at least MinThickness thick in the world.
            Vector3 scale = r.transform.lossyScale;
            Vector3 size = Vector3.one;
            for (int a = 0; a < 3; a++)
                size[a] = Mathf.Max(1f, MinThickness / Mathf.Max(Mathf.Abs(scale[a]), 0.0001f));
            bc.size = size;

            // And drop the centre by whatever the clamp added, so the top surface
            // stays where the mesh's is.
            bc.center = new Vector3(0f, -(size.y - 1f) * 0.5f, 0f);
            return bc;
        }

        static bool Matches(string name, string[] words)
        {
            for (int i = 0; i < words.Length; i++) if (name.Contains(words[i])) return true;
            return false;
        }
    }
}
