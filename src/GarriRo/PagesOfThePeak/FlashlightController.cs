/*
 * Keeps a spot light parented to Camera.main. The light is rebuilt when that camera changes and
 * re-created in LateUpdate if the light or camera is destroyed. Update re-reads offsets and light
 * settings from plugin config every 0.25 s. It rechecks the camera every second, and the L key
 * toggles the light. BeamExposureAt turns the beam's cone angle, distance from the light and line
 * of sight into a 0–1 exposure for a world point.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace PagesOfThePeak
{
    // Local spotlight attached to the main camera, also used for the page exposure test.
    internal sealed class FlashlightController : MonoBehaviour
    {
        Plugin plugin;
        GameObject lightObject;
        Light spot;
        Camera attachedCamera;
        /// <summary>
        /// The user's toggle state. The Light component is only enabled when this is true and
        /// EnableBuiltInFlashlight is also on.
        /// </summary>
        bool isOn;
        float nextCameraCheck;
        float nextSettingsRefresh;
        /// <summary>
        /// The last enabled state written by Update. A change in config then re-applies it without
        /// writing every frame.
        /// </summary>
        bool lastDesiredEnabled;
        public bool IsOn { get { return isOn; } }

        public void Initialize(Plugin owner)
        {
            plugin = owner;
            isOn = plugin.FlashlightStartOn.Value;
            // If there is no main camera yet, EnsureLight returns without a light, and Update
            // keeps retrying.
            EnsureLight();
            ApplySettings();
            SetEnabled(isOn);
        }

        void EnsureLight()
        {
            Camera cam = Camera.main;
            if (!cam) return;
            // The same camera with a live light means nothing to do. A different camera means the
            // old light is destroyed and rebuilt on the new one.
            if (lightObject && attachedCamera == cam) return;
            if (lightObject) Destroy(lightObject);

            attachedCamera = cam;
            lightObject = new GameObject("POTP_CameraFlashlight");
            // Passing false keeps the local transform, so the configured offsets are measured from
            // the camera.
            lightObject.transform.SetParent(cam.transform, false);
            spot = lightObject.AddComponent<Light>();
            spot.type = LightType.Spot;
            spot.renderMode = LightRenderMode.ForcePixel;
            ApplyTransform();
            ApplySettings();
            SetEnabled(isOn);
        }

        void ApplyTransform()
        {
            if (!lightObject || plugin == null) return;
            // The offsets are in camera space: x is right, y is up and z is forward.
            lightObject.transform.localPosition = new Vector3(plugin.FlashlightHorizontalOffset.Value, plugin.FlashlightVerticalOffset.Value, plugin.FlashlightForwardOffset.Value);
            // Identity rotation points the beam along the camera's forward axis.
            lightObject.transform.localRotation = Quaternion.identity;
        }

        void ApplySettings()
        {
            if (!spot || plugin == null) return;
            float kelvin = plugin.FlashlightColorTemperature.Value;
            spot.color = Mathf.CorrelatedColorTemperatureToRGB(kelvin);
            spot.intensity = plugin.FlashlightIntensity.Value;
            spot.range = plugin.FlashlightRange.Value;
            spot.spotAngle = plugin.FlashlightSpotAngle.Value;
            // Keeps the inner cone at least one degree narrower than the outer cone, but never
            // below 1. For example, with spotAngle 60 and inner 70: min(70, max(1, 59)) = 59.
            spot.innerSpotAngle = Mathf.Min(plugin.FlashlightInnerSpotAngle.Value, Mathf.Max(1f, spot.spotAngle - 1f));
            spot.shadows = plugin.FlashlightShadows.Value ? LightShadows.Soft : LightShadows.None;
            spot.shadowStrength = plugin.FlashlightShadowStrength.Value;
            spot.shadowBias = plugin.FlashlightShadowBias.Value;
            spot.shadowNormalBias = plugin.FlashlightShadowNormalBias.Value;
        }

        void SetEnabled(bool value)
        {
            isOn = value;
            if (spot) spot.enabled = value && plugin != null && plugin.EnableBuiltInFlashlight.Value;
        }

        void Update()
        {
            if (plugin == null) return;
            // A missing light or camera forces an immediate check; otherwise the check runs once
            // per second.
            if (!lightObject || !attachedCamera || Time.unscaledTime >= nextCameraCheck)
            {
                nextCameraCheck = Time.unscaledTime + 1f;
                EnsureLight();
            }
            if (Time.unscaledTime >= nextSettingsRefresh)
            {
                nextSettingsRefresh = Time.unscaledTime + 0.25f;
                ApplyTransform();
                ApplySettings();
            }

            Keyboard keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is present. Toggling is ignored while the
            // built-in flashlight is disabled in config.
            if (keyboard != null && plugin.EnableBuiltInFlashlight.Value && keyboard.lKey.wasPressedThisFrame)
            {
                SetEnabled(!isOn);
                plugin.Trace("Flashlight " + (isOn ? "ON" : "OFF"));
            }

            if (spot)
            {
                bool desired = plugin.EnableBuiltInFlashlight.Value && isOn;
                // The second test re-applies the state when something else has changed
                // spot.enabled since the last write.
                if (desired != lastDesiredEnabled || spot.enabled != desired)
                {
                    lastDesiredEnabled = desired;
                    spot.enabled = desired;
                }
            }
        }

        void LateUpdate()
        {
            // Re-attach if the light or its camera went away.
            if (!lightObject || !attachedCamera) EnsureLight();
        }

        // Geometric exposure test for page tinting. A small receiver lift is caller-controlled.
        public float BeamExposureAt(Vector3 worldPoint)
        {
            // Any reason the beam is not actually lit gives zero exposure.
            if (plugin == null || !plugin.EnableBuiltInFlashlight.Value || !isOn || !spot || !spot.enabled || !lightObject)
                return 0f;
            Vector3 origin = lightObject.transform.position;
            Vector3 toPoint = worldPoint - origin;
            float distance = toPoint.magnitude;
            // Points within 1 cm of the light are rejected before dividing by the distance.
            if (distance <= 0.01f || distance > spot.range) return 0f;
            Vector3 dir = toPoint / distance;
            float angle = Vector3.Angle(lightObject.transform.forward, dir);
            // The spot angles are full cone widths, so they are halved to compare with the angle
            // off the axis. For example, spotAngle 60 and inner 40 give outer 30 and inner 20.
            float outer = Mathf.Max(1f, spot.spotAngle * 0.5f);
            float inner = Mathf.Clamp(spot.innerSpotAngle * 0.5f, 0f, outer - 0.01f);
            if (angle >= outer) return 0f;
            // Full exposure inside the inner cone, falling linearly to zero at the outer edge.
            // With the numbers above, an angle of 25 gives 1 - 0.5 = 0.5.
            float cone = angle <= inner ? 1f : 1f - Mathf.InverseLerp(inner, outer, angle);
            float rangeT = Mathf.Clamp01(distance / Mathf.Max(0.01f, spot.range));
            // Quadratic falloff with distance: at half range rangeT is 0.5, so falloff is 0.75,
            // and with cone 0.5 the result is 0.375.
            float falloff = 1f - rangeT * rangeT;
            // Geometry between the light and the point blocks the beam.
            if (!World.ClearSight(origin, worldPoint)) return 0f;
            return Mathf.Clamp01(cone * falloff);
        }

        void OnDestroy() { Dispose(); }
        public void Dispose()
        {
            // Destroys the light object. The references are then cleared so a later call does no
            // further work.
            if (lightObject) Destroy(lightObject);
            lightObject = null;
            spot = null;
            attachedCamera = null;
        }
    }
}
