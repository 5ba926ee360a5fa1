/*
 * Checks that loading binds edited config values, writes the remaining settings to the file, logs
 * the banner and network lines, patches six game methods under the plugin's Harmony ID and adds
 * three controller components. It also checks that unloading removes the patches, the plugin's
 * enemy, the player and room properties, the POTP_ objects, lights and canvases. The Targets array
 * and Patched are shared by both tests. SpawnOurEnemyBeside proves after unload that an enemy
 * carrying the plugin's marker is moved by the game's own AI again.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PagesOfThePeak.Tests
{
    // The plugin loads and unloads.
    public class LoadTests
    {
        /// <summary>
        /// Game methods that the plugin patches with Harmony; the load test expects all of them to
        /// be patched and the unload test expects none.
        /// </summary>
        static readonly MethodBase[] Targets =
        {
            AccessTools.Method(typeof(Scoutmaster), "Start"), AccessTools.Method(typeof(Scoutmaster), "Update"),
            AccessTools.Method(typeof(Scoutmaster), "FixedUpdate"), AccessTools.Method(typeof(Scoutmaster), "OnDestroy"),
            AccessTools.Method(typeof(GUIManager), "DrowsyFX"), AccessTools.Method(typeof(Character), "UpdateVariablesFixed"),
        };

        /// <summary>
        /// GetPatchInfo gives null for a method with no patches, and the ?. and == true turn that
        /// null into false. Only patches owned by Plugin.Guid count.
        /// </summary>
        static bool Patched(MethodBase m) => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Guid) == true;

        static Vector3 SpawnOurEnemyBeside(Game g)
        {
            // The instantiation data carries Plugin.Guid, the same marker that IsOurEnemy is
            // expected to recognise. The enemy is placed 8 m ahead along z.
            GameObject go = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", g.Me.transform.position + new Vector3(0f, 0f, 8f), Quaternion.identity, 0, new object[] { Plugin.Guid });
            Vector3 start = go.transform.position;
            g.Run(1f);
            // Returns how far the enemy moved in one second; the caller treats more than 1 m as
            // the stock AI moving it.
            return go.transform.position - start;
        }

        [Fact]
        public void LoadBindsTheEditedSettingsWritesTheFileAndAppliesEveryPatch()
        {
            // Only two keys are set here, so the [Flashlight] section and StartOn = false in the
            // file show that the plugin writes defaults for everything else.
            using var g = new Game("[Pages]\nPagesPerBiome = 5\n\n[Hunt]\nContactOutcome = AlwaysKill\n");

            Assert.Equal(5, g.Plugin.PageCount.Value);
            Assert.Equal(SlenderContactOutcome.AlwaysKill, g.Plugin.HuntContactOutcome.Value);
            string cfg = File.ReadAllText(g.CfgPath);
            Assert.Contains("PagesPerBiome = 5", cfg);
            Assert.Contains("[Flashlight]", cfg);
            Assert.Contains("StartOn = false", cfg);
            Assert.Contains("[Info   :Pages of the Peak] Loaded Pages of the Peak 0.1.1 MULTIPLAYER FIX 5 PERFORMANCE [0.1.1-mpfix5]. L flashlight; F6 MP diagnostics; F7 pages; F8 debug reward; F9 watch; F10 hunt; F11 reset. F activates pages.", g.Log);
            Assert.Contains("[Info   :Pages of the Peak] POTP NETWORK BUILD=0.1.1-mpfix5 | protocol=QUASADEX.PagesOfThePeak.3 | StateWire=v1 | eventCode=179", g.Log);
            Assert.All(Targets, m => Assert.True(Patched(m), m.Name));
            Assert.NotNull(g.Manager.GetComponent<FlashlightController>());
            Assert.NotNull(g.Manager.GetComponent<DrowsyVisualSuppressor>());
            Assert.NotNull(g.Manager.GetComponent<PagePromptController>());
        }

        [Fact]
        public void UnloadRemovesPatchesEnemyPropertiesVisualsLightAndPrompt()
        {
            using var g = new Game();
            g.Run(3f);
            // After three seconds the curse has begun, and F10 starts the hunt, which spawns the
            // enemy.
            g.Press("F10");
            g.Run(0.5f);
            Assert.NotNull(g.Enemy);
            Assert.Contains(GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name.StartsWith("POTP_"));

            g.Unload();

            Assert.Null(Plugin.Instance);
            Assert.All(Targets, m => Assert.False(Patched(m), m.Name));
            Assert.Empty(GameObject.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None));
            // Both property tables must be empty, so unload has removed the version key and the
            // room state key.
            Assert.Empty(PhotonNetwork.LocalPlayer.CustomProperties);
            Assert.Empty(PhotonNetwork.CurrentRoom.CustomProperties);
            Assert.DoesNotContain(GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name.StartsWith("POTP_"));
            Assert.Empty(GameObject.FindObjectsByType<Light>(FindObjectsSortMode.None));
            Assert.Empty(GameObject.FindObjectsByType<Canvas>(FindObjectsSortMode.None));
            // Without the patch the stock Scoutmaster AI runs again.
            Assert.True(SpawnOurEnemyBeside(g).magnitude > 1f);
        }
    }
}
