/*
 * Hides the Drowsy screen effect while the plugin reports an active curse in the "Watching" phase
 * and the suppression setting is on, leaving the Drowsy status itself alone. Update checks those
 * conditions every frame but clears at most once per 0.15 s of unscaled time. Each clear reads
 * GUIManager's drowsyFX field and calls its parameterless Disable method, both found through
 * reflection. Initialize must run first, because every path reads the owning plugin.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PagesOfThePeak
{
    internal sealed class DrowsyVisualSuppressor : MonoBehaviour
    {
        Plugin plugin;
        System.Reflection.FieldInfo drowsyFxField;
        System.Reflection.MethodInfo disableMethod;
        object lastFx;
        float nextClear;
        bool logged;

        public void Initialize(Plugin owner) { plugin = owner; ResolveMembers(); }

        /// <summary>
        /// Runs on Initialize and again before each clear, so a member not found earlier is looked
        /// up again. Disable is searched on the field's declared type, so it can only resolve after
        /// the field has.
        /// </summary>
        void ResolveMembers()
        {
            if (drowsyFxField == null)
                drowsyFxField = AccessTools.Field(typeof(GUIManager), "drowsyFX");
            if (drowsyFxField != null && disableMethod == null)
                disableMethod = AccessTools.Method(drowsyFxField.FieldType, "Disable", Type.EmptyTypes);
        }

        bool ShouldSuppress()
        {
            // A missing State or config entry makes the result false instead of throwing.
            return plugin != null && plugin.IsCurseActive && plugin.State != null && plugin.State.phase == "Watching"
                && plugin.SuppressDrowsyCameraFX != null && plugin.SuppressDrowsyCameraFX.Value;
        }

        void Update()
        {
            // Once the curse ends we stop touching the camera effect.
            if (!ShouldSuppress()) { logged = false; lastFx = null; return; }
            // Unscaled time keeps the throttle running while the time scale is changed. For
            // example, a clear at 10.00 s blocks the next one until 10.15 s.
            if (Time.unscaledTime < nextClear) return;
            nextClear = Time.unscaledTime + 0.15f;
            ClearCurrentEffect();
        }

        void ClearCurrentEffect()
        {
            ResolveMembers();
            GUIManager g = GUIManager.instance;
            // The `!g` test also treats a destroyed Unity object as missing.
            if (!g || drowsyFxField == null || disableMethod == null) return;
            try
            {
                object fx = drowsyFxField.GetValue(g);
                if (fx == null) return;
                // Disable() clears the screen effect; the Drowsy status itself is untouched.
                disableMethod.Invoke(fx, null);
                lastFx = fx;
                // Update resets `logged` whenever suppression stops, so this trace is written once
                // per stretch of suppression.
                if (!logged)
                {
                    logged = true;
                    plugin.Trace("Drowsy camera FX suppressed through GUIManager.drowsyFX ScreenVFX.Disable(); Drowsy status/meter remains active.");
                }
            }
            catch (Exception e) { plugin.InternalWarn("Drowsy camera FX clear failed safely: " + e.GetBaseException().Message); }
        }

        void OnDestroy() { Dispose(); }
        public void Dispose() { plugin = null; lastFx = null; }
    }
}
