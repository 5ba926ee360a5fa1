/*
 * Makes a custom model follow and stand in for a native character body. Initialize picks an anchor
 * renderer, can hide the native renderers, records the base material colors, sets up looping 3D
 * hunt audio, and replaces the animator's controller with a playable graph that plays clips found
 * by name. Each LateUpdate samples the anchor about 30 times a second, smooths it, moves and turns
 * the model, darkens its materials by flashlight exposure, fades the hunt audio and picks a clip
 * from the smoothed horizontal speed. OnDestroy stops the audio, frees the graph and restores the
 * colors and native renderers. Initialize must run before the first LateUpdate, because with no
 * follow target, no body and no native renderers the object destroys itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace PagesOfThePeak
{
    internal sealed class SlenderVisualDriver : MonoBehaviour
    {
        private enum MotionMode { Idle, Walk, Run }

        /// <summary>
        /// The target passed to Initialize, used as the last-resort anchor and as the base for
        /// facingCorrection.
        /// </summary>
        private Transform fallbackFollow;
        private Character body;
        private Animator animator;
        private Renderer[] nativeRenderers = Array.Empty<Renderer>();
        private Renderer[] customRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// Chosen in Initialize; the center of its bounds is the preferred anchor.
        /// </summary>
        private Renderer anchorRenderer;
        private bool hideNative;
        private float nextRevealSample;
        private float nextRendererPrepare;
        private float nextAnchorSample;
        /// <summary>
        /// Refreshed at most 30 times a second; between samples the filter keeps easing toward the
        /// same value.
        /// </summary>
        private Vector3 sampledAnchor;
        private float nextAudioSettings;
        /// <summary>
        /// Keyed by shared material, so changing a color affects every renderer that uses that
        /// material, and OnDestroy writes these originals back.
        /// </summary>
        private readonly Dictionary<Material, Color> baseMaterialColors = new Dictionary<Material, Color>();
        private Vector3 filteredAnchor;
        private Vector3 lastFilteredAnchor;
        /// <summary>
        /// The gap between the model and the anchor at setup, held fixed while following.
        /// </summary>
        private Vector3 anchorOffset;
        private bool initializedAnchor;
        private float smoothedPlanarSpeed;
        private float idleCandidateTime;
        private bool runPreferred;
        private bool huntAudioWanted;
        private float huntAudioGain;
        /// <summary>
        /// 1 means full color and lower values darken the materials.
        /// </summary>
        private float currentReveal = 1f;
        private float targetReveal = 1f;
        /// <summary>
        /// -1 means nothing has been applied yet, so the first reveal pass always writes the
        /// materials.
        /// </summary>
        private float lastAppliedReveal = -1f;
        private float lastAppliedAudioVolume = -1f;
        private MotionMode motionMode;
        private AnimationClip idleClip, walkClip, runClip, attackClip;
        /// <summary>
        /// Rebuilt on every clip change.
        /// </summary>
        private PlayableGraph animationGraph;
        private AnimationClip currentClip;
        /// <summary>
        /// Until Time.time passes this, motion changes do not replace the attack clip.
        /// </summary>
        private float attackUntil;
        private Quaternion facingCorrection = Quaternion.identity;
        private AudioSource[] huntAudioSources = Array.Empty<AudioSource>();

        public void Initialize(Transform target, Animator targetAnimator, Renderer[] sourceRenderers, bool hideSourceRenderers)
        {
            fallbackFollow = target;
            body = target ? target.GetComponent<Character>() : null;
            animator = targetAnimator;
            nativeRenderers = sourceRenderers ?? Array.Empty<Renderer>();
            // Includes inactive children; these are the model's own renderers, kept apart from the
            // native ones.
            customRenderers = GetComponentsInChildren<Renderer>(true).Where(r => r).ToArray();
            hideNative = hideSourceRenderers;
            float best = -1f;
            foreach (Renderer r in nativeRenderers)
            {
                if (!r) continue;
                try
                {
                    float score = r.bounds.size.sqrMagnitude;
                    // Prefer skinned mesh bounds.
                    if (r is SkinnedMeshRenderer) score += 1000000f;
                    // Example: a skinned renderer with squared bounds size 4 scores 1000004 and
                    // beats any static renderer scoring under 1000000. A renderer whose bounds
                    // throw is skipped.
                    if (score > best) { best = score; anchorRenderer = r; }
                }
                catch { }
            }

            // Only sources that already have a clip are kept, and only these are ever faded or
            // played.
            huntAudioSources = GetComponentsInChildren<AudioSource>(true).Where(a => a && a.clip).ToArray();
            ConfigureHuntAudio();
            CaptureCustomMaterialColors();
            PrepareNativeRenderers();
            // Seeding every anchor field here stops the first LateUpdate from seeing a jump or a
            // false speed.
            Vector3 initial = GetRawAnchor();
            sampledAnchor = initial;
            filteredAnchor = initial;
            lastFilteredAnchor = initial;
            anchorOffset = transform.position - initial;
            initializedAnchor = true;

            // Preserve the native body's authored rotation relative to the target.
            if (fallbackFollow)
            {
                facingCorrection = Quaternion.Inverse(fallbackFollow.rotation) * transform.rotation;
            }

            // Without an animator, no clips are found, so attacks and motion modes do nothing.
            if (!animator) return;
            animator.applyRootMotion = false;
            // Root motion is off, so only the anchor-following code in LateUpdate moves the
            // transform.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            AnimationClip[] clips = controller
                ? controller.animationClips.Where(c => c).Distinct().ToArray()
                : Array.Empty<AnimationClip>();
            // A clip is matched by a case-insensitive substring of its name, the first match in
            // controller order wins, and any of the four may stay null.
            idleClip = FindClip(clips, "idle");
            walkClip = FindClip(clips, "walk");
            runClip = FindClip(clips, "run");
            attackClip = FindClip(clips, "attack");

            // A playable graph plays the source clips directly
            // without the original controller.
            animator.runtimeAnimatorController = null;
            // Forced, so idle starts even though no clip has played yet.
            PlayClip(idleClip, true);
        }

        private static AnimationClip FindClip(AnimationClip[] clips, string keyword)
        {
            return clips.FirstOrDefault(c =>
                c && c.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Applies fixed 3D playback settings and the configured distances, keeping maxDistance at
        /// least 0.1 above minDistance; for example, min 5 and max 2 give max 5.1.
        /// </summary>
        private void ConfigureHuntAudio()
        {
            Plugin plugin = Plugin.Instance;
            foreach (AudioSource source in huntAudioSources)
            {
                if (!source) continue;
                source.Stop();
                source.enabled = true;
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.dopplerLevel = 0.15f;
                source.spread = 0f;
                source.priority = 96;
                if (plugin != null)
                {
                    source.minDistance = Mathf.Max(0.1f, plugin.SlenderHuntAudioMinDistance.Value);
                    source.maxDistance = Mathf.Max(
                        source.minDistance + 0.1f,
                        plugin.SlenderHuntAudioMaxDistance.Value);
                }
                // Start at zero so the hunt audio fades in.
                source.volume = 0f;
            }
        }

        public void SetHuntAudio(bool value)
        {
            huntAudioWanted = value;
        }

        /// <summary>
        /// Gain moves toward 1 or 0 at 1/fade per second, so a 0.35 s fade reaches full gain in
        /// 0.35 s. Distances are re-read every 0.5 s of unscaled time.
        /// </summary>
        private void UpdateHuntAudio(float dt)
        {
            Plugin plugin = Plugin.Instance;
            bool enabled = plugin != null && plugin.EnableSlenderAudio.Value && huntAudioWanted;
            float fade = plugin != null
                ? Mathf.Max(0.02f, plugin.SlenderHuntAudioFadeSeconds.Value)
                : 0.35f;
            float previousGain = huntAudioGain;
            huntAudioGain = Mathf.MoveTowards(huntAudioGain, enabled ? 1f : 0f, dt / fade);

            bool refreshSettings = Time.unscaledTime >= nextAudioSettings;
            if (refreshSettings)
                nextAudioSettings = Time.unscaledTime + 0.5f;
            float targetVolume = (plugin != null
                ? plugin.SlenderHuntAudioVolume.Value
                : 0.8f) * huntAudioGain;

            // Skip AudioSource writes when the volume barely changed.
            bool volumeChanged = lastAppliedAudioVolume < 0f ||
                                 Mathf.Abs(targetVolume - lastAppliedAudioVolume) > 0.002f ||
                                 Mathf.Abs(huntAudioGain - previousGain) > 0.002f;

            foreach (AudioSource source in huntAudioSources)
            {
                if (!source || !source.clip) continue;
                if (refreshSettings && plugin != null)
                {
                    source.minDistance = Mathf.Max(0.1f, plugin.SlenderHuntAudioMinDistance.Value);
                    source.maxDistance = Mathf.Max(
                        source.minDistance + 0.1f,
                        plugin.SlenderHuntAudioMaxDistance.Value);
                }
                if (volumeChanged)
                    source.volume = targetVolume;
                if (enabled && !source.isPlaying) source.Play();
                // A source stops only after the gain has nearly reached zero, so the fade-out is
                // still heard.
                if (!enabled && huntAudioGain <= 0.001f && source.isPlaying) source.Stop();
            }

            if (volumeChanged)
                lastAppliedAudioVolume = targetVolume;
        }

        public void SetRunPreferred(bool value)
        {
            runPreferred = value;
        }

        /// <summary>
        /// The attack lasts the longer of visibleSeconds and the clip length capped at 0.9 s; a 1.4
        /// s clip gives 0.9 s, and a 0.2 s clip gives 0.45 s.
        /// </summary>
        public void TriggerAttack(float visibleSeconds = 0.45f)
        {
            if (!animator || !attackClip) return;
            float clipSeconds = attackClip.length > 0f ? Mathf.Min(attackClip.length, 0.9f) : visibleSeconds;
            attackUntil = Time.time + Mathf.Max(visibleSeconds, clipSeconds);
            PlayClip(attackClip, force: true);
        }

        /// <summary>
        /// Returns early when the same clip is current and no attack window is open, unless forced;
        /// otherwise it tears down and rebuilds the graph. Game time is used, so playback follows
        /// the time scale.
        /// </summary>
        private void PlayClip(AnimationClip clip, bool force = false)
        {
            if (!animator || !clip) return;
            if (!force && currentClip == clip && Time.time >= attackUntil) return;

            if (animationGraph.IsValid()) animationGraph.Destroy();
            animationGraph = PlayableGraph.Create("POTP_SlenderAnimation");
            animationGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            AnimationPlayableOutput output =
                AnimationPlayableOutput.Create(animationGraph, "POTP Slender Animation", animator);
            AnimationClipPlayable playable = AnimationClipPlayable.Create(animationGraph, clip);
            // Foot and playable IK are disabled for these clips.
            playable.SetApplyFootIK(false);
            playable.SetApplyPlayableIK(false);
            output.SetSourcePlayable(playable);
            animationGraph.Play();
            currentClip = clip;
        }

        /// <summary>
        /// Stores one entry per distinct shared material, preferring _BaseColor over _Color and
        /// using white when neither exists.
        /// </summary>
        private void CaptureCustomMaterialColors()
        {
            baseMaterialColors.Clear();
            foreach (Renderer rend in customRenderers)
            {
                if (!rend) continue;
                foreach (Material m in rend.sharedMaterials)
                {
                    if (!m || baseMaterialColors.ContainsKey(m)) continue;
                    Color c = Color.white;
                    if (m.HasProperty("_BaseColor")) c = m.GetColor("_BaseColor");
                    else if (m.HasProperty("_Color")) c = m.GetColor("_Color");
                    baseMaterialColors[m] = c;
                }
            }
        }

        /// <summary>
        /// Exposure is sampled every 0.05 s at a point 0.65 units above the anchor. Example: dark
        /// visibility 0.1, exposure 0.3 and boost 2 give 0.6, so the target reveal is 0.1 + 0.9 *
        /// 0.6 = 0.64. Material writes are skipped when the change is under 0.003.
        /// </summary>
        private void ApplyFlashlightReveal(Vector3 anchor, float dt)
        {
            Plugin plugin = Plugin.Instance;
            bool applyReveal = plugin != null && plugin.UseSlenderBlackoutRendering();

            if (applyReveal && Time.unscaledTime >= nextRevealSample)
            {
                nextRevealSample = Time.unscaledTime + 0.05f;
                Vector3 chest = anchor + Vector3.up * 0.65f;
                float exposure = plugin.FlashlightExposureAt(chest);
                exposure = Mathf.Clamp01(exposure * plugin.SlenderFlashlightRevealBoost.Value);
                targetReveal = Mathf.Lerp(plugin.SlenderDarkVisibility.Value, 1f, exposure);
            }
            else if (!applyReveal)
            {
                targetReveal = 1f;
            }

            float fadeSpeed = plugin != null ? plugin.SlenderRevealFadeSpeed.Value : 10f;
            currentReveal = Mathf.MoveTowards(currentReveal, targetReveal, dt * fadeSpeed);

            // With blackout rendering off and full color already applied, there is nothing left to
            // write.
            if (!applyReveal && currentReveal >= 0.999f && lastAppliedReveal >= 0.999f)
                return;

            if (lastAppliedReveal >= 0f && Mathf.Abs(currentReveal - lastAppliedReveal) < 0.003f)
                return;

            lastAppliedReveal = currentReveal;

            foreach (KeyValuePair<Material, Color> kvp in baseMaterialColors)
            {
                Material m = kvp.Key;
                if (!m) continue;
                Color baseColor = kvp.Value;
                Color revealed = new Color(
                    baseColor.r * currentReveal,
                    baseColor.g * currentReveal,
                    baseColor.b * currentReveal,
                    baseColor.a);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", revealed);
                if (m.HasProperty("_Color")) m.SetColor("_Color", revealed);
                // Emission is forced off so a darkened material cannot still glow.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
            }
        }

        /// <summary>
        /// Called again every 0.5 s from LateUpdate so that hiding is reasserted. Only the anchor
        /// renderer updates its skinned bounds offscreen, so its bounds keep tracking the animated
        /// body while hidden.
        /// </summary>
        private void PrepareNativeRenderers()
        {
            foreach (Renderer renderer in nativeRenderers)
            {
                if (!renderer) continue;

                // Keep the renderer enabled for its bounds while hiding it.
                if (hideNative)
                {
                    renderer.enabled = true;
                    renderer.forceRenderingOff = true;
                }

                if (renderer is SkinnedMeshRenderer skinnedRenderer)
                {
                    skinnedRenderer.updateWhenOffscreen = renderer == anchorRenderer;
                }
            }
        }

        /// <summary>
        /// Fails when there is no anchor renderer, it is inactive, its center is not finite, or
        /// reading its bounds throws.
        /// </summary>
        private bool TryRendererAnchor(out Vector3 anchor)
        {
            anchor = default;
            Renderer source = anchorRenderer;
            if (!source || !source.gameObject.activeInHierarchy) return false;
            try
            {
                Bounds bounds = source.bounds;
                Vector3 center = bounds.center;
                if (float.IsNaN(center.x) || float.IsNaN(center.y) || float.IsNaN(center.z) ||
                    float.IsInfinity(center.x) || float.IsInfinity(center.y) || float.IsInfinity(center.z))
                    return false;
                anchor = center;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries the anchor renderer first, then the body center, then the follow target, and
        /// finally this object's own position.
        /// </summary>
        private Vector3 GetRawAnchor()
        {
            if (TryRendererAnchor(out Vector3 rendererAnchor)) return rendererAnchor;
            if (body && body.IsInitialized) return body.Center;
            return fallbackFollow ? fallbackFollow.position : transform.position;
        }

        /// <summary>
        /// Repeating the same mode does nothing unless the attack clip is current, so after an
        /// attack the loop clip starts again. During an attack window the mode is stored, but the
        /// clip is not switched. A missing walk clip falls back to run, and the reverse.
        /// </summary>
        private void SetMotionMode(MotionMode mode)
        {
            if (mode == motionMode && currentClip != attackClip) return;
            motionMode = mode;
            if (Time.time < attackUntil) return;
            switch (mode)
            {
                case MotionMode.Walk: PlayClip(walkClip ?? runClip); break;
                case MotionMode.Run: PlayClip(runClip ?? walkClip); break;
                default: PlayClip(idleClip); break;
            }
        }

        /// <summary>
        /// Uses hysteresis: above 0.30 the model walks or runs at once, below 0.11 it goes idle
        /// only after more than 0.30 s, and between the two the mode and the idle timer are left
        /// unchanged.
        /// </summary>
        private void UpdateMotionMode(float dt)
        {
            if (Time.time < attackUntil) return;
            bool moving = smoothedPlanarSpeed > 0.30f;
            bool quiet = smoothedPlanarSpeed < 0.11f;
            if (moving)
            {
                idleCandidateTime = 0f;
                SetMotionMode(runPreferred ? MotionMode.Run : MotionMode.Walk);
            }
            else if (quiet)
            {
                idleCandidateTime += dt;
                if (idleCandidateTime > 0.30f)
                {
                    idleCandidateTime = 0f;
                    SetMotionMode(MotionMode.Idle);
                }
            }
        }

        private void LateUpdate()
        {
            // Once the follow target, the body and every native renderer are gone, the model has
            // nothing to follow.
            if (!fallbackFollow && !body)
            {
                if (nativeRenderers.All(r => !r))
                {
                    Destroy(gameObject);
                    return;
                }
            }

            if (Time.unscaledTime >= nextRendererPrepare)
            {
                nextRendererPrepare = Time.unscaledTime + 0.5f;
                PrepareNativeRenderers();
            }

            if (Time.unscaledTime >= nextAnchorSample)
            {
                nextAnchorSample = Time.unscaledTime + (1f / 30f);
                sampledAnchor = GetRawAnchor();
            }

            Vector3 rawAnchor = sampledAnchor;
            if (!initializedAnchor)
            {
                filteredAnchor = rawAnchor;
                lastFilteredAnchor = rawAnchor;
                anchorOffset = transform.position - rawAnchor;
                initializedAnchor = true;
            }

            // The floor keeps the speed division below from dividing by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);

            // A sudden large jump is treated as a reset, not as movement.
            Vector3 pathVector = rawAnchor - filteredAnchor;
            // A jump of more than 4.5 units snaps the filter to the new anchor and zeroes the
            // speed.
            bool teleported = pathVector.magnitude > 4.5f;
            if (teleported)
            {
                filteredAnchor = rawAnchor;
                lastFilteredAnchor = rawAnchor;
                smoothedPlanarSpeed = 0f;
            }
            else
            {
                // 1 - exp(-k * dt) is frame-rate independent.
                const float filterRate = 18f;
                // At 60 fps, dt is 1/60, so alpha = 1 - exp(-0.3) ≈ 0.26 of the remaining gap per
                // frame.
                float filterAlpha = 1f - Mathf.Exp(-filterRate * dt);
                filteredAnchor = Vector3.Lerp(filteredAnchor, rawAnchor, filterAlpha);
            }

            Vector3 frameVelocity = filteredAnchor - lastFilteredAnchor;
            Vector3 planarVelocity = new Vector3(frameVelocity.x, 0f, frameVelocity.z);
            // Horizontal speed of the filtered anchor in units per second, smoothed below at a
            // rate of 7.
            float rawPlanarSpeed = planarVelocity.magnitude / dt;
            const float speedRate = 7f;
            float speedAlpha = 1f - Mathf.Exp(-speedRate * dt);
            smoothedPlanarSpeed = Mathf.Lerp(smoothedPlanarSpeed, rawPlanarSpeed, speedAlpha);

            // Follow the filtered anchor, keeping the initial offset.
            transform.position = filteredAnchor + anchorOffset;
            ApplyFlashlightReveal(filteredAnchor, dt);
            UpdateHuntAudio(dt);

            // Turning happens only on non-teleport frames with more than about 0.022 units of
            // horizontal motion, and facingCorrection keeps the authored offset.
            if (!teleported && planarVelocity.sqrMagnitude > 0.0005f)
            {
                Quaternion facing = Quaternion.LookRotation(planarVelocity.normalized, Vector3.up) * facingCorrection;
                float turnAlpha = 1f - Mathf.Exp(-12f * dt);
                transform.rotation = Quaternion.Slerp(transform.rotation, facing, turnAlpha);
            }

            // Must come after the velocity has been used, because the next frame measures from
            // here.
            lastFilteredAnchor = filteredAnchor;

            if (animator) UpdateMotionMode(dt);
        }

        /// <summary>
        /// The materials are shared, so the captured colors are written back here; otherwise the
        /// darkened colors would stay on them.
        /// </summary>
        private void OnDestroy()
        {
            foreach (AudioSource source in huntAudioSources)
            {
                if (source) source.Stop();
            }
            if (animationGraph.IsValid()) animationGraph.Destroy();
            foreach (KeyValuePair<Material, Color> kvp in baseMaterialColors)
            {
                Material m = kvp.Key;
                if (!m) continue;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", kvp.Value);
                if (m.HasProperty("_Color")) m.SetColor("_Color", kvp.Value);
            }
            // Restore the native renderers.
            foreach (Renderer renderer in nativeRenderers)
            {
                if (!renderer) continue;
                try { renderer.forceRenderingOff = false; renderer.enabled = true; }
                catch { }
            }
        }
    }
}
