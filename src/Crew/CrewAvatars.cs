/*
 * Keeps one deck figure per on-duty crew member, keyed by crew id, and moves it as CrewManager
 * reports people taking, leaving or dying at stations. Update hooks the manager and chat events
 * lazily, once both CrewManager and a CrewAnchors object exist, and then spawns figures instantly
 * for everyone already seated. After that the events drive spawning, leaving, collapsing and
 * talking. A 1.5 second sweep re-spawns any occupant without a live figure, and finished figures
 * are pruned every frame. Figures are built from division prefabs or a placeholder HumanFigure,
 * get a name label, and sit under a shared CrewFigures root.
 */
using UnityEngine;
using System.Collections.Generic;
using Enterprise.Net;
using Enterprise.Player;

namespace Enterprise.Crew
{
    /// <summary>
    /// Crew figures on deck. Follows CrewManager: when a person takes a station the
    /// figure walks there and sits; leaving or going off shift walks away and goes
    /// quietly; dying drops them where they stand. Nothing is scripted. The person
    /// decides whether to move, CrewManager decides post, this makes it real.
    /// </summary>
    public class CrewAvatars : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened instance wins.
        /// </summary>
        public static CrewAvatars Instance { get; private set; }

        /// <summary>Drop your model assets here, one or many, per division.
        /// Leave them empty to use placeholder figures instead.</summary>
        [Header("Your models (optional). Leave empty for placeholders.")]
        public GameObject[] commandPrefabs;
        public GameObject[] operationsPrefabs;
        public GameObject[] sciencePrefabs;
        [Tooltip("Used for any division that has no prefabs of its own.")]
        public GameObject[] anyPrefabs;

        /// <summary>
        /// Applied as a uniform local scale to instantiated prefabs only; placeholder figures
        /// ignore this and prefabEulerOffset.
        /// </summary>
        public float prefabScale = 1f;
        public Vector3 prefabEulerOffset = Vector3.zero;

        /// <summary>
        /// Checked in OnOccupant, EnsureAvatars and Spawn, so while false no new figures are
        /// created and occupant changes are ignored.
        /// </summary>
        [Header("Display")]
        public bool avatarsEnabled = true;
        public bool showNames = true;

        /// <summary>
        /// Entries may point at destroyed or departing figures until the prune at the end of Update
        /// removes them.
        /// </summary>
        readonly Dictionary<string, CrewAvatar> avatars = new Dictionary<string, CrewAvatar>();
        /// <summary>
        /// Stations already warned about having no seat, so each missing seat is logged once for
        /// the life of this component.
        /// </summary>
        readonly HashSet<CrewStation> warned = new HashSet<CrewStation>();
        /// <summary>
        /// Loaded in Start; if it stays null, labels keep TextMesh's default font.
        /// </summary>
        Font labelFont;
        /// <summary>
        /// Occupant changes within 3 seconds of Start snap into place instead of walking.
        /// </summary>
        float startTime;
        /// <summary>
        /// A "sync-instant" change pushes this one second ahead, so the burst of changes that
        /// follows also snaps.
        /// </summary>
        float instantUntil;
        Transform figuresRoot;   // own parent so avatars don't appear in the SimWorld deck tree
        /// <summary>
        /// Picked by modelSeed modulo its six entries, so a person keeps the same hair on every
        /// respawn.
        /// </summary>
        static readonly Color[] Hair = new Color[]
        {
            new Color(0.08f, 0.07f, 0.06f), new Color(0.25f, 0.15f, 0.08f),
            new Color(0.55f, 0.38f, 0.2f), new Color(0.7f, 0.6f, 0.4f),
            new Color(0.35f, 0.33f, 0.32f), new Color(0.4f, 0.12f, 0.08f)
        };

        /// <summary>
        /// Publishing TryGetPosition lets CrewHearing locate speakers without a direct reference to
        /// this class.
        /// </summary>
        void Awake()
        {
            Instance = this;
            CrewHearing.FindPosition = TryGetPosition;
        }

        void Start()
        {
            startTime = Time.time;
            labelFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        void OnDestroy()
        {
            // Cleared only if it still points here, so a hook installed by another component is
            // left alone.
            if (CrewHearing.FindPosition == TryGetPosition) CrewHearing.FindPosition = null;
            if (hooked && CrewManager.Instance != null)
            {
                CrewManager.Instance.OccupantChanged -= OnOccupant;
                CrewManager.Instance.CrewDied -= OnDied;
                CrewManager.Instance.RosterChanged -= OnRoster;
            }
            if (hooked && CrewChat.Instance != null) CrewChat.Instance.LineSpoken -= OnLine;
            // Destroying the shared root takes every figure with it.
            if (figuresRoot != null) Destroy(figuresRoot.gameObject);
        }

        /// <summary>
        /// Set by OnRoster and consumed on the next Update, so several roster changes in one frame
        /// cause a single refresh pass.
        /// </summary>
        bool labelsDirty;
        bool hooked;
        CrewAnchors anchors;

        // A person on duty is supposed to have a figure. If one is missing (spawned
        // before the player finished building, a model came and went, a scene load)
        // put it back rather than leave an empty chair.
        float ensureTimer;

        void Update()
        {
            // Hooking waits for CrewManager; until it appears, nothing below runs, including the
            // ensure sweep.
            if (!hooked)
            {
                var m = CrewManager.Instance;
                if (m == null) return;
                if (anchors == null)
                    anchors = CrewAnchors.Instance != null ? CrewAnchors.Instance : FindFirstObjectByType<CrewAnchors>();
                if (anchors == null)
                {
                    // Nothing to stand on yet. Say it plainly and stop, rather than
                    // silently never appearing. The setup is one menu item.
                    Debug.LogWarning("[Crew avatars] No CrewAnchors object in the scene. Run Enterprise > Setup Crew Presence.");
                    // Disabling stops Update, so hooking is not retried unless the component is
                    // enabled again.
                    enabled = false;
                    return;
                }
                m.OccupantChanged += OnOccupant;
                m.CrewDied += OnDied;
                m.RosterChanged += OnRoster;
                if (CrewChat.Instance != null) CrewChat.Instance.LineSpoken += OnLine;
                hooked = true;
                foreach (CrewStation s in System.Enum.GetValues(typeof(CrewStation)))
                {
                    var c = m.GetOccupant(s);
                    if (c != null) Spawn(c, s, instant: true);
                }
            }

            // Only figures whose crew member is still at the same station get refreshed; the
            // others are about to leave or be rebuilt.
            if (labelsDirty)
            {
                labelsDirty = false;
                var m = CrewManager.Instance;
                foreach (var kv in avatars)
                {
                    if (kv.Value == null || kv.Value.IsGone) continue;
                    var c = m.ById(kv.Key);
                    if (c != null && c.station == kv.Value.station) kv.Value.Refresh(c);
                }
            }

            // ensureTimer starts at zero, so the first sweep runs on the same frame hooking
            // succeeds.
            ensureTimer -= Time.deltaTime;
            if (ensureTimer <= 0f)
            {
                ensureTimer = 1.5f;
                EnsureAvatars();
            }

            // Ids are collected first because removing from the dictionary while enumerating it
            // would throw.
            if (avatars.Count > 0)
            {
                List<string> gone = null;
                foreach (var kv in avatars)
                    if (kv.Value == null || kv.Value.IsGone)
                    {
                        if (gone == null) gone = new List<string>();
                        gone.Add(kv.Key);
                    }
                if (gone != null) foreach (var id in gone) avatars.Remove(id);
            }
        }

        /// <summary>
        /// Skips anyone with a live, non-departing figure and anyone whose station has no seat; the
        /// rest are spawned instantly rather than walked in.
        /// </summary>
        void EnsureAvatars()
        {
            var m = CrewManager.Instance;
            if (m == null || !avatarsEnabled || anchors == null) return;
            foreach (CrewStation s in System.Enum.GetValues(typeof(CrewStation)))
            {
                var c = m.GetOccupant(s);
                if (c == null) continue;
                CrewAvatar live;
                bool present = avatars.TryGetValue(c.id, out live) && live != null && !live.IsGone;
                if (present) continue;
                if (anchors.Station(s) == null)
                {
                    if (warned.Add(s))
                        Debug.LogWarning("[Crew avatars] " + c.name + " is on duty at " + s
                            + " but there is no seat for that station yet.");
                    continue;
                }
                Spawn(c, s, instant: true);
            }
        }

        /// <summary>Where a named crew member is standing, for anything else that cares.</summary>
        public bool TryGetPosition(CrewMember c, out Vector3 pos)
        {
            // Checks the deck figure first, even one that is leaving, then asks MessLife. Only if
            // both fail does it report zero and false.
            if (c != null && avatars.TryGetValue(c.id, out var a) && a != null)
            { pos = a.transform.position; return true; }
            if (c != null && MessLife.Instance != null && MessLife.Instance.TryGetPosition(c.id, out pos))
                return true;
            pos = Vector3.zero; return false;
        }

        /// <summary>The figure of a crew member on deck, or null.</summary>
        public Transform FigureOf(CrewMember c)
        {
            return c != null && avatars.TryGetValue(c.id, out var a) && a != null ? a.transform : null;
        }

        // ----- manager -----

        void OnOccupant(CrewStation st, CrewMember old, CrewMember now, string reason)
        {
            if (!avatarsEnabled) return;
            if (reason == "sync-instant") instantUntil = Time.time + 1f;
            // Example: a change 2 s after Start is instant; a "sync-instant" at 50 s makes changes
            // up to 51 s instant too.
            bool instant = (Time.time - startTime) < 3f || Time.time < instantUntil;

            // The old figure reacts only if it is still bound to this station; if it has already
            // been respawned elsewhere it is left alone.
            if (old != null && avatars.TryGetValue(old.id, out var live) && live != null)
            {
                if (live.station == st)
                {
                    // A dead occupant drops in place; anyone else walks off through the anchors.
                    if (old.status == CrewStatus.Dead) live.Collapse();
                    else live.Leave(anchors, instant);
                }
            }
            if (now != null) Spawn(now, st, instant);
        }

        void OnRoster() { labelsDirty = true; }

        void OnDied(CrewMember c, string cause)
        {
            // Collapses the figure wherever it is, regardless of station.
            if (avatars.TryGetValue(c.id, out var a) && a != null) a.Collapse();
        }

        void OnLine(ChatLine l)
        {
            if (l.crew == null) return;
            // Talk time is 2.2 s plus 0.05 s per character, clamped to 2–9 s: 40 characters gives
            // 4.2 s, and 200 would give 12.2 but is held at 9.
            if (avatars.TryGetValue(l.crew.id, out var a) && a != null)
                a.SetTalking(Mathf.Clamp(2.2f + l.text.Length * 0.05f, 2f, 9f));
        }

        // ----- building -----

        void Spawn(CrewMember c, CrewStation st, bool instant)
        {
            // Returns silently when the station has no seat; the periodic sweep will retry and
            // warn.
            if (!avatarsEnabled || anchors == null || anchors.Station(st) == null) return;
            // A live figure at the same station under the same name only gets its crew reference
            // updated. Any other existing figure, such as one at another station or under another
            // name, is destroyed and rebuilt.
            if (avatars.TryGetValue(c.id, out var a) && a != null && !a.IsGone)
            {
                // Same person. Just keep the description current.
                if (a.station == st && a.crew != null && a.crew.name == c.name)
                { a.crew = c; return; }
                Destroy(a.gameObject);
                avatars.Remove(c.id);
            }

            Enterprise.Player.HumanFigure fig; TextMesh label;
            var go = BuildModel(c, out fig, out label);
            var av = go.AddComponent<CrewAvatar>();
            av.Init(c, st, anchors, instant, fig, label);
            avatars[c.id] = av;
        }

        /// <summary>
        /// Operations and Command have their own arrays and every other division uses the science
        /// array. An empty or null choice falls back to anyPrefabs, which may itself be empty.
        /// </summary>
        GameObject[] PrefabsFor(CrewDivision d)
        {
            GameObject[] pick;
            switch (d)
            {
                case CrewDivision.Operations: pick = operationsPrefabs; break;
                case CrewDivision.Command: pick = commandPrefabs; break;
                default: pick = sciencePrefabs; break;
            }
            if (pick == null || pick.Length == 0) pick = anyPrefabs;
            return pick;
        }

        GameObject BuildModel(CrewMember c, out Enterprise.Player.HumanFigure fig, out TextMesh label)
        {
            var go = new GameObject("Crew_" + c.id + "_" + c.name);
            // The root is created lazily at the world origin the first time any figure is built.
            if (figuresRoot == null)
            {
                figuresRoot = new GameObject("CrewFigures").transform;
                figuresRoot.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
            go.transform.SetParent(figuresRoot, false);

            fig = null;
            bool needsPlaceholder = true;

            var prefabs = PrefabsFor(CrewInfo.DivisionOf(c.station));
            if (prefabs != null && prefabs.Length > 0)
            {
                // modelSeed picks the prefab deterministically, so the same person keeps the same
                // model. Example: seed -7 with 3 prefabs gives index 1.
                var pf = prefabs[Mathf.Abs(c.modelSeed) % prefabs.Length];
                // A null slot in the array falls through to the placeholder.
                if (pf != null)
                {
                    var model = Instantiate(pf, go.transform);
                    model.transform.localPosition = Vector3.zero;
                    model.transform.localRotation = Quaternion.Euler(prefabEulerOffset);
                    model.transform.localScale = Vector3.one * prefabScale;
                    // Their own colliders, if any, would fight the deck's.
                    foreach (var col in model.GetComponentsInChildren<Collider>()) col.enabled = false;
                    needsPlaceholder = false;
                }
            }
            // fig is set only for placeholders; prefab-based figures reach CrewAvatar.Init with
            // fig null.
            if (needsPlaceholder)
            {
                fig = Enterprise.Player.HumanFigure.Build(
                    go.transform,
                    UniformColor(CrewInfo.DivisionOf(c.station)),
                    SkinColor(c.species),
                    HairColor(c));
            }
            label = BuildLabel(go.transform, c);
            return go;
        }

        /// <summary>
        /// Uses the same division split as PrefabsFor, so every division other than Operations and
        /// Command takes the colour at index 2.
        /// </summary>
        public static Color UniformColor(CrewDivision d)
        {
            switch (d)
            {
                case CrewDivision.Operations: return Net.Divisions.Of(1);
                case CrewDivision.Command: return Net.Divisions.Of(0);
                default: return Net.Divisions.Of(2);
            }
        }

        public static Color SkinColor(CrewSpecies s)
        {
            switch (s)
            {
                case CrewSpecies.Vulcan: return new Color(0.82f, 0.74f, 0.58f);
                case CrewSpecies.Andorian: return new Color(0.45f, 0.62f, 0.9f);
                case CrewSpecies.Tellarite: return new Color(0.72f, 0.55f, 0.5f);
                case CrewSpecies.Betazoid: return new Color(0.85f, 0.7f, 0.55f);
                case CrewSpecies.Bolian: return new Color(0.4f, 0.65f, 0.85f);
                case CrewSpecies.Denobulan: return new Color(0.8f, 0.68f, 0.55f);
                case CrewSpecies.Trill: return new Color(0.78f, 0.64f, 0.52f);
                default: return new Color(0.85f, 0.68f, 0.55f);
            }
        }

        /// <summary>
        /// Bolian hair matches the skin and Andorian hair is near white. Everyone else draws from
        /// the palette by seed, so seed 13 picks entry 1.
        /// </summary>
        public static Color HairColor(CrewMember c)
        {
            if (c.species == CrewSpecies.Bolian) return SkinColor(c.species);
            if (c.species == CrewSpecies.Andorian) return new Color(0.92f, 0.92f, 0.95f);
            return Hair[Mathf.Abs(c.modelSeed) % Hair.Length];
        }

        /// <summary>
        /// The label sits 2.05 units above the figure root. A small characterSize with a large
        /// fontSize keeps the glyphs sharp at that size.
        /// </summary>
        TextMesh BuildLabel(Transform root, CrewMember c)
        {
            var go = new GameObject("Label");
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(0f, 2.05f, 0f);
            var tm = go.AddComponent<TextMesh>();
            tm.text = CrewChat.ShortName(c);
            tm.characterSize = 0.022f;
            tm.fontSize = 64;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // Tinted with the division uniform colour, so the label matches the clothing.
            tm.color = UniformColor(CrewInfo.DivisionOf(c.station));
            if (labelFont != null)
            {
                tm.font = labelFont;
                // The renderer needs the font's own material, otherwise the glyphs would not draw
                // with that font's texture.
                go.GetComponent<MeshRenderer>().sharedMaterial = labelFont.material;
            }
            return tm;
        }
    }
}
