/*
 * Records the starting colour of each distinct shared material under the object. Every 0.05 s of
 * unscaled time it samples flashlight exposure just above the object and maps it to a target
 * brightness between the configured dark level and 1. It then fades toward that target at the
 * configured speed and writes the scaled colours back. The writes go to shared materials, so every
 * renderer using them shows the tint. Turning reveal off restores full brightness and disables the
 * component; destruction writes the recorded colours back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PagesOfThePeak
{
    // Dims the page's materials in darkness and brightens them under the flashlight.
    internal sealed class PageVisualController : MonoBehaviour
    {
        /// <summary>
        /// Keyed by shared material, holding the colour captured before any tinting.
        /// </summary>
        readonly Dictionary<Material, Color> baseColors = new Dictionary<Material, Color>();
        Plugin plugin;
        float nextExposureSample;
        float currentVisibility = 1f;
        float targetVisibility = 1f;
        bool lastRevealEnabled;
        /// <summary>
        /// Negative means nothing has been applied yet, so the next ApplyVisibility always writes.
        /// </summary>
        float lastAppliedVisibility = -1f;

        public void Initialize(Plugin owner) { plugin = owner; CaptureColors(); }

        public void SetRevealEnabled(bool value)
        {
            if (!value)
            {
                targetVisibility = 1f;
                currentVisibility = 1f;
                ApplyVisibility(1f, true);
                enabled = false;   // full brightness, no per-frame tint work
            }
            else
            {
                enabled = true;
                // A next-sample time of 0 makes the next Update sample at once and use a fixed
                // 0.05 s step.
                nextExposureSample = 0f;
                lastAppliedVisibility = -1f;
            }
        }

        void CaptureColors()
        {
            baseColors.Clear();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (!r) continue;
                Material[] mats = r.sharedMaterials;
                foreach (Material m in mats)
                {
                    // A material shared by several renderers is captured only once.
                    if (!m || baseColors.ContainsKey(m)) continue;
                    Color c = Color.white;
                    // _BaseColor is preferred over _Color, and white is used when neither exists.
                    if (m.HasProperty("_BaseColor")) c = m.GetColor("_BaseColor");
                    else if (m.HasProperty("_Color")) c = m.GetColor("_Color");
                    baseColors[m] = c;
                }
            }
        }

        void ApplyVisibility(float visibility, bool force = false)
        {
            // Skips material writes when brightness moved by less than 0.004 since the last write,
            // unless forced.
            if (!force && lastAppliedVisibility >= 0f && Mathf.Abs(visibility - lastAppliedVisibility) < 0.004f)
                return;
            lastAppliedVisibility = visibility;
            foreach (var kv in baseColors)
            {
                Material m = kv.Key;
                if (!m) continue;
                Color c = kv.Value;
                // Only RGB is scaled and alpha is kept: base (0.8, 0.6, 0.4) at visibility 0.5
                // becomes (0.4, 0.3, 0.2).
                c = new Color(c.r * visibility, c.g * visibility, c.b * visibility, c.a);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                // Emission is cleared and its keyword disabled, so the page cannot glow in
                // darkness.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
            }
        }

        void Update()
        {
            if (plugin == null) return;
            if (Time.unscaledTime < nextExposureSample) return;
            // nextExposureSample minus 0.05 is the previous sample time, so elapsed is the real
            // gap. For example, a sample at 2.00 s followed by an Update at 2.07 s gives elapsed
            // 0.07.
            float elapsed = nextExposureSample <= 0f ? 0.05f : Mathf.Max(0.001f, Time.unscaledTime - (nextExposureSample - 0.05f));
            nextExposureSample = Time.unscaledTime + 0.05f;

            Vector3 sample = transform.position + Vector3.up * 0.15f;
            float exposure = plugin.FlashlightExposureAt(sample);
            exposure = Mathf.Clamp01(exposure * plugin.PageFlashlightRevealBoost.Value);
            // Example: dark level 0.2, exposure 0.5 and boost 2 clamp to 1, so the target is 1.
            // With a fade speed of 2 and elapsed 0.05, brightness moves by 0.1 per sample.
            targetVisibility = Mathf.Lerp(plugin.PageDarkVisibility.Value, 1f, exposure);
            currentVisibility = Mathf.MoveTowards(currentVisibility, targetVisibility, elapsed * plugin.PageRevealFadeSpeed.Value);
            ApplyVisibility(currentVisibility, false);
        }

        void OnDestroy()
        {
            // Writes the captured colours back to the colour properties so the shared materials
            // keep no leftover tint.
            foreach (var kv in baseColors)
            {
                Material m = kv.Key;
                if (!m) continue;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", kv.Value);
                if (m.HasProperty("_Color")) m.SetColor("_Color", kv.Value);
            }
        }
    }
}
