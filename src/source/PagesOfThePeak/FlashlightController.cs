/*
 * Puts a local-only spotlight under the main camera, toggled with the L key, and answers how
 * strongly that beam covers a world point. Each Update checks the plugin's enable setting, builds
 * the light and its click sound on first use, re-parents them when the camera changes, and copies
 * clamped config values onto the light. It also keeps the character's own flashlight light
 * switched off. The on/off choice lives in enabledState, while the root object's active flag only
 * reflects visibility, so menus and disabled states can hide the light without losing the choice.
 * BeamExposureAt reads the live light's transform, range and angles, so its answer follows the
 * current settings.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PagesOfThePeak;

/// <summary>
/// PagesOfThePeak's built-in local flashlight. It only exists on the local
/// player's camera and does not publish networking data.
/// </summary>
public sealed class FlashlightController : MonoBehaviour
{
    /// <summary>
    /// Owning plugin; every config read goes through it, and Update hides the light while it is
    /// null, so Initialize must run before the light can appear.
    /// </summary>
    private Plugin owner;
    private Light spotlight;
    /// <summary>
    /// Child of the camera that holds both the Light and the click AudioSource; SetVisible toggles
    /// its active flag and Dispose destroys it.
    /// </summary>
    private GameObject root;
    private AudioSource toggleAudio;
    /// <summary>
    /// Synthesized click, built once by GetToggleClip and reused if the rig is rebuilt.
    /// </summary>
    private AudioClip toggleClip;
    /// <summary>
    /// Reflection handles for reaching the character's own flashlight Light, tried in field,
    /// property, method order by GetNativeFlashlightLight.
    /// </summary>
    private FieldInfo flashlightLightField;
    private PropertyInfo flashlightLightProperty;
    private MethodInfo getFlashlightLightMethod;
    /// <summary>
    /// The player's toggle choice, kept apart from root's active flag so hidden states restore the
    /// previous choice afterwards.
    /// </summary>
    private bool enabledState;

    public void Initialize(Plugin plugin) { owner = plugin; }

    private void Update()
    {
        // Disabled or uninitialized: the light is hidden but enabledState is kept, so re-enabling
        // restores the last choice.
        if (owner == null || !owner.EnableBuiltInFlashlight.Value)
        {
            SetVisible(false);
            return;
        }

        // No camera or local character means there is nothing to attach to, so the light is hidden
        // for this frame.
        Camera camera = Camera.main;
        if (camera == null || Character.localCharacter == null)
        {
            SetVisible(false);
            return;
        }

        // EnsureLight must come first, because UpdateTransform and ApplyLightSettings dereference
        // root and spotlight without null checks.
        EnsureLight(camera.transform);
        UpdateTransform(camera.transform);
        ApplyLightSettings();

        // L is deliberately independent from development/debug F-keys so it is
        // always available for normal gameplay. The input action is unavailable
        // while a PEAK menu/chat box owns keyboard focus.
        if (NativeCompat.PauseMenusAreOpen() || NativeCompat.InputBlockedOrPeakUiOpen())
        {
            // While input is blocked the toggle is not read, but visibility still follows
            // enabledState and the native light is still suppressed.
            SetVisible(enabledState);
            HideNativeBuiltInFlashlight(Character.localCharacter);
            return;
        }

        UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard != null && keyboard.lKey.wasPressedThisFrame)
            SetEnabled(!enabledState, true);
        else
            SetVisible(enabledState);

        // Runs every frame, so the native light stays off even if something enables it again.
        HideNativeBuiltInFlashlight(Character.localCharacter);
    }

    /// <summary>
    /// Creates the rig on the first call; later calls only re-parent it when Camera.main is a
    /// different transform.
    /// </summary>
    private void EnsureLight(Transform hostCamera)
    {
        if (root != null && spotlight != null)
        {
            // The Light sits on root, so re-parenting its transform moves the whole rig;
            // worldPositionStays false keeps the local offsets.
            if (spotlight.transform.parent != hostCamera) spotlight.transform.SetParent(hostCamera, false);
            if (toggleAudio != null && toggleAudio.transform.parent != hostCamera) toggleAudio.transform.SetParent(hostCamera, false);
            return;
        }

        root = new GameObject("PagesOfThePeak_BuiltInFlashlight");
        root.transform.SetParent(hostCamera, false);
        root.layer = hostCamera.gameObject.layer;

        spotlight = root.AddComponent<Light>();
        spotlight.type = LightType.Spot;
        spotlight.renderMode = LightRenderMode.ForcePixel;
        // These raw values are overwritten by the clamped ones in ApplyLightSettings on the same
        // frame. The shadow type is set only here, so a changed shadows setting applies once the
        // rig is rebuilt.
        spotlight.intensity = owner.FlashlightIntensity.Value;
        spotlight.range = owner.FlashlightRange.Value;
        spotlight.spotAngle = owner.FlashlightSpotAngle.Value;
        spotlight.innerSpotAngle = owner.FlashlightInnerSpotAngle.Value;
        spotlight.color = Color.white;
        // With useColorTemperature on, the white color is tinted by colorTemperature, which
        // ApplyLightSettings sets every frame.
        spotlight.useColorTemperature = true;
        spotlight.shadows = owner.FlashlightShadows.Value ? LightShadows.Soft : LightShadows.None;
        spotlight.shadowStrength = owner.FlashlightShadowStrength.Value;
        spotlight.shadowBias = owner.FlashlightShadowBias.Value;
        spotlight.shadowNormalBias = owner.FlashlightShadowNormalBias.Value;
        // All bits set, so the beam lights every layer.
        spotlight.cullingMask = ~0;
        spotlight.enabled = true;

        toggleAudio = root.AddComponent<AudioSource>();
        toggleAudio.playOnAwake = false;
        // A spatialBlend of 0 makes the click fully 2D.
        toggleAudio.spatialBlend = 0f;
        toggleAudio.volume = 0.18f;
        toggleAudio.clip = GetToggleClip();

        UpdateTransform(hostCamera);
    }

    /// <summary>
    /// Re-applied every frame so offset edits take effect live; identity rotation aims the beam
    /// exactly along the camera's forward axis.
    /// </summary>
    private void UpdateTransform(Transform hostCamera)
    {
        root.transform.localPosition = new Vector3(
            owner.FlashlightHorizontalOffset.Value,
            owner.FlashlightVerticalOffset.Value,
            owner.FlashlightForwardOffset.Value
        );
        root.transform.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Clamps each value to the same range its config entry declares; for example, an intensity of
    /// 20 becomes 15.
    /// </summary>
    private void ApplyLightSettings()
    {
        spotlight.intensity = Mathf.Clamp(owner.FlashlightIntensity.Value, 0.25f, 15f);
        spotlight.range = Mathf.Clamp(owner.FlashlightRange.Value, 5f, 100f);
        spotlight.spotAngle = Mathf.Clamp(owner.FlashlightSpotAngle.Value, 15f, 120f);
        spotlight.innerSpotAngle = Mathf.Clamp(owner.FlashlightInnerSpotAngle.Value, 3f, 110f);
        spotlight.colorTemperature = Mathf.Clamp(owner.FlashlightColorTemperature.Value, 2500f, 9000f);
        spotlight.shadowStrength = Mathf.Clamp01(owner.FlashlightShadowStrength.Value);
        spotlight.shadowBias = Mathf.Clamp(owner.FlashlightShadowBias.Value, 0f, 0.5f);
        spotlight.shadowNormalBias = Mathf.Clamp(owner.FlashlightShadowNormalBias.Value, 0f, 2f);
    }

    private void SetEnabled(bool value, bool playClick)
    {
        // If the requested state is already fully in effect, nothing changes and no click plays.
        if (enabledState == value && spotlight != null && root != null && root.activeSelf == value) return;
        enabledState = value;
        SetVisible(value);
        if (playClick && root != null)
        {
            try
            {
                // The same clip is played higher for on and lower for off; the catch keeps an
                // audio failure from blocking the toggle.
                toggleAudio.pitch = value ? 1.12f : 0.95f;
                toggleAudio.PlayOneShot(toggleAudio.clip);
            }
            catch { }
        }
    }

    /// <summary>
    /// Blackout helpers query how strongly the local beam covers a world point.
    /// Returns 1 when no flashlight reveal mode is active.
    /// </summary>
    public float BeamExposureAt(Vector3 worldPoint)
    {
        // A light that is off, disabled or inactive reports 0 whatever the reveal modes are.
        if (!enabledState || spotlight == null || !spotlight.enabled || root == null || !root.activeInHierarchy) return 0f;

        bool pageMode = owner.PageFlashlightRevealMode != null && owner.PageFlashlightRevealMode.Value;
        bool slenderMode = owner.SlenderFlashlightRevealMode != null && owner.SlenderFlashlightRevealMode.Value;
        if (!pageMode && !slenderMode) return 1f;

        Vector3 origin = spotlight.transform.position;
        Vector3 toPoint = worldPoint - origin;
        float distance = toPoint.magnitude;
        // Points beyond 1.2 times the range count as unlit; with the default 80 m range the cutoff
        // is 96 m.
        if (distance > Mathf.Max(0.25f, spotlight.range * 1.2f)) return 0f;

        Vector3 axis = spotlight.transform.forward;
        if (axis.sqrMagnitude < 0.0001f) return 0f;
        axis.Normalize();

        // A point at the beam origin is treated as dead center instead of dividing by nearly zero.
        Vector3 direction = toPoint.sqrMagnitude < 0.0001f ? axis : toPoint / Mathf.Max(0.001f, distance);
        float alignment = Vector3.Dot(axis, direction);
        // The cone test compares cosines: the default 90 degree angle gives a 45 degree half
        // angle, so alignment at or below about 0.707 is outside.
        float outerHalfRad = Mathf.Deg2Rad * Mathf.Max(1f, spotlight.spotAngle * 0.5f);
        float outerCos = Mathf.Cos(outerHalfRad);
        if (alignment <= outerCos) return 0f;

        float innerHalfRad = Mathf.Deg2Rad * Mathf.Max(1f, spotlight.innerSpotAngle * 0.5f);
        float innerCos = Mathf.Cos(innerHalfRad);
        // Inside the inner cone exposure is 1; between the cones it ramps linearly in cosine
        // space. With both angles at 90 there is no ramp.
        float coneExposure = alignment >= innerCos
            ? 1f
            : Mathf.InverseLerp(outerCos, innerCos, alignment);

        float range = Mathf.Max(0.25f, spotlight.range);
        // Slightly forgiving far-end falloff; generous close to the player.
        float distanceExposure = 1f / (1f + Mathf.Max(0f, distance - 2f) * (2.75f / range));
        distanceExposure = Mathf.Clamp01(distanceExposure);
        // Example: at 30 m with range 80, distance exposure is 1 / (1 + 28 × 2.75 / 80) ≈ 0.51.
        // Within 2 m it stays 1.
        float exposure = coneExposure * distanceExposure;

        if (enabledState && spotlight.shadows != LightShadows.None)
        {
            float shadowStrength = Mathf.Clamp01(spotlight.shadowStrength);
            // With shadows on and strength 0.72, exposure is scaled by Lerp(1, 0.78, 0.72) ≈ 0.84.
            exposure *= Mathf.Lerp(1f, 0.78f, shadowStrength);
        }
        return Mathf.Clamp01(exposure);
    }

    private void SetVisible(bool value)
    {
        if (root != null && root.activeSelf != value) root.SetActive(value);
    }

    private void HideNativeBuiltInFlashlight(Character local)
    {
        try
        {
            // The catch swallows any lookup or object error, so this per-frame call cannot stop
            // Update.
            Light nativeLight = GetNativeFlashlightLight(local);
            if (nativeLight == null) return;

            // IMPORTANT: do not SetActive(false) on the whole native FlashlightLOD
            // object. Pitch Black's FlashlightLightPatch expects a child light and
            // calls Object.DestroyImmediate(child.gameObject) inside patched
            // Prefix/Postfix methods; destroying FlashlightLOD then triggers
            // MissingReferenceException while Pitch Black is still executing.
            nativeLight.enabled = false;

            // Some builds use a child renderer for the visible native light shell.
            // Hide renderers, but never disable the native Light/FlashlightLOD object.
            if (local.refs.flashlight != null)
                local.refs.flashlight.TrySetBeamVisualActive(false);
        }
        catch { }
    }

    /// <summary>
    /// Returns the character's own flashlight Light from a CharacterRefs field, else a same-named
    /// property, else GetFlashlightLight on FlashlightLOD. Any failure yields null.
    /// </summary>
    private Light GetNativeFlashlightLight(Character local)
    {
        if (local == null || local.refs == null || local.refs.flashlight == null) return null;
        try
        {
            if (flashlightLightField == null)
            {
                flashlightLightField = AccessTools.Field(typeof(CharacterRefs), "flashlightLight");
                flashlightLightProperty = AccessTools.Property(typeof(CharacterRefs), "flashlightLight");
                getFlashlightLightMethod = AccessTools.Method(typeof(FlashlightLOD), "GetFlashlightLight");
            }
            if (flashlightLightField != null) return (Light)flashlightLightField.GetValue(local.refs);
            if (flashlightLightProperty != null) return (Light)flashlightLightProperty.GetValue(local.refs, null);
            return (Light)getFlashlightLightMethod.Invoke(local.refs.flashlight, null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds a mono click once: 22050 × 1 / 20 = 1102 samples, about 0.05 s at 22050 Hz.
    /// </summary>
    private AudioClip GetToggleClip()
    {
        if (toggleClip != null) return toggleClip;

        const int rate = 22050;
        int samples = rate * 1 / 20;
        float[] buffer = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            float t = i / (float)rate;
            // A linear fade from 1 at the first sample to near 0 at the last, so the click ends
            // softly.
            float envelope = 1f - t / 0.05f;
            // A 920 Hz sine at 0.55 plus a ±0.18 on/off pattern driven by the sample index, both
            // scaled by the envelope.
            buffer[i] = (Mathf.Sin(2f * Mathf.PI * 920f * t) * 0.55f + ((i * 17) % 23 > 11 ? 0.18f : -0.18f)) * envelope;
        }
        var clip = AudioClip.Create("PagesOfThePeak_FlashlightClick", samples, 1, rate, false);
        clip.SetData(buffer, 0);
        toggleClip = clip;
        return toggleClip;
    }

    /// <summary>
    /// Destroying root removes the Light and the AudioSource together.
    /// </summary>
    public void Dispose()
    {
        if (root != null) Destroy(root);
    }
}
