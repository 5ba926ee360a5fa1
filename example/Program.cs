// The start: plays the host's part. It loads the stand-in level, joins a room, loads the plugin as
// BepInEx would and runs the player loop (60 frames a second), taking player input from stdin.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using PagesOfThePeak;

// Paths must be set before the plugin component is added, because the BaseUnityPlugin constructor
// builds its ConfigFile path from Paths.ConfigPath.
string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Paths.PluginPath = Path.Combine(root, "plugins");
Paths.ConfigPath = Path.Combine(root, "config");
Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));

Engine.Reset();
PhotonNetwork.OfflineMode = true;
StandInLevel.Load();
// Joining with the default actor number 1 makes this client both the local player and the master,
// so added players start at actor 2.
PhotonNetwork.JoinRoom("You");
PhotonNetwork.OnSent = sent => Console.WriteLine("NET sent " + sent);

var manager = new GameObject("BepInEx_Manager");
// The plugin's metadata is listed under its GUID before AddComponent runs the plugin's
// constructor, so the entry already exists while the plugin starts.
Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(Plugin.Guid, "Pages of the Peak", Plugin.Version) };
manager.AddComponent<Plugin>();

// screen and player hold the last printed state across commands, so Run prints only changes.
string screen = "", player = "standing";
int nextActor = 2;
Transform camera = Camera.main.transform;
string input;
while ((input = Console.ReadLine()) != null)
{
    string[] w = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    Character me = Character.localCharacter;
    switch (w[0])
    {
        // Seconds become frames at 60 per second, so wait 0.5 runs 30 frames.
        case "wait": Run(F(w[1])); break;
        // Run(0) still steps one frame, which is the frame in which the pressed key reads as
        // pressed.
        case "press": Keyboard.current.Press(w[1]); Run(0); break;
        case "move": me.transform.position = V(w); Run(0); break;
        case "look":
            // Exactly four words means coordinates (look 0 10 5); any other count takes w[1] as an
            // object name, searched among all Transforms.
            Transform named = w.Length == 4 ? null : UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == w[1]);
            if (w.Length != 4 && !named) { Console.WriteLine("? no object named " + w[1]); break; }
            Vector3 at = named ? named.position : V(w);
            camera.rotation = Quaternion.LookRotation(at - camera.position, Vector3.up);
            Run(0);
            break;
        case "segment":
            MapHandler.Instance.GoToSegment(int.Parse(w[1]));
            me.transform.position = StandInLevel.SegmentOrigin(int.Parse(w[1])) + new Vector3(0f, 0f, -50f);
            Run(0);
            break;
        case "join":
            PhotonNetwork.OfflineMode = false;
            Player p = PhotonNetwork.AddPlayer(nextActor++, w[1]);
            if (w.Length > 2 && w[2] == "modded") p.SetCustomProperties(new Hashtable { ["QUASADEX.POTP.Version"] = "0.1.1-mpfix5" });
            // Each new character stands 2 units per actor number beside the local player, so actor
            // 2 appears 4 units along x.
            StandInLevel.AddCharacter(w[1], p.ActorNumber, me.transform.position + new Vector3(2f * p.ActorNumber, 0f, 0f));
            Run(0);
            break;
        case "master": PhotonNetwork.SetMaster(Named(w[1])); Run(0); break;
        case "leave": PhotonNetwork.LeaveRoom(); Run(0); break;
        // Everything after the name goes in unparsed as the event data, with the named player's
        // actor number as sender.
        case "event": PhotonNetwork.Deliver(179, Rest(input, 2), Named(w[1]).ActorNumber); Run(0); break;
        case "prop":
            // The value is the rest of the line, spaces included; the word null removes the key,
            // since the property merge deletes null values.
            var change = new Hashtable { [w[2]] = Rest(input, 3) == "null" ? null : Rest(input, 3) };
            if (w[1] == "room") PhotonNetwork.CurrentRoom.SetCustomProperties(change);
            else Named(w[1]).SetCustomProperties(change);
            Run(0);
            break;
        case "enemy":
            PhotonView view = PhotonView.Find(int.Parse(w[1]));
            Vector3 to = new Vector3(F(w[2]), F(w[3]), F(w[4]));
            if (view) view.transform.position = to;
            else PhotonNetwork.Spawn("Character_Scoutmaster", to, Quaternion.identity, int.Parse(w[1]), new object[] { Plugin.Guid });
            Run(0);
            break;
        case "airport": me.inAirport = true; Run(0); break;
        case "map":
            MapSegment[] segments = MapHandler.Instance.segments;
            // A fresh MapHandler replaces the old one but keeps its segments, and the player
            // leaves the airport for segment 0.
            UnityEngine.Object.Destroy(MapHandler.Instance.gameObject);
            new GameObject("MapHandler").AddComponent<MapHandler>().segments = segments;
            me.inAirport = false;
            me.transform.position = StandInLevel.SegmentOrigin(0) + new Vector3(0f, 0f, -50f);
            Run(0);
            break;
        default: Console.WriteLine("? wait S | press KEY | move X Y Z | look X Y Z | look NAME | segment N | join NAME [modded] | master NAME | leave | event NAME JSON | prop NAME|room KEY VALUE | enemy VIEWID X Y Z | airport | map"); break;
    }
}
UnityEngine.Object.Destroy(manager);

void Run(float seconds)
{
    // At least one frame always runs; rounding turns 0.01 s into 1 frame and 1.26 s into 76.
    int frames = Math.Max(1, (int)Math.Round(seconds * 60));
    for (int i = 1; i <= frames; i++)
    {
        Engine.Step();
        // The screen is sampled every 30 frames and on the last frame, so a change that comes and
        // goes within half a second is never printed.
        if ((i % 30 == 0 || i == frames) && Engine.ScreenText != screen)
        {
            screen = Engine.ScreenText;
            Console.WriteLine("SCREEN " + (screen.Length == 0 ? "(empty)" : screen.Replace("\n", " || ")));
        }
        Character me = Character.localCharacter;
        // With no local character the last state is kept; dead is checked first, so a dead
        // character never reports passed out.
        string now = !me ? player : me.data.dead ? "dead" : me.data.passedOut ? "passed out" : "standing";
        if (now != player) Console.WriteLine("PLAYER " + (player = now));
    }
}

static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
static Vector3 V(string[] w) => new Vector3(F(w[1]), F(w[2]), F(w[3]));
// Splitting into words + 1 pieces keeps spaces in the last piece: with words 2, the line event Bob
// {"a": 1} gives {"a": 1}.
static string Rest(string line, int words) => line.Split(' ', words + 1, StringSplitOptions.RemoveEmptyEntries)[words];
// First throws InvalidOperationException when no player has that nickname, which ends the program.
static Player Named(string name) => PhotonNetwork.PlayerList.First(x => x.NickName == name);
