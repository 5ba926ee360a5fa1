/*
 * Drives the Game harness through the debug keys F6 to F11 and the on-screen debug overlay, then
 * checks the log, g.State, the spawned enemy and Engine.ScreenText. Each test builds a Game in a
 * using block, so it is disposed even when an assertion fails. Where a setting matters, the test
 * passes an INI-style config string. The load: false form lets a test change the level or add
 * players before g.Load runs.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PagesOfThePeak.Tests
{
    // The debug keys and the debug overlay.
    public class DebugTests
    {
        [Fact]
        public void DebugKeysDiagnoseReseedGrantForceAndRestart()
        {
            using var g = new Game(load: false);
            // With every Spawner removed before loading, segment 0 keeps only its 6 single-item
            // spawners and 6 loose items. These are the grid points with n % 6 equal to 4 and 5,
            // out of 36. That matches the 12 trusted anchors asserted after F6.
            foreach (Spawner s in Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None)) Object.Destroy(s.gameObject);
            g.Load();
            g.Run(3f);

            g.Press("F6");
            Assert.True(g.Logged("MP DIAG [F6] build=0.1.1-mpfix5 inRoom=True actor=1 master=1 isMaster=True inClimb=True active=True"));
            Assert.True(g.Logged("Diagnostics: segment=0; Photon master=True; local scene=StandIn_Mountain; trusted anchors=12; pages placed=" + g.State.worldPages.Count));
            // F6 writes one PAGE STATUS line per placed page, so the count of those lines equals
            // worldPages.Count.
            Assert.Equal(g.State.worldPages.Count, g.Count("PAGE STATUS id="));
            Assert.True(g.Logged("ITEM: Scroll | actions: ItemActionBase"));

            // F7 reseeds, and exactly one more "Segment 0: " line must follow the press.
            int seeds = g.Count("Segment 0: ");
            g.Press("F7");
            Assert.Equal(seeds + 1, g.Count("Segment 0: "));

            g.Press("F8");
            Assert.Contains("[Info   :Pages of the Peak] DEBUG page grant: 1", g.Log);
            Assert.Equal(1, g.State.Owned(1));
            // The granted page leads to the Watching phase within 3.1 seconds.
            g.Run(3.1f);
            Assert.Equal("Watching", g.State.phase);

            // F11 restarts the curse: a new run id, the page count back to zero and no enemy left.
            string run = g.State.run;
            g.Press("F11");
            Assert.NotEqual(run, g.State.run);
            Assert.Equal(0, g.State.pages);
            Assert.Null(g.Enemy);
        }

        [Fact]
        public void TheGrantStopsAtNinetySixPages()
        {
            using var g = new Game();
            g.Run(3f);
            while (g.State.worldPages.Count < 95) g.State.worldPages.Add(new Page { id = g.State.worldPages.Count + 1, segment = -999 });
            g.Press("F8");
            g.Press("F8");
            Assert.Equal(96, g.State.worldPages.Count);
            Assert.Equal(1, g.State.pages);
        }

        [Fact]
        public void KeysDoNothingWhenDisabledOrOnAClient()
        {
            // With EnableDebugKeys off, none of the six keys changes anything: still one seed
            // line, one curse start, no pages and no enemy.
            using (var g = new Game("[Development]\nEnableDebugKeys = false\n"))
            {
                g.Run(3f);
                foreach (string key in new[] { "F6", "F7", "F8", "F9", "F10", "F11" }) g.Press(key);
                Assert.False(g.Logged("MP DIAG"));
                Assert.Equal(1, g.Count("Segment 0: "));
                Assert.Equal(1, g.Count("New curse started."));
                Assert.Equal(0, g.State.pages);
                Assert.Null(g.Enemy);
            }
            using (var g = new Game(load: false, offline: false))
            {
                // Actor 2 is made master before loading, so the local game is a client, and the
                // state-changing keys must leave the curse inactive.
                PhotonNetwork.SetMaster(g.Join("Hal", true, 2));
                g.Load();
                g.Run(1f);
                foreach (string key in new[] { "F7", "F8", "F9", "F10", "F11" }) g.Press(key);
                Assert.False(g.Plugin.IsCurseActive);
                Assert.False(g.Logged("DEBUG page grant"));
                Assert.Null(g.Enemy);
            }
        }

        [Fact]
        public void TheOverlayShowsStatusPagesPhaseAndTheEncounterLine()
        {
            using var g = new Game("[Development]\nShowDebugText = true\n");
            g.Run(3f);
            // A fresh run shows 0/24 pages, the Dormant phase and no regen bonus, under the
            // multiplayer status line.
            Assert.Contains("POTP MP 0.1.1-mpfix5 | Actor 1 | Master 1 | HOST | InClimb True | Active True | RoomState YES(", Engine.ScreenText);
            Assert.Contains("Pages of the Peak 0.1.1 — Pages: 0/24 | Dormant | Your regen +0% | Biome pages 24/24", Engine.ScreenText);

            // One collected page followed by F9 gives 1/24 pages, +2% regen, the Watching phase
            // and a seven-second encounter countdown with the enemy and gaze readouts.
            g.Collect(g.Unused);
            g.Press("F9");
            Assert.Contains("Pages: 1/24 | Watching | Your regen +2%", Engine.ScreenText);
            Assert.Contains("Encounter remaining: 7.0s | Enemy: ", Engine.ScreenText);
            Assert.Contains(" | Gaze: NO (", Engine.ScreenText);

            // Waiting 7.5 s lets the seven-second Watching event end before F10 forces a Hunt. The
            // Hunt line then reads 1.00x for speed and climb.
            g.Run(7.5f);
            g.Press("F10");
            Assert.Contains("| Hunt | ", Engine.ScreenText);
            Assert.Contains(" | Hunt speed: 1.00x | Climb: 1.00x | Sprint: NO | ViewID: 2", Engine.ScreenText);

            // Turning ShowDebugText off takes effect while running: the overlay is gone 0.1 s
            // later.
            g.Plugin.ShowDebugText.Value = false;
            g.Run(0.1f);
            Assert.DoesNotContain("POTP MP", Engine.ScreenText);
        }
    }
}
