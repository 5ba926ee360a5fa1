/*
 * Builds a fresh test world for each test and drives it frame by frame through the shared static
 * Engine and PhotonNetwork, which is why test parallelization is switched off for the assembly.
 * The constructor resets that static state, points BepInEx's plugin and config paths at a private
 * temp folder, optionally copies the asset bundles and writes config text, routes every log line
 * into Log, loads the level, joins a room and, unless told not to, loads the plugin. The helpers
 * then move the local character, aim the camera, press keys and add other players. Dispose unloads
 * the plugin, fails the test if the engine recorded any error, and restores the static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PagesOfThePeak.Tests
{
    // The host's part, as the example plays it: the stand-in level, a room, the plugin loaded as
    // BepInEx does, and the player loop.
    internal sealed class Game : IDisposable
    {
        public const string Build = "0.1.1-mpfix5";
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Each Game gets its own folder named from a new GUID, so one test's config and bundle
        /// files cannot reach another test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "potp-" + Guid.NewGuid().ToString("N"));
        public GameObject Manager;
        public Plugin Plugin;

        public Game(string cfg = null, bool bundles = true, bool load = true, bool offline = true)
        {
            // Engine, PhotonNetwork and the chainloader's plugin table are static, so they are
            // cleared first; leftovers from the previous test would otherwise show up in this one.
            Engine.Reset();
            PhotonNetwork.Reset();
            Chainloader.PluginInfos.Clear();
            Paths.PluginPath = Path.Combine(dir, "plugins");
            Paths.ConfigPath = Path.Combine(dir, "config");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            // With bundles false the plugins folder stays empty, which the model tests use to
            // check the fallback visuals.
            if (bundles)
                foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "bundles")))
                    File.Copy(f, Path.Combine(Paths.PluginPath, Path.GetFileName(f)));
            // The config is written before Load, so the plugin reads the edited values when it
            // first binds its settings rather than writing defaults.
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            // Every log line is appended to Log as text; Logged and Count search those lines by
            // substring.
            BepInEx.Logging.Logger.Listener = Log.Add;
            PhotonNetwork.OfflineMode = offline;
            StandInLevel.Load();
            // The room is joined before the plugin loads, so the plugin already starts inside a
            // room.
            PhotonNetwork.JoinRoom("You");
            // Passing load false lets a test arrange things first, such as the airport flag,
            // another master client or removed spawners, and then call Load itself.
            if (load) Load();
        }

        public string CfgPath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        public Character Me => Character.localCharacter;
        public RunState State => Plugin.State;
        public Camera Camera => Camera.main;

        public void Load()
        {
            Manager = new GameObject("BepInEx_Manager");
            // The PluginInfo entry is registered under Plugin.Guid before the component is added,
            // so it already exists when the component starts.
            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(Plugin.Guid, "Pages of the Peak", Plugin.Version) };
            Plugin = Manager.AddComponent<Plugin>();
        }

        public void Unload() => UnityEngine.Object.Destroy(Manager);

        public void Run(float seconds) => Engine.Run(seconds);

        public void RunUntil(Func<bool> done, float seconds)
        {
            // Sixty steps stand for one second, so 10 seconds allows at most 600 steps. done is
            // checked before each step, so if it is already true no frame runs.
            for (int i = 0; i < seconds * 60 && !done(); i++) Engine.Step();
        }

        public void Press(string key)
        {
            // The key is pressed and then exactly one frame is stepped, so the plugin sees the
            // press in that frame.
            Keyboard.current.Press(key);
            Engine.Step();
        }

        public bool Logged(string text) => Log.Any(l => l.Contains(text));
        public int Count(string text) => Log.Count(l => l.Contains(text));

        public void Look(Vector3 at) => Camera.transform.rotation = Quaternion.LookRotation(at - Camera.transform.position, Vector3.up);

        // Stands the player 1.5 m from the page, with a clear view of it, and looks at it.
        public void StandBy(Page page)
        {
            // Tries eight points 1.5 m from the page at 45° steps, each 0.3 m below it, and stops
            // at the first one from which the camera has clear sight. If none is clear, the player
            // is left at the last point, 315°.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                Me.transform.position = page.position + new Vector3(Mathf.Cos(a) * 1.5f, -0.3f, Mathf.Sin(a) * 1.5f);
                if (World.ClearSight(Camera.transform.position, page.position)) break;
            }
            Look(page.position);
        }

        /// <summary>
        /// Picks the first unused page of the current segment; First throws if every page there is
        /// used.
        /// </summary>
        public Page Unused => State.worldPages.First(p => !p.used && p.segment == State.segment);

        public void Collect(Page page)
        {
            StandBy(page);
            Run(0.2f);
            Press("F");
        }

        // Another player in the room, with a character beside ours.
        public Player Join(string name, bool modded, int actor)
        {
            Player p = PhotonNetwork.AddPlayer(actor, name);
            // Only modded players get the version property, and the host compares it with Build
            // before it lets the curse run.
            if (modded) p.SetCustomProperties(new Hashtable { ["QUASADEX.POTP.Version"] = Build });
            // The new character stands 3 m along x from the local one.
            StandInLevel.AddCharacter(name, actor, Me.transform.position + new Vector3(3f, 0f, 0f));
            return p;
        }

        // A small block of rock between two points.
        public static GameObject Wall(Vector3 from, Vector3 to)
        {
            var wall = new GameObject("Wall");
            // A 0.5 m box centred halfway between the two points, so it blocks a sight line that
            // runs straight from one to the other.
            wall.transform.position = Vector3.Lerp(from, to, 0.5f);
            wall.transform.localScale = Vector3.one * 0.5f;
            wall.AddComponent<BoxCollider>();
            return wall;
        }

        /// <summary>
        /// Returns null when no Scoutmaster is one that the plugin counts as its own.
        /// </summary>
        public Scoutmaster Enemy => UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None).FirstOrDefault(s => Plugin.IsOurEnemy(s));

        public float Drowsy => Me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);

        public void Dispose()
        {
            // The plugin is unloaded before the error check, so errors raised during its teardown
            // also fail the test.
            if (Manager) Unload();
            Assert.Empty(Engine.Errors);
            BepInEx.Logging.Logger.Listener = Console.WriteLine;
            PhotonNetwork.Reset();
            Engine.Reset();
            // An IOException while deleting the temp folder is swallowed, so cleanup cannot fail
            // the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
