/*
 * Covers the networked side: the host's version check of each player, when and to whom the host
 * publishes state, how a client accepts, rejects and applies it, page use sent from a client,
 * contact messages, the enemy model on a client, and resets on host change, leaving the room or a
 * new map. Messages travel as JSON text on event code 179. PhotonNetwork.Sent records what the
 * plugin sends, and Deliver injects an event as if it came from a given actor. Client makes actor
 * 2 the master before the plugin loads, and HostState builds a two-page state near the local
 * character that tests encode and deliver as the host would.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PagesOfThePeak.Tests
{
    // The roster, the host's state, clients, client collects and contacts, resets.
    public class MultiplayerTests
    {
        /// <summary>
        /// Must match the eventCode that the plugin logs at load; Code + 1 is used below to show
        /// that other codes are ignored.
        /// </summary>
        const byte Code = 179;
        const string RoomStateKey = "QUASADEX.POTP.State";

        static string Json(Message m) => JsonUtility.ToJson(m);
        /// <summary>
        /// Wraps an encoded state in a "state" message carrying its run id, in the form the host
        /// sends.
        /// </summary>
        static string StateJson(RunState s) => Json(new Message { kind = "state", run = s.run, payload = StateWire.Encode(s) });
        static Message Parse(object data) => JsonUtility.FromJson<Message>((string)data);
        /// <summary>
        /// Parses the data of every sent event and keeps the messages of one kind.
        /// </summary>
        static List<Message> Sent(string kind) => PhotonNetwork.Sent.Select(e => Parse(e.Data)).Where(m => m.kind == kind).ToList();
        static GameObject Find(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;

        // This client with Hal (actor 2, modded) as the master.
        static Game Client(string cfg = null)
        {
            // The plugin is not loaded yet, so Hal can be made master first; otherwise the local
            // player would act as host from the first frame.
            var g = new Game(cfg, load: false, offline: false);
            PhotonNetwork.SetMaster(g.Join("Hal", true, 2));
            g.Load();
            // One short run lets the freshly loaded client send its first request.
            g.Run(0.1f);
            return g;
        }

        static RunState HostState(int revision, string run = "r1", int segment = 0)
        {
            var s = new RunState { run = run, revision = revision, segment = segment, phase = "Dormant" };
            Vector3 feet = Character.localCharacter.transform.position;
            // Page 1 is 1.5 m in front of the local character, within reach of Collect. Page 2 is
            // about 14 m away (10 m along x and z), beyond it.
            s.worldPages.Add(new Page { id = 1, segment = segment, position = feet + new Vector3(0f, 0.3f, 1.5f) });
            s.worldPages.Add(new Page { id = 2, segment = segment, position = feet + new Vector3(10f, 0.3f, 10f) });
            return s;
        }

        [Fact]
        public void TheHostWaitsForEveryPlayerToHaveTheBuild()
        {
            // ShowDebugText puts the waiting message on screen, where the test reads it.
            using var g = new Game("[Development]\nShowDebugText = true\n", offline: false);
            g.Run(0.1f);
            Assert.Equal(Game.Build, PhotonNetwork.LocalPlayer.CustomProperties["QUASADEX.POTP.Version"]);
            g.Join("Ann", true, 2);
            g.Run(1f);
            Assert.True(g.Plugin.IsCurseActive);

            // A player without the version property pauses the curse until that player publishes a
            // matching build.
            Player bob = g.Join("Bob", false, 3);
            g.Run(1f);
            Assert.False(g.Plugin.IsCurseActive);
            Assert.Contains("Pages of the Peak 0.1.1 — Waiting for matching mod: Bob", Engine.ScreenText);

            bob.SetCustomProperties(new Hashtable { ["QUASADEX.POTP.Version"] = Game.Build });
            g.Run(1f);
            Assert.True(g.Plugin.IsCurseActive);
        }

        [Fact]
        public void TheHostPublishesOnChangeAndEveryTwoSecondsAndAnswersSyncToItsAskerOnly()
        {
            using var g = new Game(offline: false);
            g.Join("Ann", true, 2);
            g.Run(3f);
            // After three seconds the last event is a broadcast to the other players with no
            // explicit targets. Its text is also stored unchanged in the room property.
            SentEvent last = PhotonNetwork.Sent.Last();
            Assert.Equal(ReceiverGroup.Others, last.Receivers);
            Assert.Null(last.Targets);
            Assert.Equal(g.State.revision, StateWire.Decode(Parse(last.Data).payload).revision);
            Assert.Equal(last.Data, PhotonNetwork.CurrentRoom.CustomProperties[RoomStateKey]);

            // Exactly one more event in two idle seconds is the periodic publish.
            int before = PhotonNetwork.Sent.Count;
            g.Run(2f);
            Assert.Equal(before + 1, PhotonNetwork.Sent.Count);
            g.Collect(g.Unused);
            // Collecting a page publishes at once, with the shared count now 1.
            Assert.Equal(1, StateWire.Decode(Parse(PhotonNetwork.Sent.Last().Data).payload).pages);

            // A sync request from actor 2 is answered with a state message sent to actor 2 alone.
            PhotonNetwork.Deliver(Code, Json(new Message { kind = "sync" }), 2);
            Assert.Equal(new[] { 2 }, PhotonNetwork.Sent.Last().Targets);
            Assert.Equal("state", Parse(PhotonNetwork.Sent.Last().Data).kind);
        }

        [Fact]
        public void AClientAppliesTheHostsStateFromTheEventAndShowsItsPages()
        {
            using var g = Client();
            // The client's only send since loading is a sync request to the master.
            Assert.Equal(ReceiverGroup.MasterClient, PhotonNetwork.Sent.Single().Receivers);
            Assert.Single(Sent("sync"));

            PhotonNetwork.Deliver(Code, StateJson(HostState(2)), 2);
            g.Run(0.2f);
            Assert.True(g.Plugin.IsCurseActive);
            Assert.Equal(2, g.State.revision);
            Assert.NotNull(Find("POTP_CustomPage_1"));
            g.Look(g.State.worldPages[0].position);
            g.Run(0.2f);
            Assert.Contains("[F] Grab Page", Engine.ScreenText);

            // Revision 1 is lower than the held revision 2, so it is ignored.
            PhotonNetwork.Deliver(Code, StateJson(HostState(1)), 2);
            Assert.Equal(2, g.State.revision);

            GameObject old = Find("POTP_CustomPage_1");
            // A new segment replaces the page visuals: the old object is destroyed (Unity's false
            // check), and a new one with the same id appears.
            PhotonNetwork.Deliver(Code, StateJson(HostState(3, segment: 1)), 2);
            g.Run(0.1f);
            Assert.Equal(1, g.State.segment);
            Assert.False(old);
            Assert.NotNull(Find("POTP_CustomPage_1"));

            // With no further state for 5.5 s the client drops the curse and its page visuals.
            g.Run(5.5f);
            Assert.False(g.Plugin.IsCurseActive);
            Assert.Null(Find("POTP_CustomPage_1"));
        }

        [Fact]
        public void AClientAppliesTheRoomPropertyWhenNoEventCame()
        {
            using var g = Client();
            // No event is delivered; the state arrives only through the room property.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomStateKey] = StateJson(HostState(4)) });
            g.Run(0.5f);
            Assert.True(g.Plugin.IsCurseActive);
            Assert.Equal(4, g.State.revision);
        }

        [Fact]
        public void OtherProtocolsEmptyOrBrokenPayloadsAndNonMasterStatesAreRejected()
        {
            using var g = Client();
            g.Join("Eve", true, 3);
            string good = StateJson(HostState(2));
            // Each delivery is wrong in one way: older protocol name, empty payload, undecodable
            // payload, text that is not JSON, a valid state from Eve who is not master, and a
            // valid state on another event code. None may activate the curse.
            PhotonNetwork.Deliver(Code, good.Replace("QUASADEX.PagesOfThePeak.3", "QUASADEX.PagesOfThePeak.2"), 2);
            PhotonNetwork.Deliver(Code, Json(new Message { kind = "state", run = "r1", payload = "" }), 2);
            PhotonNetwork.Deliver(Code, Json(new Message { kind = "state", run = "r1", payload = "bm90IGEgc3RhdGU=" }), 2);
            PhotonNetwork.Deliver(Code, "{not json", 2);
            PhotonNetwork.Deliver(Code, good, 3);
            PhotonNetwork.Deliver(Code + 1, good, 2);
            Assert.False(g.Plugin.IsCurseActive);
            Assert.True(g.Logged("MP EVENT state rejected: payload is empty."));
            Assert.True(g.Logged("MP EVENT state rejected: StateWire decode failed."));

            // The room-property path rejects a foreign protocol too and logs both names.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomStateKey] = good.Replace("QUASADEX.PagesOfThePeak.3", "other") });
            g.Run(0.5f);
            Assert.False(g.Plugin.IsCurseActive);
            Assert.True(g.Logged("MP ROOM SNAPSHOT rejected: protocol=other expected=QUASADEX.PagesOfThePeak.3"));
        }

        [Fact]
        public void AClientsFSendsUseAndSetsTheFallbackProperty()
        {
            using var g = Client();
            PhotonNetwork.Deliver(Code, StateJson(HostState(2)), 2);
            g.Collect(g.State.worldPages[0]);

            Message use = Sent("use").Single();
            Assert.Equal(("r1", 1), (use.run, use.id));
            Assert.Equal(ReceiverGroup.MasterClient, PhotonNetwork.Sent.Last(e => Parse(e.Data).kind == "use").Receivers);
            // Besides the event, the client stores run|id|1 in its own properties as a fallback,
            // and it does not mark the page used until the host's state says so.
            Assert.Equal("r1|1|1", PhotonNetwork.LocalPlayer.CustomProperties["QUASADEX.POTP.Use"]);
            Assert.False(g.State.worldPages[0].used);
        }

        [Fact]
        public void TheHostCollectsForAClientOnceByEventOrByPropertyFallback()
        {
            using var g = new Game(offline: false);
            Player ann = g.Join("Ann", true, 2);
            g.Run(3f);
            Character annCharacter = Character.AllCharacters.Single(c => c.name == "Ann");
            Page first = g.Unused;
            // Ann's character is placed 1 m from the page, close enough for the host to accept her
            // use.
            annCharacter.transform.position = first.position + new Vector3(1f, -0.3f, 0f);
            PhotonNetwork.Deliver(Code, Json(new Message { kind = "use", run = g.State.run, id = first.id }), 2);
            g.Run(0.2f);
            // Repeating the same use 0.2 s later leaves both the shared count and Ann's count at
            // 1.
            PhotonNetwork.Deliver(Code, Json(new Message { kind = "use", run = g.State.run, id = first.id }), 2);
            Assert.Equal(1, g.State.pages);
            Assert.Equal(1, g.State.Owned(2));

            Page second = g.Unused;
            annCharacter.transform.position = second.position + new Vector3(1f, -0.3f, 0f);
            // Here no event is sent; the host finds the use in Ann's property alone and collects
            // the second page for her.
            ann.SetCustomProperties(new Hashtable { ["QUASADEX.POTP.Use"] = g.State.run + "|" + second.id + "|1" });
            g.Run(0.2f);
            Assert.True(second.used);
            Assert.Equal(2, g.State.Owned(2));
        }

        [Theory]
        [InlineData("down")]
        [InlineData("kill")]
        public void ContactMessagesStrikeOnlyTheClientsOwnCharacter(string kind)
        {
            using var g = Client();
            PhotonNetwork.Deliver(Code, StateJson(HostState(2)), 2);
            int mine = g.Me.photonView.ViewID;
            // A contact naming a view id other than this client's character changes nothing.
            PhotonNetwork.Deliver(Code, Json(new Message { kind = kind, run = "r1", id = 2001 }), 2);
            Assert.False(g.Me.data.passedOut || g.Me.data.dead);

            PhotonNetwork.Deliver(Code, Json(new Message { kind = kind, run = "r1", id = mine }), 2);
            Assert.Equal(kind == "down", g.Me.data.passedOut);
            Assert.Equal(kind == "kill", g.Me.data.dead);
        }

        [Fact]
        public void AClientDressesTheHostsEnemyAndPlaysTheAttackWhenTheSerialRises()
        {
            using var g = Client();
            // Spawns the host's enemy with view id 7 and the plugin's marker; the state below
            // names enemy 7 in the Hunt phase at 6 pages.
            PhotonNetwork.Spawn("Character_Scoutmaster", g.Me.transform.position + new Vector3(0f, 0f, 10f), Quaternion.identity, 7, new object[] { Plugin.Guid });
            RunState s = HostState(2);
            s.enemy = 7;
            s.phase = "Hunt";
            s.pages = 6;
            PhotonNetwork.Deliver(Code, StateJson(s), 2);
            g.Run(0.5f);
            GameObject visual = Find("POTP_CustomSlenderVisual");
            Assert.NotNull(visual);
            Assert.True(visual.GetComponentInChildren<AudioSource>().isPlaying);
            Animator animator = visual.GetComponentInChildren<Animator>(true);

            // The master's updates move its enemy here; at sprint pages the model runs.
            Transform enemy = PhotonView.Find(7).transform;
            // Moving the enemy 0.1 m per step stands for the master's position updates; the test
            // expects the run clip at this page count.
            for (int i = 0; i < 20; i++)
            {
                enemy.position += new Vector3(0f, 0f, -0.1f);
                g.Run(0f);
            }
            Assert.Equal("Slender_Run", animator.PlayingClip.name);

            // The revision must rise, or the state would be ignored; attackSerial going from 0 to
            // 1 starts the attack clip.
            s.revision = 3;
            s.attackSerial = 1;
            PhotonNetwork.Deliver(Code, StateJson(s), 2);
            g.Run(0.1f);
            Assert.Equal("Slender_Attack", animator.PlayingClip.name);

            // After the attack the model runs on, though its motion stayed Run.
            for (int i = 0; i < 60; i++)
            {
                enemy.position += new Vector3(0f, 0f, -0.1f);
                g.Run(0f);
            }
            Assert.Equal("Slender_Run", animator.PlayingClip.name);
        }

        [Fact]
        public void AHostChangeOrLeavingTheRoomClearsTheCurse()
        {
            using var g = new Game(offline: false);
            Player ann = g.Join("Ann", true, 2);
            g.Run(3f);
            g.Press("F9");
            string run = g.State.run;
            // Ann becomes master and publishes a state with a different run id. The test expects
            // the curse to restart under it, not carry the old run over.
            PhotonNetwork.SetMaster(ann);
            // Ann's mod restarts the curse and publishes it over our room state.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomStateKey] = StateJson(HostState(1, run: "ann")) });
            g.Run(0.1f);
            Assert.Contains("[Info   :Pages of the Peak] Host changed: curse progress restarts; PEAK match continues.", g.Log);
            Assert.NotEqual(run, g.State.run);
            Assert.True(g.Plugin.IsCurseActive);
            Assert.NotNull(Find("POTP_CustomPage_1"));
            // Leaving the room ends the curse and removes the page visuals.
            PhotonNetwork.LeaveRoom();
            g.Run(0.1f);
            Assert.False(g.Plugin.IsCurseActive);
            Assert.Null(Find("POTP_CustomPage_1"));
        }

        [Fact]
        public void ANewMapRestartsTheCurse()
        {
            using var g = new Game();
            g.Run(3f);
            string run = g.State.run;
            MapSegment[] segments = MapHandler.Instance.segments;
            // The MapHandler is destroyed and a new one with the same segments is made. The plugin
            // must treat it as a new map, so a second "New curse started." line appears.
            Object.Destroy(MapHandler.Instance.gameObject);
            new GameObject("MapHandler").AddComponent<MapHandler>().segments = segments;
            g.Run(1.5f);
            Assert.Equal(2, g.Count("New curse started."));
            Assert.NotEqual(run, g.State.run);
        }
    }
}
