/*
 * Exercises the two encounter kinds through the Game harness. A Watching event is started by
 * collecting a page or by F9, and a Hunt is forced with F10. The tests check their timing, where
 * the enemy appears, how it moves and climbs, and what contact does to the player. They also check
 * that the mod's Scoutmaster is kept apart from stock ones, and that staring at a watcher brings
 * static and drowsiness. The helpers Catch, ComeRound and LookAtEnemy are shared by several tests,
 * and Catch relies on F10 being honoured because the local game is the host.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PagesOfThePeak.Tests
{
    // Watching and Hunt events, contact, our own enemy, gaze and the drowsy effect.
    public class EncounterTests
    {
        // A forced Hunt from which the enemy reaches the standing player; the contact line it logs.
        static string Catch(Game g)
        {
            // Counting contact lines first means a contact logged by an earlier Hunt cannot
            // satisfy the wait below. The wait gives up after 30 s.
            int before = g.Count("Slender contact:");
            g.Press("F10");
            Assert.Equal("Hunt", g.State.phase);
            g.RunUntil(() => g.Count("Slender contact:") > before, 30f);
            return g.Log.Last(l => l.Contains("Slender contact:"));
        }

        static void ComeRound(Game g) => g.RunUntil(() => !g.Me.data.passedOut, Character.PassOutSeconds + 1f);

        /// <summary>
        /// Aims 1.25 m above the enemy's feet, the same point the static distance is measured to
        /// further down.
        /// </summary>
        static void LookAtEnemy(Game g) => g.Look(g.Enemy.transform.position + Vector3.up * 1.25f);

        [Fact]
        public void AFirstPageStartsAWatchingEventThatEndsIntoCooldown()
        {
            using var g = new Game();
            g.Run(3f);
            g.Collect(g.Unused);
            float collected = Time.time;

            // The first page schedules a Watching event 6 to 12 s later, and the enemy appears 14
            // to 28 m from the player.
            g.RunUntil(() => g.Enemy, 13f);
            Assert.InRange(Time.time - collected, 6f, 12.1f);
            Assert.Contains("[Info   :Pages of the Peak] Watching event started; target actor=1 last collector=1.", g.Log);
            Assert.Equal("Watching", g.State.phase);
            Assert.InRange(Vector3.Distance(g.Enemy.transform.position, g.Me.Center), 13.9f, 28.1f);

            float started = Time.time;
            // The Watching event lasts seven seconds and then hands over to Cooldown.
            g.RunUntil(() => !g.Enemy, 8f);
            Assert.InRange(Time.time - started, 6.9f, 7.1f);
            Assert.Equal("Cooldown", g.State.phase);

            // One page: the cooldown lies between CooldownMinSeconds and CooldownMaxSeconds.
            float ended = Time.time;
            g.RunUntil(() => g.Enemy, 40f);
            Assert.InRange(Time.time - ended, 20f, 36.1f);
        }

        [Fact]
        public void AHuntChasesFasterWithPages()
        {
            using var g = new Game();
            g.Run(3f);
            g.State.pages = 12;
            g.Press("F10");
            Character enemy = g.Enemy.GetComponent<Character>();
            // A forced Hunt places the enemy 7 to 14 m from the player.
            Assert.InRange(Vector3.Distance(enemy.transform.position, g.Me.Center), 6.9f, 14.1f);
            g.Run(0.1f);
            // With 12 of 24 pages, the Hunt scales both walking and climbing by 1.25 and holds
            // sprint.
            Assert.Equal(1.25f, enemy.refs.movement.movementModifier, 3);
            Assert.Equal(1.25f, enemy.refs.climbing.climbSpeedMod, 3);
            Assert.True(enemy.input.sprintIsPressed);
        }

        [Fact]
        public void AHuntEnemyFarFromItsTargetIsWarpedNearIt()
        {
            using var g = new Game();
            g.Run(3f);
            g.Press("F10");
            // Moving the player 100 m away leaves the enemy stranded. Within 3.2 s it must be put
            // back 5 to 15 m from the player, with a two-second grace before contact counts.
            g.Me.transform.position += new Vector3(0f, 0f, 100f);
            g.Run(3.2f);
            Assert.True(g.Logged("HUNT recovery: repositioned; contact grace 2 seconds."));
            Assert.InRange(Vector3.Distance(g.Enemy.transform.position, g.Me.Center), 5f, 15f);
        }

        // The rise per second of the Hunt's enemy while it climbs the rock that the player stands on.
        static float ClimbRate(Game g, int pages)
        {
            // Sets the page count before forcing the Hunt so that the climb factor is taken from
            // it.
            g.State.pages = pages;
            g.Press("F10");
            Character enemy = g.Enemy.GetComponent<Character>();
            g.RunUntil(() => enemy.data.isClimbingAnything, 10f);
            float from = enemy.transform.position.y;
            g.Run(0.3f);
            float rate = (enemy.transform.position.y - from) / 0.3f;
            // F11 removes this Hunt's enemy, and the 0.1 s run lets that settle, so the next call
            // starts from no enemy.
            g.Press("F11");
            g.Run(0.1f);
            return rate;
        }

        [Fact]
        public void TheHuntClimbsFasterWithPages()
        {
            using var g = new Game();
            var rock = new GameObject("Rock");
            // A 2 × 2.5 × 2 box centred 1.25 m up spans heights 0 to 2.5, and the player stands on
            // its top. The enemy's knee-height ray (0.5 m) hits the box, so the enemy starts
            // climbing.
            rock.transform.position = new Vector3(0f, 1.25f, -52f);
            rock.transform.localScale = new Vector3(2f, 2.5f, 2f);
            rock.AddComponent<BoxCollider>();
            g.Me.transform.position = new Vector3(0f, 2.5f, -52f);
            g.Run(3f);
            float slow = ClimbRate(g, 0), fast = ClimbRate(g, 24);
            // No pages climb at ClimbSpeed, and all 24 pages double it; the third argument
            // compares to one decimal place.
            Assert.Equal(Character.ClimbSpeed, slow, 1);
            Assert.Equal(2f * Character.ClimbSpeed, fast, 1);
        }

        [Theory]
        [InlineData("FirstKnockoutThenKill", " knocked out.", " KILLED.")]
        [InlineData("KnockoutOnly", " knocked out.", " knocked out.")]
        [InlineData("AlwaysKill", " KILLED.", null)]
        public void ContactOutcomeFollowsTheSetting(string outcome, string first, string second)
        {
            using var g = new Game("[Hunt]\nContactOutcome = " + outcome + "\n");
            g.Run(3f);
            Assert.EndsWith(first, Catch(g));
            Assert.Equal(first == " KILLED.", g.Me.data.dead);
            // A null second outcome marks the case where the first contact kills, so there is no
            // second contact to test.
            if (second == null) return;
            ComeRound(g);
            Assert.EndsWith(second, Catch(g));
        }

        [Fact]
        public void ANewSegmentForgivesTheFirstKnockout()
        {
            using var g = new Game();
            g.Run(3f);
            Assert.EndsWith(" knocked out.", Catch(g));
            ComeRound(g);
            // After the first knockout, the player moves to segment 1's start. Unlike the
            // FirstKnockoutThenKill case above, the next contact must again only knock out.
            MapHandler.Instance.GoToSegment(1);
            g.Me.transform.position = StandInLevel.SegmentOrigin(1) + new Vector3(0f, 0f, -50f);
            g.Run(5.5f);
            Assert.EndsWith(" knocked out.", Catch(g));
        }

        [Fact]
        public void OurEnemyHasItsOwnMaterialLeavesTheStockListAndStockScoutmastersKeepTheirAI()
        {
            using var g = new Game();
            g.Run(3f);
            GameObject prefab = PhotonNetwork.Prefabs["Character_Scoutmaster"];
            // The prefab's material is kept so the test can show it survives while the enemy's
            // copy is destroyed.
            Material stock = prefab.GetComponent<Scoutmaster>().mat;
            g.Press("F9");
            g.Run(0.1f);
            Scoutmaster ours = g.Enemy;
            Material unique = ours.mat;
            Assert.NotEqual(stock, unique);
            Assert.Equal(unique, ours.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
            // The mod's enemy leaves Scoutmaster.AllScoutmasters, while the stock one spawned
            // below stays in it.
            Assert.DoesNotContain(ours, Scoutmaster.AllScoutmasters);

            // Far from the player: the stock AI would bring both near; ours stays where it watches.
            g.Me.transform.position = StandInLevel.SegmentOrigin(1) + new Vector3(0f, 0f, -50f);
            // The player is at segment 1's z 250 and the stock Scoutmaster at z 330, 80 m apart.
            // That is over the stock 40 m limit, so the stock FixedUpdate puts it 10 m from the
            // player, and Update then walks it closer.
            GameObject other = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", StandInLevel.SegmentOrigin(1) + new Vector3(0f, 0f, 30f), Quaternion.identity);
            Vector3 oursAt = ours.transform.position;
            g.Run(1f);
            Assert.Contains(other.GetComponent<Scoutmaster>(), Scoutmaster.AllScoutmasters);
            Assert.InRange(Vector3.Distance(other.transform.position, g.Me.transform.position), 1f, 10.1f);
            // Over the same second, the mod's enemy has not moved at all.
            Assert.Equal(oursAt, ours.transform.position);

            // Seven more seconds end the Watching event. Its enemy and its own material are then
            // destroyed, and they test false as destroyed Unity objects do, while the prefab's
            // material survives.
            g.Run(7f);
            Assert.Equal("Cooldown", g.State.phase);
            Assert.False(ours);
            Assert.False(unique);
            Assert.True(stock);
        }

        [Fact]
        public void StaringAtTheWatcherBringsStaticAndDrowsiness()
        {
            using var g = new Game();
            g.Run(3f);
            g.Press("F9");
            LookAtEnemy(g);
            g.Run(3f);

            float distance = Vector3.Distance(g.Camera.transform.position, g.Enemy.transform.position + Vector3.up * 1.25f);
            // Static opacity falls linearly from 0.12 at 5 m to 0 at 45 m; at 25 m it would be
            // 0.06.
            float opacity = 0.12f * Mathf.InverseLerp(45f, 5f, distance);
            Assert.Contains(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[texture 64x64 over 1920x1080 opacity {0:0.000}]", opacity), Engine.ScreenText);
            // Three seconds of staring add about 0.08 drowsiness per second, so between 0.224 and
            // 0.248.
            Assert.InRange(g.Drowsy, 0.08f * 2.8f, 0.08f * 3.1f);

            // Looking at the point mirrored behind the player turns the gaze fully away. The
            // static must then vanish, and drowsiness holds steady without falling off.
            g.Look(g.Me.transform.position - (g.Enemy.transform.position - g.Me.transform.position));
            float drowsy = g.Drowsy;
            g.Run(5f);
            Assert.DoesNotContain("[texture", Engine.ScreenText);
            Assert.Equal(drowsy, g.Drowsy);

            // Nothing of this during a Hunt.
            g.Press("F10");
            // In a Hunt, the same stare brings neither static nor more drowsiness.
            LookAtEnemy(g);
            g.Run(1f);
            Assert.DoesNotContain("[texture", Engine.ScreenText);
            Assert.Equal(drowsy, g.Drowsy);
        }

        [Theory]
        [InlineData("[Watching]\nEnableStatic = false\n", false)]
        [InlineData("", true)]
        public void NoStaticWhenDisabledOrPhotosensitive(string cfg, bool photosensitive)
        {
            using var g = new Game(cfg);
            // The empty config keeps static on, so only the game's photosensitivity flag disables
            // it in the second case.
            GUIManager.instance.photosensitivity = photosensitive;
            g.Run(3f);
            g.Press("F9");
            LookAtEnemy(g);
            g.Run(3f);
            Assert.DoesNotContain("[texture", Engine.ScreenText);
            // Drowsiness still builds even without static.
            Assert.True(g.Drowsy > 0.2f);
        }

        [Fact]
        public void TheGamesDrowsyScreenEffectIsSkippedWhileTheCurseIsActive()
        {
            using var g = new Game();
            g.Run(3f);
            g.Me.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.4f);
            GUIManager.instance.drowsyFX.Play(0.4f);
            // Looking straight ahead keeps the player from staring, so drowsiness stays at exactly
            // 0.4 while the Watching event runs.
            g.Look(g.Me.transform.position + Vector3.forward);
            g.Press("F9");
            g.Run(1f);
            Assert.Equal(0f, GUIManager.instance.drowsyFX.intensity);
            Assert.DoesNotContain("[drowsy screen effect", Engine.ScreenText);
            Assert.Equal(0.4f, g.Drowsy);

            // Clearing SuppressDrowsyCameraFX at runtime lets the game's effect return within 0.1
            // s.
            g.Plugin.SuppressDrowsyCameraFX.Value = false;
            g.Run(0.1f);
            Assert.Contains("[drowsy screen effect 0.40]", Engine.ScreenText);
        }
    }
}
