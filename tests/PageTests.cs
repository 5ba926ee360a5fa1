/*
 * Checks the page game on a single host: when the curse starts, how pages are seeded on a segment
 * and retried, how they look without bundles, when the grab prompt shows, that F collects a page
 * once, the regen bonus that only the collector gets, and the reset at the next segment.
 * RegenOverOneSecond measures stamina gained in one second starting from 0.5, and the regen tests
 * compare it against a base of 0.25.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PagesOfThePeak.Tests
{
    // The curse, page seeding, page visuals, the prompt, collecting and the regen bonus.
    public class PageTests
    {
        static float RegenOverOneSecond(Game g, Character c)
        {
            // Starting from 0.5 keeps stamina below any cap for the second measured.
            c.stamina = 0.5f;
            g.Run(1f);
            return c.stamina - 0.5f;
        }

        [Fact]
        public void CurseBeginsOnlyInAClimbOutsideTheAirport()
        {
            // The airport flag is set before loading, so the plugin never sees a moment outside
            // the airport before the check.
            using var g = new Game(load: false);
            g.Me.inAirport = true;
            g.Load();
            g.Run(2f);
            Assert.False(g.Plugin.IsCurseActive);
            Assert.False(g.Logged("New curse started"));

            g.Me.inAirport = false;
            g.Run(0.5f);
            Assert.True(g.Plugin.IsCurseActive);
            Assert.Contains("[Info   :Pages of the Peak] New curse started. 24 pages per biome; page count and regen reset at each segment transition. F to activate.", g.Log);
        }

        [Fact]
        public void SegmentEntrySeedsSpacedPagesOnOpenGroundAwayFromTheCampfire()
        {
            using var g = new Game();
            g.Run(3f);

            Assert.True(g.Logged("Entered segment 0: page count and stamina regen reset; seeding 24 pages."));
            Assert.True(g.Logged("Segment 0: 24/24 pages placed across biome."));
            Assert.Equal(24, g.Count("PAGE placed id="));
            Vector3 campfire = MapHandler.CurrentCampfire.transform.position;
            // Bounds of the segment's Ground collider, used below as the area where pages may lie.
            Bounds ground = MapHandler.CurrentMapSegment.segmentParent.transform.Find("Ground").GetComponent<Collider>().bounds;
            foreach (Page p in g.State.worldPages)
            {
                Assert.Equal(0, p.segment);
                // Each page sits 0.3 m above the ground's top face, inside its horizontal extent,
                // at least 8 m from the campfire and at least 6 m from every other page, checked
                // pair by pair.
                Assert.Equal(ground.max.y + 0.3f, p.position.y, 3);
                Assert.True(ground.Contains(new Vector3(p.position.x, ground.center.y, p.position.z)));
                Assert.True(Vector3.Distance(p.position, campfire) >= 8f);
                Assert.All(g.State.worldPages.Where(o => o != p), o => Assert.True(Vector3.Distance(o.position, p.position) >= 6f));
            }
        }

        [Fact]
        public void SeedingRetriesEveryFiveSecondsWhileShort()
        {
            using var g = new Game(load: false);
            // With every Spawner and Item removed before load, the test expects seeding to fall
            // short of 24 but still place at least one page.
            foreach (Spawner s in Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None)) Object.Destroy(s.gameObject);
            foreach (Item i in Object.FindObjectsByType<Item>(FindObjectsSortMode.None)) Object.Destroy(i.gameObject);
            g.Load();
            g.Run(3f);
            int placed = g.State.worldPages.Count;
            Assert.InRange(placed, 1, 23);
            Assert.Equal(1, g.Count("Segment 0: " + placed + "/24"));

            // Five more seconds yield a second summary line, one retry.
            g.Run(5f);
            Assert.Equal(2, g.Log.Count(l => l.Contains("Segment 0: ") && l.Contains("/24 pages placed")));
        }

        [Fact]
        public void UnusedPagesShowTheScrollMeshWithACameraFacingLabelThatFollowsItsSettings()
        {
            using var g = new Game(bundles: false);
            g.Run(3f);

            Page page = g.State.worldPages[0];
            GameObject visual = GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "POTP_Page_" + page.id).gameObject;
            Assert.Equal(page.position, visual.transform.position);
            Assert.Equal("Scroll", visual.transform.Find("ScrollMesh").GetComponent<MeshFilter>().sharedMesh.name);
            Transform label = visual.transform.Find("Label");
            Assert.Equal("PAGE", label.GetComponent<TextMesh>().text);
            // The label floats 0.55 m above the page by default.
            Assert.Equal(0.55f, label.position.y - page.position.y, 3);
            g.Look(new Vector3(30f, 5f, 30f));
            g.Run(0.2f);
            // A dot product above 0.999 means the label faces the camera's direction to within
            // about 2.6°.
            Assert.True(Vector3.Dot(g.Camera.transform.forward, label.forward) > 0.999f);

            g.Plugin.PageFloatingLabelHeight.Value = 1.5f;
            g.Run(0.6f);
            Assert.Equal(1.5f, label.position.y - page.position.y, 3);
            g.Plugin.ShowPageLabel.Value = false;
            g.Run(0.6f);
            Assert.False(label.gameObject.activeSelf);

            // After collecting, the page is marked used and its visual is destroyed.
            g.Collect(page);
            g.Run(0.1f);
            Assert.True(page.used);
            Assert.False(visual);
        }

        [Fact]
        public void WithoutAScrollItemPagesAreThePaperMarker()
        {
            // A scroll prefab name that matches no item forces the paper marker.
            using var g = new Game("[Pages]\nScrollPrefabName = NoSuchItem\n", bundles: false);
            g.Run(3f);
            Assert.True(g.Logged("Scroll mesh unavailable: using paper marker."));
            GameObject visual = GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name.StartsWith("POTP_Page_")).gameObject;
            Assert.Contains(visual.GetComponentsInChildren<MeshRenderer>(), r => r.sharedMaterial.name == "Universal Render Pipeline/Lit");
        }

        [Fact]
        public void PromptShowsOnlyWhileLookingAtANearUnusedPageInClearSight()
        {
            using var g = new Game();
            g.Run(3f);
            Page page = g.Unused;
            g.StandBy(page);
            g.Run(0.2f);
            Assert.Equal("[F] Grab Page", Engine.ScreenText);

            // Aims far off to the side of the page, so it is out of view.
            g.Look(page.position + new Vector3(0f, 0f, 20f) - g.Camera.transform.forward * 30f);
            g.Run(0.2f);
            Assert.Equal("", Engine.ScreenText);

            g.StandBy(page);
            GameObject wall = Game.Wall(g.Camera.transform.position, page.position);
            g.Run(0.2f);
            Assert.Equal("", Engine.ScreenText);
            Object.Destroy(wall);

            // Steps 3 m further away, about 4.5 m in all, beyond prompt range, though the page is
            // still in view.
            g.Me.transform.position += (g.Me.transform.position - page.position).normalized * 3f;
            g.Look(page.position);
            g.Run(0.2f);
            Assert.Equal("", Engine.ScreenText);
        }

        [Fact]
        public void PressingFOnAPageCollectsItOnce()
        {
            using var g = new Game();
            g.Run(3f);
            Page page = g.Unused;
            g.Collect(page);

            // The log reports the shared threat count and the collector's +2% regen, the default
            // per-page bonus.
            Assert.Contains("[Info   :Pages of the Peak] Page " + page.id + " activated. Shared threat: 1; collector regen +2%.", g.Log);
            Assert.True(g.State.worldPages.Single(p => p.id == page.id).used);
            Assert.Equal(1, g.State.pages);
            Assert.Equal(1, g.State.Owned(1));
            // F on the same, now used, page 1.2 s later leaves the count at 1.
            g.Run(1.2f);
            g.Press("F");
            Assert.Equal(1, g.State.pages);
        }

        [Fact]
        public void RegenIsScaledForTheCollectorOnly()
        {
            // At 0.1 regen per page, two pages give a factor of 1.2: 0.25 × 1.2 = 0.3 per second.
            using var g = new Game("[Reward]\nRegenPerPage = 0.1\n");
            g.Join("Ann", modded: true, actor: 2);
            g.Run(3f);
            Character ann = Character.AllCharacters.Single(c => c.name == "Ann");
            Assert.Equal(0.25f, RegenOverOneSecond(g, g.Me), 3);

            g.Collect(g.Unused);
            g.Run(1.2f);
            g.Collect(g.Unused);
            Assert.Equal(2, g.State.Owned(1));
            // Only the local collector owns two pages, so only its regen rises.
            Assert.Equal(0.25f * 1.2f, RegenOverOneSecond(g, g.Me), 3);
            // Ann owns no pages, so her regen stays at the base 0.25.
            Assert.Equal(0.25f, RegenOverOneSecond(g, ann), 3);
        }

        [Fact]
        public void NextSegmentResetsPagesRewardsAndRegenAndSeedsAnew()
        {
            using var g = new Game("[Reward]\nRegenPerPage = 0.1\n");
            g.Run(3f);
            g.Collect(g.Unused);
            Assert.Equal(1, g.State.pages);

            // Moves the player 50 m before segment 1's origin along z, then gives reseeding six
            // seconds.
            MapHandler.Instance.GoToSegment(1);
            g.Me.transform.position = StandInLevel.SegmentOrigin(1) + new Vector3(0f, 0f, -50f);
            g.Run(6f);

            Assert.True(g.Logged("Entered segment 1: page count and stamina regen reset; seeding 24 pages."));
            Assert.True(g.Logged("Segment 1: 24/24 pages placed across biome."));
            Assert.Equal(0, g.State.pages);
            Assert.Empty(g.State.rewards);
            Assert.All(g.State.worldPages, p => Assert.Equal(1, p.segment));
            Assert.Equal(24, GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name.StartsWith("POTP_CustomPage_")));
            // Regen is back to the base 0.25, because entering the segment cleared the rewards.
            Assert.Equal(0.25f, RegenOverOneSecond(g, g.Me), 3);
        }
    }
}
