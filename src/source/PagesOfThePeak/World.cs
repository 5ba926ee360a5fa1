using System.Collections.Generic;
using UnityEngine;

namespace PagesOfThePeak;

public sealed partial class World
{
    private readonly Plugin owner;
    private readonly Dictionary<int, GameObject> visuals = new();
    /// <summary>
    /// These static caches are shared by all World instances and are not emptied by Clear.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> PlaceholderTextureCache = new();
    private static readonly Dictionary<string, Material> PlaceholderMaterialTemplateCache = new();

    /// <summary>
    /// Per-page cached exposure flags. Driven by OnBeamChanged whenever the
    /// flashlight's beam cone sweeps a page in or out, so the hot path does
    /// a dictionary lookup instead of trig math every frame.
    /// </summary>
    private readonly Dictionary<int, bool> lastBeamExposed = new();

    /// <summary>
    /// Pages whose beam status has changed within this refresh frame. Reset at
    /// the start of every Refresh tick; consumed during the apply pass.
    /// </summary>
    private readonly HashSet<int> dirtyPageIds = new();

    /// <summary>
    /// The last state with a page list passed to Refresh(). OnLightEnabledChanged uses this to
    /// force a full visibility re-evaluation when the flashlight toggles.
    /// </summary>
    private RunState lastRefreshedState;
    internal World(Plugin plugin) { owner = plugin; }

    // ------------------------------------------------------------------
    // Cached exposure via flashlight beam events
    // ------------------------------------------------------------------

    /// <summary>
    /// Called when the local beam cone starts or stops covering this page.
    /// Pushes the new status into the cache and triggers an immediate visual
    /// refresh for the affected page.
    /// </summary>
    internal void OnBeamChanged(int pageId, bool newExposed)
    {
        // The first event for a page always counts as a change.
        bool changed = !(lastBeamExposed.TryGetValue(pageId, out bool previous) && previous == newExposed);
        lastBeamExposed[pageId] = newExposed;

        // Only refresh visibility if the value genuinely changed, or if the page
        // has no visual yet and needs creating. Without this guard, noisy beam
        // events would thrash the scene graph.
        bool needsVisualCheck = changed || !visuals.TryGetValue(pageId, out GameObject existing) || existing == null;
        // Nothing is applied before the first Refresh with a page list, or after Clear.
        if (needsVisualCheck && lastRefreshedState != null)
        {
            dirtyPageIds.Add(pageId);
            RunState state = lastRefreshedState;
            ApplyPageVisuals(state, state.segment, new HashSet<int>(state.worldPages.Count), false);
        }
    }

    /// <summary>
    /// Flashlight toggle just flipped. Re-evaluate the blackout treatment
    /// immediately rather than waiting for the next refresh tick.
    /// </summary>
    internal void OnLightEnabledChanged(bool newEnabled)
    {
        if (lastRefreshedState == null) return;
        foreach (Page page in lastRefreshedState.worldPages) dirtyPageIds.Add(page.id);
        ApplyPageVisuals(lastRefreshedState, lastRefreshedState.segment, new HashSet<int>(lastRefreshedState.worldPages.Count), true);
    }

    internal void Refresh(RunState state)
    {
        // Kept only when it has a page list; beam and toggle events reuse this state between
        // refreshes.
        lastRefreshedState = state?.worldPages != null ? state : null;

        if (state?.worldPages == null)
        {
            owner.InternalWarn("POTP REFRESH skipped: state.worldPages is null. phase=" + (state == null ? "<null-state>" : state.phase ?? "<null-phase>"));
            return;
        }

        owner.Trace("POTP REFRESH worldPages=" + state.worldPages.Count.ToString() + " segment=" + state.segment.ToString() + " used=" + state.worldPages.FindAll(p => p != null && p.used).Count.ToString());

        int segment = state.segment;

        // Reset dirty page tracking for this frame; beam events will mutate it.
        // Only clear if the local player is active (termination may have already
        // cleared state via ClearLocal()).
        if (Character.localCharacter != null) dirtyPageIds.Clear();

        var activeIds = new HashSet<int>(state.worldPages.Count);

        foreach (Page page in state.worldPages)
        {
            if (page == null) continue;

            // Used pages and pages of other segments get no visual here.
            if (page.used || page.segment != segment)
                continue;

            activeIds.Add(page.id);

            if (!visuals.TryGetValue(page.id, out GameObject visual) || visual == null)
            {
                owner.Trace(
                    "POTP PAGE visual create id=" + page.id.ToString() +
                    " segment=" + page.segment.ToString() +
                    " pos=" + page.position.ToString());

                visual = CreateVisual(page.position);
                if (visual == null) continue;

                visuals[page.id] = visual;
            }

            // Use the cached beam verdict if we have one (set by OnBeamChanged);
            // otherwise treat the page as not lit.
            bool beamExposed = lastBeamExposed.TryGetValue(page.id, out bool cached) ? cached : false;

            ApplyPageVisuals(
                state,
                segment,
                beamExposed,
                activeIds.Count);
        }

        foreach (Page page in state.worldPages)
        {
            if (page == null) continue;
            if (!visuals.TryGetValue(page.id, out GameObject visual) || visual == null) continue;

            bool isVisible = visual.activeSelf;
            bool activeInHierarchy = visual.activeInHierarchy;

            owner.Trace(
                "POTP PAGE visual state id=" + page.id.ToString() +
                " activeSelf=" + isVisible.ToString() +
                " activeInHierarchy=" + activeInHierarchy.ToString() +
                " parent=" + (visual.transform.parent != null ? visual.transform.parent.name : "<no-parent>"));
        }
    }

    /// <summary>
    /// Deactivates visuals but keeps them in the dictionary.
    /// </summary>
    internal void HideVisuals(RunState state) { owner.Trace("POTP TERMINATION hide visuals worldPages=" + (state?.worldPages != null ? state.worldPages.Count.ToString() : "<null-state>")); foreach (var go in visuals.Values) if (go != null) go.SetActive(false); }
    /// <summary>
    /// The ray is 6 m and includes triggers. RaycastAll returns hits in no fixed order, so they are
    /// sorted nearest first. The first solid hit that is not a page, character or item blocks the
    /// look, and a page matches only when the hit collider's own object is its visual.
    /// </summary>
    internal Page LookingAt(RunState state) { if (state?.worldPages == null || Character.localCharacter == null) return null; Camera camera = Camera.main; if (camera == null) return null; Vector3 origin = camera.transform.position; Vector3 direction = camera.transform.forward.normalized; RaycastHit[] hits = Physics.RaycastAll(origin, direction, 6f, ~0, QueryTriggerInteraction.Collide); System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance)); foreach (RaycastHit hit in hits) { if (hit.transform == null) continue; if (!IsCurrentViewPageHit(hit.transform)) { if (!hit.collider.isTrigger && hit.transform.GetComponentInParent<Character>() == null && hit.transform.GetComponentInParent<Item>() == null) return null; continue; } if (hit.transform.GetComponentInParent<FlashlightLOD>() != null) continue; Page page = state.worldPages.Find(p => p != null && !p.used && p.segment == state.segment && visuals.TryGetValue(p.id, out GameObject go) && go == hit.collider.gameObject); if (page != null) return page; } return null; }
    /// <summary>
    /// Also forgets beam verdicts and lastRefreshedState, so beam events after a clear do nothing
    /// until the next Refresh.
    /// </summary>
    internal void Clear() { owner.Trace("POTP TERMINATION clear visuals count=" + visuals.Count.ToString()); foreach (var go in visuals.Values) if (go != null) UnityEngine.Object.Destroy(go); visuals.Clear(); lastBeamExposed.Clear(); dirtyPageIds.Clear(); lastRefreshedState = null; }
    public void Dispose() { Clear(); }
}
