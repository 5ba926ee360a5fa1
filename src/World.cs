/*
 * Manages the in-world page visuals for a run and the ground searches used to place pages. Refresh
 * is driven by a RunState. It rebuilds page objects when the run id or revision changes and keeps
 * per-page dictionaries of visuals, labels and controllers keyed by page id. It also re-applies
 * config on a timer and turns labels toward the camera. Each page visual comes from a custom
 * AssetBundle loaded at construction, or else from a template copied from a scroll item's meshes,
 * or else from a paper-coloured cube. Placement helpers sample spawner and item anchors and check
 * slope, headroom, line of sight and openness. Clear destroys every object this class created, and
 * Dispose also releases the noise texture and the bundle.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace PagesOfThePeak
{
    /// <summary>
    /// Owns every GameObject, Mesh and Material it creates for page visuals and destroys them in
    /// Clear, so callers must route teardown through Clear or Dispose.
    /// </summary>
    internal sealed class World : IDisposable
    {
        private readonly Plugin plugin;
        private GameObject? template;
        private Texture2D? noise;
        private Material? paper;

        /// <summary>
        /// Keyed by page id; an entry means a visual already exists, so Refresh skips that page
        /// until it is marked used or the run changes.
        /// </summary>
        private readonly Dictionary<int, GameObject> visuals = new();
        /// <summary>
        /// Only pages whose visual has a "Label" child appear here; the billboard pass rotates just
        /// these transforms.
        /// </summary>
        private readonly Dictionary<int, Transform> pageLabels = new();
        /// <summary>
        /// Filled only for visuals carrying a PageVisualController, which in this class means
        /// custom bundle pages, not template copies.
        /// </summary>
        private readonly Dictionary<int, PageVisualController> pageControllers = new();
        /// <summary>
        /// Meshes baked from skinned renderers in MakeTemplate; they are not assets, so Clear must
        /// destroy them explicitly.
        /// </summary>
        private readonly List<Mesh> baked = new();
        /// <summary>
        /// Per-renderer material copies made by FixCustomPageMaterials, tracked so Clear can
        /// destroy them along with the page objects.
        /// </summary>
        private readonly List<Material> customPageMaterials = new();
        /// <summary>
        /// Static buffer shared by every ClearSight call; at most 64 hits are reported per ray, and
        /// hits beyond that are not seen.
        /// </summary>
        private static readonly RaycastHit[] sightBuffer = new RaycastHit[64];
        private AssetBundle? pageBundle;
        private GameObject[] pageAssets = Array.Empty<GameObject>();
        private string pageBundlePath = "";
        private string run = "";
        /// <summary>
        /// Starts at -1 and run starts empty, so the first Refresh forces a build unless the state
        /// carries those exact values.
        /// </summary>
        private int lastVisualRevision = -1;
        /// <summary>
        /// nextNoise gates noise regeneration by time; strength is the current overlay opacity,
        /// eased toward a gaze-based target in DrawStatic.
        /// </summary>
        private float nextNoise, strength;
        private float nextBillboardUpdate;
        private float nextCameraLookup;
        private float nextPageConfigCheck;
        private Camera? cachedCamera;
        /// <summary>
        /// Starts false, so the first config pass only pushes the mode to controllers when it is
        /// true; new controllers get the mode at creation anyway.
        /// </summary>
        private bool lastPageRevealMode;
        private bool lastShowLabel;
        /// <summary>
        /// The -999 sentinels make the first config check in Refresh always see a change and re-run
        /// ConfigureFloatingPageLabel on existing visuals.
        /// </summary>
        private float lastLabelSize = -999f;
        private float lastLabelHeight = -999f;

        public World(Plugin p)
        {
            plugin = p;
            // The bundle is loaded only here, so turning EnableCustomPageModels on later has no
            // effect until a new World is constructed.
            LoadCustomPageBundle();
        }

        /// <summary>
        /// Returns true when only characters, items or trigger colliders lie between the points.
        /// The final 0.15 units before the target are not cast, so a surface the target sits on is
        /// not counted as a blocker. Points at most 0.15 apart are always clear.
        /// </summary>
        public static bool ClearSight(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance <= 0.15f)
                return true;
            // Dividing delta by distance gives the unit direction; ~0 tests every layer.
            int count = Physics.RaycastNonAlloc(from, delta / distance, sightBuffer, distance - 0.15f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider? c = sightBuffer[i].collider;
                if (c && !c.GetComponentInParent<Character>() && !c.GetComponentInParent<Item>())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A null root accepts every transform, so callers can search the whole scene by passing
        /// null.
        /// </summary>
        private static bool UnderRoot(Transform? t, Transform? root) =>
            !root || (t && (t == root || t.IsChildOf(root)));

        /// <summary>
        /// Unions the world bounds of enabled non-trigger colliders and enabled renderers under
        /// root, including inactive children. Returns false when root is null or nothing qualifies,
        /// and callers then skip the bounds test.
        /// </summary>
        private static bool TrySegmentBounds(Transform? root, out Bounds bounds)
        {
            bounds = default;
            if (!root)
                return false;
            bool any = false;
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (!c || !c.enabled || c.isTrigger)
                    continue;
                if (!any)
                {
                    bounds = c.bounds;
                    any = true;
                }
                else
                    bounds.Encapsulate(c.bounds);
            }
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!r || !r.enabled)
                    continue;
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                    bounds.Encapsulate(r.bounds);
            }
            return any;
        }

        /// <summary>
        /// Tests X and Z only, widened by pad on each side; height is ignored. With bounds x from 0
        /// to 10 and pad 4, x = -3 passes and x = 15 fails.
        /// </summary>
        private static bool InSegmentXZ(Vector3 p, Bounds bounds, float pad = 4f) =>
            p.x >= bounds.min.x - pad && p.x <= bounds.max.x + pad &&
            p.z >= bounds.min.z - pad && p.z <= bounds.max.z + pad;

        /// <summary>
        /// A null collider also counts as ignored, so the world checks treat it like a character or
        /// item hit.
        /// </summary>
        private static bool IsIgnoredWorldCollider(Collider? c) =>
            !c || c.GetComponentInParent<Character>() || c.GetComponentInParent<Item>();

        /// <summary>
        /// True when any non-trigger hit along the ray belongs to something other than a character
        /// or item. The loop returns at the first such hit.
        /// </summary>
        private static bool WorldBlocked(Vector3 from, Vector3 direction, float distance)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(from, direction.normalized, distance, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance))
            {
                if (!IsIgnoredWorldCollider(hit.collider))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Casts eight horizontal rays at 45-degree steps from 0.9 units above the point and counts
        /// the unblocked ones. A spot backed into a corner that blocks three directions returns 5;
        /// callers need at least 4.
        /// </summary>
        private static int OpenDirections(Vector3 point, float distance = 2.25f)
        {
            // Raising the origin keeps the rays off the ground the point rests on.
            Vector3 origin = point + Vector3.up * 0.9f;
            int open = 0;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (!WorldBlocked(origin, direction, distance))
                    open++;
            }
            return open;
        }

        /// <summary>
        /// Takes the first non-ignored surface below castTop and accepts or rejects only that one;
        /// it never falls through to a lower hit. A false result always sets result to default.
        /// </summary>
        private static bool GroundAt(Vector3 xz, float castTop, float castDistance, Transform? root, out Vector3 result)
        {
            bool hasBounds = TrySegmentBounds(root, out Bounds bounds);
            // With a known segment, points more than 4 units outside its XZ footprint are rejected
            // before any ray is cast.
            if (hasBounds && !InSegmentXZ(xz, bounds))
            {
                result = default;
                return false;
            }

            foreach (RaycastHit h in Physics.RaycastAll(new Vector3(xz.x, castTop, xz.z), Vector3.down, castDistance, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(x => x.distance))
            {
                if (IsIgnoredWorldCollider(h.collider))
                    continue;
                // normal.y below 0.68 means a slope steeper than roughly 47 degrees, too steep to
                // stand a page on.
                if (h.normal.y < 0.68f)
                {
                    result = default;
                    return false;
                }
                if (hasBounds && !InSegmentXZ(h.point, bounds))
                {
                    result = default;
                    return false;
                }

                // The page sits 0.30 above the hit. The capsule, from 0.65 to 1.75 above the
                // surface with radius 0.18, requires free headroom there.
                Vector3 candidate = h.point + Vector3.up * 0.30f;
                if (Physics.CheckCapsule(candidate + Vector3.up * 0.35f, candidate + Vector3.up * 1.45f, 0.18f, ~0, QueryTriggerInteraction.Ignore))
                {
                    result = default;
                    return false;
                }
                result = candidate;
                return true;
            }
            result = default;
            return false;
        }

        /// <summary>
        /// Tries up to tries random points on a ring between min and max from the anchor. Each ray
        /// starts 64 above the anchor and runs 128 down, so surfaces up to 64 above or below are
        /// found. Returns the first point GroundAt accepts.
        /// </summary>
        public static bool GroundNear(Vector3 anchor, float min, float max, Transform? root, out Vector3 result, int tries = 24)
        {
            for (int i = 0; i < tries; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f), ring = UnityEngine.Random.Range(min, max);
                Vector3 xz = anchor + new Vector3(Mathf.Cos(angle) * ring, 0, Mathf.Sin(angle) * ring);
                if (GroundAt(xz, anchor.y + 64f, 128f, root, out result))
                    return true;
            }
            result = default;
            return false;
        }

        /// <summary>
        /// Searches close to a known spawn anchor. The first try uses a fixed 0.45 ring, and the
        /// other eleven use random rings from 0.75 to 4.25. Each try inspects only the first real
        /// surface and breaks to the next try when any check fails.
        /// </summary>
        private static bool GroundNearTrustedAnchor(Vector3 anchor, Transform? root, out Vector3 result)
        {
            for (int i = 0; i < 12; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float ring = i == 0 ? 0.45f : UnityEngine.Random.Range(0.75f, 4.25f);
                Vector3 xz = anchor + new Vector3(Mathf.Cos(angle) * ring, 0, Mathf.Sin(angle) * ring);
                // Starts 7 above the anchor and casts 15 down, so surfaces from 7 above to 8 below
                // are reachable before the height check narrows this.
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(xz.x, anchor.y + 7f, xz.z), Vector3.down, 15f, ~0, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit h in hits.OrderBy(x => x.distance))
                {
                    if (!IsIgnoredWorldCollider(h.collider))
                    {
                        if (h.normal.y < 0.68f)
                            break;
                        // Keeps the page within 4.25 vertically of the anchor, so a ledge or pit
                        // next to the spawn is rejected.
                        if (Mathf.Abs(h.point.y - anchor.y) > 4.25f)
                            break;
                        Vector3 candidate = h.point + Vector3.up * 0.30f;
                        if (Physics.CheckCapsule(candidate + Vector3.up * 0.35f, candidate + Vector3.up * 1.45f, 0.18f, ~0, QueryTriggerInteraction.Ignore))
                            break;
                        // Sight is tested between points 0.8 above anchor and candidate, which
                        // keeps pages from landing behind walls relative to the spawn.
                        if (!ClearSight(anchor + Vector3.up * 0.8f, candidate + Vector3.up * 0.8f))
                            break;
                        if (OpenDirections(candidate) < 4)
                            break;

                        result = candidate;
                        return true;
                    }
                }
            }
            result = default;
            return false;
        }

        /// <summary>
        /// Skips points within 1.5 units (squared 2.25) of an existing anchor, so clustered spawns
        /// count once. Each add is a linear scan.
        /// </summary>
        private static void AddAnchor(List<Vector3> list, Vector3 p)
        {
            for (int i = 0; i < list.Count; i++)
                if ((list[i] - p).sqrMagnitude < 2.25f)
                    return;
            list.Add(p);
        }

        /// <summary>
        /// Anchor cache shared by BiomeGround and Diagnostics. int.MinValue never matches a real id
        /// or the 0 used for a null root, so the first call always rebuilds.
        /// </summary>
        private readonly List<Vector3> cachedBiomeAnchors = new();
        private int cachedBiomeAnchorRootId = int.MinValue;
        private float nextBiomeAnchorRefresh;

        /// <summary>
        /// Returns the cached list when the root id matches, the list is non-empty and under 4
        /// seconds have passed; an empty result rebuilds on every call. The returned list is the
        /// cache itself and is cleared and refilled on the next rebuild.
        /// </summary>
        private List<Vector3> BiomeAnchors(Transform? root)
        {
            int rootId = root ? root.GetInstanceID() : 0;
            if (cachedBiomeAnchorRootId == rootId && cachedBiomeAnchors.Count > 0 && Time.unscaledTime < nextBiomeAnchorRefresh)
                return cachedBiomeAnchors;

            cachedBiomeAnchorRootId = rootId;
            nextBiomeAnchorRefresh = Time.unscaledTime + 4f;
            cachedBiomeAnchors.Clear();

            // Anchors come from three sources: single-item spawners, each Spawner's spawn spots
            // and loose Items not held under a Character, each limited to the root's hierarchy.
            foreach (SingleItemSpawner s in UnityEngine.Object.FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None))
                if (s && UnderRoot(s.transform, root))
                    AddAnchor(cachedBiomeAnchors, s.transform.position);

            foreach (Spawner s in UnityEngine.Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None))
                if (s && s.spawnSpots != null)
                    foreach (Transform? t in s.spawnSpots)
                        if (t && UnderRoot(t, root))
                            AddAnchor(cachedBiomeAnchors, t.position);

            foreach (Item item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                if (item && !item.GetComponentInParent<Character>() && UnderRoot(item.transform, root))
                    AddAnchor(cachedBiomeAnchors, item.transform.position);

            return cachedBiomeAnchors;
        }

        /// <summary>
        /// Returns 0 when nothing is occupied; otherwise the smallest squared distance to any
        /// occupied point.
        /// </summary>
        private static float NearestDistanceSqr(Vector3 p, IList<Vector3>? occupied)
        {
            if (occupied == null || occupied.Count == 0)
                return 0f;
            float best = float.MaxValue;
            for (int i = 0; i < occupied.Count; i++)
                best = Mathf.Min(best, (occupied[i] - p).sqrMagnitude);
            return best;
        }

        /// <summary>
        /// Picks a page spot near a spawn anchor in the given root. Anchors are tried in an order
        /// that favours distance from occupied points, and the first trusted ground point at least
        /// minSpacing from every occupied point wins. Returns false when no anchors exist or none
        /// yields a spot.
        /// </summary>
        public bool BiomeGround(Transform? root, IList<Vector3>? occupied, float minSpacing, out Vector3 result)
        {
            var anchors = BiomeAnchors(root);
            if (anchors.Count == 0) { result = default; return false; }

            IEnumerable<Vector3> order;
            if (occupied == null || occupied.Count == 0)
                order = anchors.OrderBy(_ => UnityEngine.Random.value);
            else
                order = anchors.OrderByDescending(a => NearestDistanceSqr(a, occupied)
                                                      + UnityEngine.Random.Range(0f, 16f));

            foreach (Vector3 center in order)
            {
                if (GroundNearTrustedAnchor(center, root, out Vector3 p) &&
                    (occupied == null || !occupied.Any(o => Vector3.Distance(o, p) < minSpacing)))
                {
                    result = p;
                    return true;
                }
            }
            result = default;
            return false;
        }

        /// <summary>
        /// Looks for ground 7 to 14 units from target with no segment bounds, within 3.5
        /// vertically, and visible from just above the target. It makes 48 single-sample attempts
        /// and fails after that.
        /// </summary>
        public static bool HuntGround(Vector3 target, out Vector3 result)
        {
            for (int i = 0; i < 48; i++)
            {
                if (GroundNear(target, 7f, 14f, null, out Vector3 p, 1) && Mathf.Abs(p.y - target.y) <= 3.5f &&
                    ClearSight(target + Vector3.up * .3f, p + Vector3.up)) { result = p; return true; }
            }
            result = default;
            return false;
        }

        /// <summary>
        /// Loads the custom page models once. It finds a file named exactly pagesofthepeak_pages
        /// anywhere under the plugin folder and uses the first match. It collects GameObjects from
        /// prefab and FBX entries, or from all assets when those give none. Any failure leaves
        /// pageAssets empty and the bundle unloaded, so visuals use the template path.
        /// </summary>
        private void LoadCustomPageBundle()
        {
            if (!plugin.EnableCustomPageModels.Value)
                return;

            try
            {
                string[] matches = Directory.GetFiles(BepInEx.Paths.PluginPath, "pagesofthepeak_pages", SearchOption.AllDirectories);
                if (matches == null || matches.Length == 0)
                {
                    plugin.InternalWarn("Custom page models enabled, but pagesofthepeak_pages was not found. Falling back to the PEAK scroll/paper visual.");
                    return;
                }

                pageBundlePath = matches[0];
                pageBundle = AssetBundle.LoadFromFile(pageBundlePath);
                if (pageBundle == null)
                {
                    plugin.InternalWarn("Could not load custom page AssetBundle: " + pageBundlePath + ". Falling back to the PEAK scroll/paper visual.");
                    return;
                }

                string[] assetNames = pageBundle.GetAllAssetNames();
                // Asset names from a bundle are full paths, so matching is by extension.
                string[] root = assetNames
                    .Where(n => n.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                var list = new List<GameObject>();
                foreach (string assetName in root)
                {
                    GameObject? obj = pageBundle.LoadAsset<GameObject>(assetName);
                    if (obj && !list.Contains(obj))
                        list.Add(obj);
                }

                // Fallback when no entry has a prefab or FBX extension but the bundle still holds
                // GameObjects.
                if (list.Count == 0)
                {
                    foreach (GameObject? obj in pageBundle.LoadAllAssets<GameObject>())
                    {
                        if (obj && !list.Contains(obj))
                            list.Add(obj);
                    }
                }

                pageAssets = list.ToArray();
                if (pageAssets.Length == 0)
                {
                    plugin.InternalWarn("pagesofthepeak_pages loaded, but no GameObject/FBX/prefab was found. Assets: " + string.Join(", ", assetNames));
                    // Unload(false) releases the bundle while keeping any objects already loaded
                    // from it.
                    pageBundle.Unload(false);
                    pageBundle = null;
                    return;
                }

                // Counts only non-null renderers for the trace line; missing assets contribute 0.
                int renderers = pageAssets.Sum(a => a ? a.GetComponentsInChildren<Renderer>(true).Count(r => r) : 0);
                plugin.Trace("Custom page bundle ready: " + Path.GetFileName(pageBundlePath) +
                             " | root assets=" + pageAssets.Length + " | renderers=" + renderers + " | assets=" + string.Join(", ", root));
            }
            catch (Exception e)
            {
                plugin.InternalWarn("Custom page bundle load failed; using fallback page visual. " + e.GetBaseException().Message);
                pageAssets = Array.Empty<GameObject>();
                if (pageBundle != null)
                {
                    pageBundle.Unload(false);
                    pageBundle = null;
                }
            }
        }

        /// <summary>
        /// 32-bit FNV-1a over the run id's UTF-16 chars, followed by two extra mixing rounds of the
        /// page id and the page id times 397. Masking off the sign bit keeps the result
        /// non-negative, which the modulo indexing and yaw in CreateCustomPageVisual depend on. The
        /// same run and page always give the same model and rotation.
        /// </summary>
        private static int StablePageHash(string runId, int pageId)
        {
            unchecked
            {
                uint h = 2166136261;
                if (!string.IsNullOrEmpty(runId))
                {
                    for (int i = 0; i < runId.Length; i++)
                    {
                        h ^= runId[i];
                        h *= 16777619;
                    }
                }
                h ^= (uint)pageId;
                h *= 16777619;
                h ^= (uint)(pageId * 397);
                h *= 16777619;
                return (int)(h & int.MaxValue);
            }
        }

        /// <summary>
        /// Rebuilds materials on every enabled renderer in the visual. Each slot gets a new
        /// material, so the bundle's shared materials are never changed. The texture and colour are
        /// carried over under both URP and legacy property names. The optional config flags strip
        /// reflections and emission. Disabled renderers keep their original materials.
        /// </summary>
        private void FixCustomPageMaterials(GameObject visual)
        {
            if (!visual)
                return;

            Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");

            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || !renderer.enabled)
                    continue;

                renderer.receiveShadows = true;
                // Pages receive shadows but cast none.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                if (plugin.DisablePageEnvironmentReflections.Value)
                {
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                }

                Material[] original = renderer.sharedMaterials;
                Material[] fixedMaterials = new Material[original.Length];

                for (int i = 0; i < original.Length; i++)
                {
                    Material source = original[i];
                    if (!source)
                    {
                        // Empty slots stay empty so the array keeps the same slot-to-submesh
                        // order.
                        fixedMaterials[i] = null!;
                        continue;
                    }

                    Texture? texture = null;
                    Color color = Color.white;

                    if (source.HasProperty("_BaseMap"))
                        texture = source.GetTexture("_BaseMap");
                    if (!texture && source.HasProperty("_MainTex"))
                        texture = source.GetTexture("_MainTex");

                    if (source.HasProperty("_BaseColor"))
                        color = source.GetColor("_BaseColor");
                    else if (source.HasProperty("_Color"))
                        color = source.GetColor("_Color");

                    // When lit materials are forced and a lit shader exists, the new material
                    // starts blank and receives only the copied texture and colour; otherwise it
                    // is a full copy of the source.
                    Material material = plugin.ForcePageLitMaterials.Value && lit
                        ? new Material(lit)
                        : new Material(source);

                    material.name = source.name + "_POTP_Page";

                    if (texture)
                    {
                        if (material.HasProperty("_BaseMap"))
                            material.SetTexture("_BaseMap", texture);
                        if (material.HasProperty("_MainTex"))
                            material.SetTexture("_MainTex", texture);
                    }

                    if (material.HasProperty("_BaseColor"))
                        material.SetColor("_BaseColor", color);
                    if (material.HasProperty("_Color"))
                        material.SetColor("_Color", color);

                    if (plugin.DisablePageEnvironmentReflections.Value)
                    {
                        if (material.HasProperty("_Metallic"))
                            material.SetFloat("_Metallic", 0f);
                        // Caps smoothness at 0.08 rather than zeroing it, so rougher source values
                        // are kept.
                        if (material.HasProperty("_Smoothness"))
                            material.SetFloat("_Smoothness", Mathf.Min(0.08f, material.GetFloat("_Smoothness")));
                        if (material.HasProperty("_EnvironmentReflections"))
                            material.SetFloat("_EnvironmentReflections", 0f);
                        if (material.HasProperty("_SpecularHighlights"))
                            material.SetFloat("_SpecularHighlights", 0f);

                        material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                        material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    }

                    if (plugin.DisablePageEmission.Value)
                    {
                        if (material.HasProperty("_EmissionColor"))
                            material.SetColor("_EmissionColor", Color.black);
                        if (material.HasProperty("_EmissionMap"))
                            material.SetTexture("_EmissionMap", null);
                        material.DisableKeyword("_EMISSION");
                        material.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                    }

                    // Registered before assignment so Clear destroys it even if the renderer is
                    // gone by then.
                    customPageMaterials.Add(material);
                    fixedMaterials[i] = material;
                }

                renderer.sharedMaterials = fixedMaterials;
            }
        }

        /// <summary>
        /// Ensures the page's "Label" child matches config. When labels are off, an existing label
        /// is only hidden, not destroyed. Otherwise it creates a TextMesh label if needed, then
        /// re-applies scale, height and text, so calling it again after a config change updates an
        /// existing label.
        /// </summary>
        private void ConfigureFloatingPageLabel(GameObject pageRoot)
        {
            if (!pageRoot)
                return;

            Transform? label = pageRoot.transform.Find("Label");

            if (!plugin.ShowPageLabel.Value)
            {
                if (label)
                    label.gameObject.SetActive(false);
                return;
            }

            if (!label)
            {
                var labelObject = new GameObject("Label");
                labelObject.transform.SetParent(pageRoot.transform, false);
                label = labelObject.transform;

                TextMesh tm = labelObject.AddComponent<TextMesh>();
                tm.text = "PAGE";
                tm.fontSize = 48;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.color = Color.white;

                Renderer? lr = labelObject.GetComponent<Renderer>();
                if (lr)
                {
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                }
            }

            label.gameObject.SetActive(true);

            // Compensate by inverting lossy scale on the floating label, so its height
            // and size stay consistent.
            Vector3 scale = pageRoot.transform.lossyScale;
            // An axis with scale near zero uses 1 to avoid dividing by zero.
            float sx = Mathf.Abs(scale.x) > 0.0001f ? 1f / Mathf.Abs(scale.x) : 1f;
            float sy = Mathf.Abs(scale.y) > 0.0001f ? 1f / Mathf.Abs(scale.y) : 1f;
            float sz = Mathf.Abs(scale.z) > 0.0001f ? 1f / Mathf.Abs(scale.z) : 1f;

            // Example: a root with lossy scale 0.5 gets label scale 2, so the text keeps its world
            // size.
            label.localScale = new Vector3(sx, sy, sz);

            float ys = Mathf.Abs(scale.y) > 0.0001f ? Mathf.Abs(scale.y) : 1f;
            // Dividing by the root's Y scale gives a world-space offset; height 1 under scale 0.5
            // becomes local Y 2, which is 1 world unit.
            label.localPosition = Vector3.up * (plugin.PageFloatingLabelHeight.Value / ys);

            TextMesh? text = label.GetComponent<TextMesh>();
            if (text)
            {
                text.text = "PAGE";
                text.characterSize = plugin.PageFloatingLabelSize.Value;
                text.fontSize = 48;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.color = Color.white;
            }
        }

        /// <summary>
        /// Builds a page from the bundle, or returns null when custom models are off, none loaded
        /// or the chosen asset is missing. The stable hash picks the asset and adds yaw; with hash
        /// 1000 and three assets, index 1000 % 3 = 1 and the added yaw is 1000 % 360 = 280 degrees.
        /// </summary>
        private GameObject? CreateCustomPageVisual(Page page, RunState state)
        {
            if (!plugin.EnableCustomPageModels.Value || pageAssets == null || pageAssets.Length == 0)
                return null;

            int randomHash = StablePageHash(state.run, page.id);
            int selected = randomHash % pageAssets.Length;
            GameObject source = pageAssets[selected];

            if (!source)
                return null;

            float yaw = plugin.CustomPageYaw.Value + (plugin.RandomizePageYaw.Value ? (randomHash % 360) : 0f);
            Quaternion rot = Quaternion.Euler(plugin.CustomPagePitch.Value, yaw, plugin.CustomPageRoll.Value);

            GameObject obj = UnityEngine.Object.Instantiate(source, page.position + Vector3.up * plugin.CustomPageVerticalOffset.Value, rot);
            obj.name = "POTP_CustomPage_" + page.id;
            // Multiplies the prefab's own scale instead of replacing it.
            obj.transform.localScale *= plugin.CustomPageScale.Value;

            // Sorting by name and then sibling index gives the same order on every spawn, so the
            // hash-based pick below is repeatable.
            Renderer[] models = obj.GetComponentsInChildren<Renderer>(true)
                .Where(r => r)
                .OrderBy(r => r.name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.transform.GetSiblingIndex())
                .ToArray();

            // If only FBX variants were imported and they came out as multiple peers, choose one.
            if (pageAssets.Length == 1 && models.Length > 1)
            {
                // Dividing by 17 first decorrelates this pick from the asset choice; hash 1000
                // with three renderers gives 58 % 3 = 1.
                int pick = (randomHash / 17) % models.Length;
                for (int i = 0; i < models.Length; i++)
                {
                    bool selectedModel = i == pick;
                    models[i].enabled = selectedModel;
                    // The root object is never destroyed, only disabled; Destroy takes effect at
                    // the end of the frame.
                    if (!selectedModel && models[i].gameObject != obj)
                        UnityEngine.Object.Destroy(models[i].gameObject);
                }
            }

            // Colliders and audio are disabled so the page stays purely visual and does not block
            // the raycasts used for placement and sight.
            foreach (Collider c in obj.GetComponentsInChildren<Collider>(true))
            {
                if (c)
                    c.enabled = false;
            }

            foreach (AudioSource a in obj.GetComponentsInChildren<AudioSource>(true))
            {
                if (a)
                    a.enabled = false;
            }

            // Materials are fixed before the controller is added, so the controller is initialized
            // with the replaced materials in place.
            FixCustomPageMaterials(obj);
            PageVisualController controller = obj.AddComponent<PageVisualController>();
            controller.Initialize(plugin);
            controller.SetRevealEnabled(plugin.PageFlashlightRevealMode.Value);
            ConfigureFloatingPageLabel(obj);

            return obj;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns prefabs and assets not in a scene. A
        /// configured name must match exactly and yields null when absent. Otherwise the first item
        /// with "scroll" in its name is used, and objects outside a valid scene sort first.
        /// </summary>
        private Item? FindScroll()
        {
            Item[] items = Resources.FindObjectsOfTypeAll<Item>();
            string preferred = plugin.ScrollName.Value.Trim();

            if (preferred.Length > 0)
                return items.FirstOrDefault(i => i && i.name == preferred);

            return items
                .Where(i => i && i.name.IndexOf("scroll", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(i => i.gameObject.scene.IsValid() ? 1 : 0)
                .FirstOrDefault();
        }

        /// <summary>
        /// Builds an inactive, unparented template holding only mesh copies of the scroll's
        /// renderers, so no item scripts run on page copies. If nothing is copied, a small
        /// paper-coloured cube with its collider removed is used instead.
        /// </summary>
        private void MakeTemplate()
        {
            template = new GameObject("POTP_PageVisualTemplate");
            template.SetActive(false);
            Item? scroll = FindScroll();
            if (scroll)
            {
                Vector3 s = scroll.transform.lossyScale;
                foreach (Renderer r in scroll.GetComponentsInChildren<Renderer>(true))
                {
                    Mesh? mesh = null;
                    switch (r)
                    {
                        case SkinnedMeshRenderer sk:
                            mesh = new Mesh();
                            // Baking freezes the skinned mesh's current pose into a new Mesh that
                            // this class owns.
                            sk.BakeMesh(mesh);
                            baked.Add(mesh);
                            break;
                        case MeshRenderer when r.TryGetComponent(out MeshFilter mf):
                            mesh = mf.sharedMesh;
                            break;
                    }
                    if (!mesh)
                        continue;

                    var part = new GameObject("ScrollMesh");
                    part.transform.SetParent(template.transform, false);
                    // The scroll-local position is multiplied by the scroll's lossy scale, so the
                    // part sits at world distances under a unit-scale template root.
                    part.transform.localPosition = Vector3.Scale(scroll.transform.InverseTransformPoint(r.transform.position), s);
                    part.transform.localRotation = Quaternion.Inverse(scroll.transform.rotation) * r.transform.rotation;
                    // World scale is used because the template root is unscaled.
                    part.transform.localScale = r.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                }
                plugin.Log("Page visual source: " + scroll.name + ". Copied mesh only; native item scripts are not cloned.");
            }

            if (template.transform.childCount == 0)
            {
                GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(box.GetComponent<Collider>());
                box.transform.SetParent(template.transform, false);
                box.transform.localScale = new Vector3(.25f, .02f, .4f);
                Shader? shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                if (shader)
                {
                    paper = new Material(shader);
                    paper.color = new Color(.85f, .76f, .52f);
                    box.GetComponent<Renderer>().sharedMaterial = paper;
                }
                plugin.Log("Scroll mesh unavailable: using paper marker. F6 lists loaded Items; configure ScrollPrefabName then restart the climb.");
            }
        }

        public void Refresh(RunState state)
        {
            // A rebuild pass runs on a new run id or revision. A new run also clears everything
            // first, including the template and material copies, so they are rebuilt for the new
            // run.
            bool force = run != state.run || lastVisualRevision != state.revision;
            if (run != state.run)
            {
                Clear();
                run = state.run;
            }

            if (force)
            {
                lastVisualRevision = state.revision;

                bool useCustomPages = plugin.EnableCustomPageModels.Value && pageAssets != null && pageAssets.Length > 0;
                // The template is made up front only when custom pages are not available;
                // otherwise it is made lazily on the first fallback.
                if (!useCustomPages && !template)
                    MakeTemplate();

                foreach (Page p in state.worldPages)
                {
                    // Used pages lose their visual and all of their per-page entries together, so
                    // the three dictionaries stay in step.
                    if (p.used)
                    {
                        if (visuals.TryGetValue(p.id, out GameObject? old))
                        {
                            UnityEngine.Object.Destroy(old);
                            visuals.Remove(p.id);
                            pageLabels.Remove(p.id);
                            pageControllers.Remove(p.id);
                        }
                        continue;
                    }

                    if (visuals.ContainsKey(p.id))
                        continue;

                    GameObject? o = null;

                    if (useCustomPages)
                        o = CreateCustomPageVisual(p, state);

                    // Reached when custom pages are off or CreateCustomPageVisual returned null,
                    // so every unused page still gets a visual.
                    if (!o)
                    {
                        if (!template)
                            MakeTemplate();

                        o = UnityEngine.Object.Instantiate(template, p.position, Quaternion.identity);
                        o!.name = "POTP_Page_" + p.id;
                        // The template is inactive, so each copy must be activated.
                        o.SetActive(true);
                        ConfigureFloatingPageLabel(o);
                    }

                    visuals[p.id] = o!;

                    // Labels and controllers are registered here so the timed config pass and the
                    // billboarding can reach them without searching.
                    Transform label = o.transform.Find("Label");
                    if (label)
                        pageLabels[p.id] = label;

                    PageVisualController? controller = o.GetComponent<PageVisualController>();
                    if (controller != null)
                        pageControllers[p.id] = controller;
                }
            }

            // Page render-mode and floating-label config can change while a run is already
            // active. Re-apply without forcing a full visual rebuild.
            if (Time.unscaledTime >= nextPageConfigCheck)
            {
                // Config is polled every half second; changes are applied to existing visuals
                // without rebuilding them.
                nextPageConfigCheck = Time.unscaledTime + 0.5f;
                bool pageRevealMode = plugin.PageFlashlightRevealMode.Value;
                bool showLabel = plugin.ShowPageLabel.Value;
                float labelSize = plugin.PageFloatingLabelSize.Value;
                float labelHeight = plugin.PageFloatingLabelHeight.Value;

                if (pageRevealMode != lastPageRevealMode)
                {
                    lastPageRevealMode = pageRevealMode;
                    foreach (PageVisualController controller in pageControllers.Values)
                    {
                        if (controller)
                            controller.SetRevealEnabled(pageRevealMode);
                    }
                }

                // Any label change re-runs ConfigureFloatingPageLabel on every visual and re-syncs
                // pageLabels, because a label may be created or hidden.
                if (showLabel != lastShowLabel || Mathf.Abs(labelSize - lastLabelSize) > 0.0001f || Mathf.Abs(labelHeight - lastLabelHeight) > 0.0001f)
                {
                    lastShowLabel = showLabel;
                    lastLabelSize = labelSize;
                    lastLabelHeight = labelHeight;
                    foreach (KeyValuePair<int, GameObject> kv in visuals)
                    {
                        GameObject obj = kv.Value;
                        if (!obj)
                            continue;
                        ConfigureFloatingPageLabel(obj);
                        Transform label = obj.transform.Find("Label");
                        if (label)
                            pageLabels[kv.Key] = label;
                        else
                            pageLabels.Remove(kv.Key);
                    }
                }
            }

            if (plugin.ShowPageLabel.Value && Time.unscaledTime >= nextBillboardUpdate)
            {
                // Labels are rotated at most 12 times a second, and the camera is looked up again
                // each second or when the cached one is gone.
                nextBillboardUpdate = Time.unscaledTime + (1f / 12f);
                if (!cachedCamera || Time.unscaledTime >= nextCameraLookup)
                {
                    nextCameraLookup = Time.unscaledTime + 1f;
                    cachedCamera = Camera.main;
                }
                if (cachedCamera)
                {
                    Quaternion camRot = cachedCamera.transform.rotation;

                    foreach (Transform label in pageLabels.Values)
                    {
                        // Copying the camera rotation keeps each label parallel to the view plane
                        // and readable. Hidden labels are skipped.
                        if (label && label.gameObject.activeSelf)
                            label.rotation = camRot;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the nearest unused page within 3 units of the local character that the camera
        /// points at and can see. A dot above 0.85 means within roughly 32 degrees of the view
        /// direction. Returns null without a living character or a main camera.
        /// </summary>
        public Page? LookingAt(RunState state)
        {
            Character? c = Character.localCharacter;
            Camera? cam = Camera.main;
            if (!Plugin.Alive(c) || !cam)
                return null;

            return state.worldPages
                .Where(p => !p.used && Vector3.Distance(c!.Center, p.position) < 3f &&
                            Vector3.Dot(cam.transform.forward, (p.position - cam.transform.position).normalized) > .85f &&
                            ClearSight(cam.transform.position, p.position))
                .OrderBy(p => Vector3.Distance(c!.Center, p.position))
                .FirstOrDefault();
        }

        /// <summary>
        /// Draws a full-screen static overlay and must be called from OnGUI; it returns early on
        /// every event except Repaint. Leaving the Watching phase, disabling static or enabling
        /// photosensitivity drops strength to zero at once.
        /// </summary>
        public void DrawStatic(RunState state)
        {
            if (Event.current.type != EventType.Repaint)
                return;
            if (state.phase != "Watching" || !plugin.EnableStatic.Value ||
                (GUIManager.instance && GUIManager.instance.photosensitivity))
            {
                strength = 0f;
                return;
            }

            float target = 0f;
            if (plugin.WatchingGaze(out float dist))
                target = plugin.StaticStrength.Value * Mathf.InverseLerp(plugin.WatchEffectDistance.Value, 5f, dist);

            // Fade in/out continuously with gaze/distance.
            strength = Mathf.MoveTowards(strength, target, Time.unscaledDeltaTime * (1f / 4f));
            // At 0.25 per second, going from 0 to full strength 1 takes 4 seconds.
            if (strength <= .001f)
                return;

            if (!noise)
            {
                noise = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                noise.filterMode = FilterMode.Point;
                noise.wrapMode = TextureWrapMode.Repeat;
            }

            if (Time.unscaledTime >= nextNoise)
            {
                // Noise is regenerated at most 8 times a second.
                nextNoise = Time.unscaledTime + (1f / 8f);
                // 4096 pixels fill the 64 by 64 texture; grey levels run from 40 to 219 because
                // the integer Range excludes its maximum.
                Color32[] pixels = new Color32[4096];
                for (int i = 0; i < pixels.Length; i++)
                {
                    byte g = (byte)UnityEngine.Random.Range(40, 220);
                    pixels[i] = new(g, g, g, 255);
                }
                noise.SetPixels32(pixels);
                noise.Apply(false);
            }

            Color old = GUI.color;
            GUI.color = new(1, 1, 1, strength);
            // Texture coordinates of screen size over 128 tile the 64-pixel texture so each texel
            // covers 2 screen pixels; a 1920-wide screen shows 15 repeats.
            GUI.DrawTextureWithTexCoords(
                new(0, 0, Screen.width, Screen.height),
                noise,
                new(0, 0, Screen.width / 128f, Screen.height / 128f));
            GUI.color = old;
        }

        /// <summary>
        /// Writes a debug report for the current map segment: network role, scene, anchor count,
        /// pages placed and unused, bundle state, each page's distance from the player, and one
        /// line per distinct loaded Item name. The anchor count call also refreshes the
        /// BiomeAnchors cache for that root.
        /// </summary>
        public void Diagnostics()
        {
            GameObject? root = MapHandler.CurrentMapSegment?.segmentParent;
            int segment = (int)MapHandler.CurrentSegmentNumber;

            Page[] pages = plugin.State.worldPages
                .Where(p => p.segment == segment)
                .ToArray();

            plugin.Log("Diagnostics: segment=" + segment +
                       "; Photon master=" + Photon.Pun.PhotonNetwork.IsMasterClient +
                       "; local scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name +
                       "; trusted anchors=" + BiomeAnchors(root ? root.transform : null).Count +
                       "; pages placed=" + pages.Length +
                       "; unused=" + pages.Count(p => !p.used));

            plugin.Trace("CUSTOM PAGE BUNDLE: " + (pageBundle != null ? "loaded" : "not loaded") +
                         " | root assets=" + (pageAssets?.Length ?? 0) +
                         " | path=" + pageBundlePath);

            if (Character.localCharacter)
            {
                foreach (Page p in pages.OrderBy(p => Vector3.Distance(Character.localCharacter.Center, p.position)))
                {
                    plugin.Trace("PAGE STATUS id=" + p.id +
                                 " used=" + p.used +
                                 " distance=" + Vector3.Distance(Character.localCharacter.Center, p.position).ToString("0.0") + "m" +
                                 " pos=" + p.position);
                }
            }

            // Debug aid: dumps every loaded Item, with what actions it declares, to
            // identify the exact ScrollPrefabName value worth using.
            Item[] items = Resources.FindObjectsOfTypeAll<Item>()
                .Where(i => i)
                .OrderBy(i => i.name)
                .GroupBy(i => i.name)
                .Select(g => g.First())
                .ToArray();

            foreach (Item i in items)
            {
                string actions = string.Join(",", i.GetComponentsInChildren<ItemActionBase>(true).Select(a => a.GetType().Name));
                plugin.Trace("ITEM: " + i.name + " | actions: " + actions);
            }
        }

        /// <summary>
        /// Destroys every visual and owned resource and resets the revision and anchor cache, so
        /// the next Refresh rebuilds everything. The run id is left as is, and the noise texture
        /// and bundle are kept for reuse; Dispose releases those.
        /// </summary>
        public void Clear()
        {
            foreach (GameObject? v in visuals.Values)
            {
                if (v)
                    UnityEngine.Object.Destroy(v);
            }

            visuals.Clear();
            pageLabels.Clear();
            pageControllers.Clear();
            // Resetting to -1 makes the next Refresh rebuild even when the run id is unchanged.
            lastVisualRevision = -1;
            cachedCamera = null;
            cachedBiomeAnchors.Clear();
            cachedBiomeAnchorRootId = int.MinValue;
            nextBiomeAnchorRefresh = 0f;

            if (template)
                UnityEngine.Object.Destroy(template);
            template = null;

            foreach (Mesh mesh in baked)
            {
                if (mesh)
                    UnityEngine.Object.Destroy(mesh);
            }
            baked.Clear();

            foreach (Material material in customPageMaterials)
            {
                if (material)
                    UnityEngine.Object.Destroy(material);
            }
            customPageMaterials.Clear();

            if (paper)
                UnityEngine.Object.Destroy(paper);
            paper = null;

            strength = 0f;
        }

        /// <summary>
        /// Unload(false) leaves already loaded assets in memory.
        /// </summary>
        public void Dispose()
        {
            Clear();

            if (noise)
                UnityEngine.Object.Destroy(noise);

            if (pageBundle != null)
                pageBundle.Unload(false);

            pageBundle = null;
            pageAssets = Array.Empty<GameObject>();
        }
    }
}
