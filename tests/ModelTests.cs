/*
 * Exercises the visuals loaded from the asset bundles: the custom Slender model laid over the
 * enemy, page models and their placement settings, the camera flashlight, and the reveal modes in
 * which pages or the Slender model stay dark until the beam reaches them. Objects are found by
 * exact name across all transforms. Brightness reads the red channel of the first renderer's
 * _BaseColor, so the dark states show as 0.03 or 0.02 and lit ones as 1. Most tests run three
 * seconds so the curse and its pages exist, then press F9 or F10 to bring out the enemy.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace PagesOfThePeak.Tests
{
    // The custom Slender and page models, the flashlight and what its beam reveals.
    public class ModelTests
    {
        /// <summary>
        /// Returns null when no transform has exactly this name.
        /// </summary>
        static GameObject Find(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;
        static GameObject SlenderVisual => Find("POTP_CustomSlenderVisual");
        /// <summary>
        /// true includes inactive children; the name is null when the animator is playing no clip.
        /// </summary>
        static string Clip => SlenderVisual.GetComponentInChildren<Animator>(true).PlayingClip?.name;
        static float Brightness(GameObject visual) => visual.GetComponentInChildren<Renderer>().sharedMaterial.GetColor("_BaseColor").r;
        static Light Flashlight => Find("POTP_CameraFlashlight").GetComponent<Light>();

        [Fact]
        public void TheSlenderModelReplacesTheNativeVisualAndAnimatesWithTheEnemy()
        {
            using var g = new Game();
            Assert.Contains("[Info   :Pages of the Peak] Custom Slender bundle ready: pagesofthepeak_slender | prefab=assets/pagesofthepeak/slender/slender.prefab", g.Log);
            g.Run(3f);
            g.Press("F9");
            g.Run(1f);
            // The native skinned mesh is kept but has rendering forced off, so only the custom
            // model is drawn.
            Assert.True(g.Logged("Custom Slender visual attached. Tracking 1 native renderers."));
            Assert.True(g.Enemy.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
            Material m = SlenderVisual.GetComponentInChildren<Renderer>().sharedMaterial;
            Assert.Equal("Universal Render Pipeline/Lit", m.shader.name);
            Assert.False(m.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(0f, m.GetColor("_EmissionColor").r);
            // While idle the model must sit within 5 cm of the enemy.
            Assert.True(Vector3.Distance(SlenderVisual.transform.position, g.Enemy.transform.position) < 0.05f);
            Assert.Equal("Slender_Idle", Clip);
            AudioSource audio = SlenderVisual.GetComponentInChildren<AudioSource>();
            Assert.False(audio.isPlaying);

            // Setting the shared page count to 2 and pressing F10 starts a hunt at that threat
            // level; the test then expects the walk clip and playing audio.
            g.Run(7f);
            g.State.pages = 2;
            g.Press("F10");
            g.Run(1f);
            Assert.Equal("Slender_Walk", Clip);
            audio = SlenderVisual.GetComponentInChildren<AudioSource>();
            Assert.True(audio.isPlaying);
            // The third argument compares to three decimal places.
            Assert.Equal(0.7f, audio.volume, 3);
            // While the enemy moves, the model may trail it by up to 0.5 m.
            Assert.True(Vector3.Distance(SlenderVisual.transform.position, g.Enemy.transform.position) < 0.5f);
            // Waits up to 10 s, which is 600 frames, for the first attack.
            g.RunUntil(() => g.State.attackSerial > 0, 10f);
            Assert.Equal("Slender_Attack", Clip);
        }

        [Fact]
        public void WithoutTheBundlesTheNativeVisualsStay()
        {
            // Without bundles both warnings are logged, the native renderer stays visible, and
            // pages use the POTP_Page_ fallback name instead of POTP_CustomPage_.
            using var g = new Game(bundles: false);
            Assert.Contains("[Warning:Pages of the Peak] Custom Slender model enabled, but pagesofthepeak_slender was not found under BepInEx/plugins. Native Scoutmaster visual will be used.", g.Log);
            Assert.Contains("[Warning:Pages of the Peak] Custom page models enabled, but pagesofthepeak_pages was not found. Falling back to the PEAK scroll/paper visual.", g.Log);
            g.Run(3f);
            g.Press("F9");
            g.Run(1f);
            Assert.Null(SlenderVisual);
            Assert.False(g.Enemy.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
            Assert.NotNull(Find("POTP_Page_1"));
        }

        [Fact]
        public void PagesUseTheCustomModelsWithTheConfiguredPlacement()
        {
            // Scale 4, a lift of 0.5 m and a 90° pitch, checked one by one below.
            using var g = new Game("[Page Model]\nScale = 4\nVerticalOffset = 0.5\nPitchOffset = 90\n");
            Assert.True(g.Logged("Custom page bundle ready: pagesofthepeak_pages | root assets=3 | renderers=3"));
            g.Run(3f);

            GameObject[] visuals = g.State.worldPages.Select(p => Find("POTP_CustomPage_" + p.id)).ToArray();
            Assert.All(visuals, v => Assert.NotNull(v));
            Page first = g.State.worldPages[0];
            // The model sits exactly 0.5 m above the page position, from VerticalOffset.
            Assert.Equal(first.position + Vector3.up * 0.5f, visuals[0].transform.position);
            Assert.Equal(Vector3.one * 4f, visuals[0].transform.localScale);
            // A forward y of -1 means each model is pitched to face straight down, from
            // PitchOffset = 90.
            Assert.All(visuals, v => Assert.Equal(-1f, v.transform.forward.y, 3));
            // Each model's rotated up vector is flattened onto the ground plane and its angle to
            // world forward is rounded to whole degrees. More than one distinct angle means the
            // pages are not all turned the same way.
            int yaws = visuals.Select(v => System.Math.Round(Vector3.Angle(Vector3.forward, Vector3.Scale(v.transform.rotation * Vector3.up, new Vector3(1, 0, 1))))).Distinct().Count();
            Assert.True(yaws > 1);
            // Different renderer names show that more than one of the bundle's three models is
            // used.
            Assert.True(visuals.Select(v => v.GetComponentInChildren<Renderer>().name).Distinct().Count() > 1);

            Material m = visuals[0].GetComponentInChildren<Renderer>().sharedMaterial;
            Assert.Equal("Universal Render Pipeline/Lit", m.shader.name);
            Assert.False(m.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(0f, m.GetFloat("_EnvironmentReflections"));
        }

        [Fact]
        public void TheFlashlightIsASpotOnTheCameraThatLTogglesWithLiveSettings()
        {
            using var g = new Game();
            Light light = Flashlight;
            Assert.Equal(LightType.Spot, light.type);
            Assert.Same(g.Camera.transform, light.transform.parent);
            Assert.False(light.enabled);

            g.Press("L");
            Assert.True(light.enabled);
            Assert.Contains("[Info   :Pages of the Peak] Flashlight ON", g.Log);
            // The settings are changed at run time, and 0.3 s later the light has taken them on.
            // At 2500 K the colour is warm, so red exceeds blue.
            g.Plugin.FlashlightIntensity.Value = 3f;
            g.Plugin.FlashlightRange.Value = 20f;
            g.Plugin.FlashlightColorTemperature.Value = 2500f;
            g.Run(0.3f);
            Assert.Equal(3f, light.intensity);
            Assert.Equal(20f, light.range);
            Assert.True(light.color.r > light.color.b);
            g.Press("L");
            Assert.False(light.enabled);
            Assert.Contains("[Info   :Pages of the Peak] Flashlight OFF", g.Log);
        }

        [Fact]
        public void StartOnLightsItUnlessTheBuiltInFlashlightIsDisabled()
        {
            // StartOn alone would light it, but with the built-in flashlight disabled it stays off
            // and L toggles nothing, so no ON or OFF line is logged.
            using var g = new Game("[Flashlight]\nStartOn = true\nEnableBuiltInFlashlight = false\n");
            g.Run(0.1f);
            Assert.False(Flashlight.enabled);
            g.Press("L");
            Assert.False(g.Logged("Flashlight O"));
            // Enabling the setting at run time lights the flashlight, because StartOn still
            // applies.
            g.Plugin.EnableBuiltInFlashlight.Value = true;
            g.Run(0.1f);
            Assert.True(Flashlight.enabled);
        }

        [Fact]
        public void RevealModeKeepsPagesDarkUntilTheBeamReachesThem()
        {
            using var g = new Game("[Page Model]\nFlashlightRevealMode = true\n");
            g.Run(3f);
            Page page = g.Unused;
            GameObject visual = Find("POTP_CustomPage_" + page.id);
            g.StandBy(page);
            g.Run(0.5f);
            // The page is in view but the beam is off, so it stays at the dark value.
            Assert.Equal(0.03f, Brightness(visual), 3);

            g.Press("L");
            g.Run(0.5f);
            Assert.Equal(1f, Brightness(visual), 3);

            // Me * 2 - page equals Me + (Me - page), a point beyond the player on the far side
            // from the page, so the beam points away from it.
            g.Look(g.Me.transform.position * 2f - page.position);
            g.Run(0.5f);
            Assert.Equal(0.03f, Brightness(visual), 3);

            g.Look(page.position);
            // The camera aims at the page again, but a wall now blocks the beam, so the page stays
            // dark.
            Game.Wall(g.Camera.transform.position, page.position);
            g.Run(0.5f);
            Assert.Equal(0.03f, Brightness(visual), 3);
        }

        [Theory]
        [InlineData("[Slender Model]\nAutoLightingCompatibility = false\nFlashlightRevealMode = true\n", false)]
        [InlineData("", true)]
        public void SlenderBlackoutIsChosenManuallyOrByAPitchBlackPlugin(string cfg, bool pitchBlack)
        {
            using var g = new Game(cfg);
            // The second case registers a plugin under the PitchBlack key only after the plugin
            // has loaded, so the test expects the check to happen when the visual is attached.
            if (pitchBlack) Chainloader.PluginInfos["PitchBlack"] = new PluginInfo { Metadata = new BepInPlugin("someone.pitch_black", "Pitch Black", "1.0.0") };
            g.Run(3f);
            g.Press("F9");
            g.Run(1f);
            Assert.True(g.Logged("Slender lighting mode: BLACKOUT / flashlight reveal"));
            Assert.Equal(0.02f, Brightness(SlenderVisual), 3);

            // Aims 0.65 m above the enemy's feet so the beam hits the model's body.
            g.Look(g.Enemy.transform.position + Vector3.up * 0.65f);
            g.Press("L");
            g.Run(0.5f);
            Assert.Equal(1f, Brightness(SlenderVisual), 3);
        }

        [Fact]
        public void WithoutPitchBlackTheSlenderKeepsNormalLighting()
        {
            using var g = new Game();
            g.Run(3f);
            g.Press("F9");
            g.Run(1f);
            Assert.True(g.Logged("Slender lighting mode: NORMAL PEAK day-night lighting | Auto=True | PitchBlackDetected=False"));
            Assert.Equal(1f, Brightness(SlenderVisual), 3);
        }
    }
}
