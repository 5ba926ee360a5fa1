/*
 * Makes a custom model follow a Scoutmaster in LateUpdate, copying its position with the
 * configured offset, yaw and scale, and optionally hiding the Scoutmaster's own renderers. It
 * feeds the model's animator a speed derived from the model's own frame-to-frame movement. Plugin
 * calls SetHuntAudio and TriggerAttack on it. The driver destroys itself when the plugin or source
 * disappears, and restores native renderers when destroyed.
 */
using Photon.Pun;
using UnityEngine;

namespace PagesOfThePeak;

/// <summary>
/// Keeps native Scoutmaster physics/AI alive while driving a custom visual and
/// optional spatial audio from PEAK's movement/attack state. The native
/// Scoutmaster renders are forcibly hidden after attach so the replacement is
/// isolated and cannot pop back into view every frame.
/// </summary>
public sealed partial class SlenderVisualDriver : MonoBehaviour
{
    private Transform source;
    private Animator sourceAnimator;
    private Renderer[] nativeRenderers;
    private bool hideNativeSourceVisual;

    private Animator visualAnimator;
    private Renderer[] visualRenderers;
    private Vector3 lastPosition;
    /// <summary>
    /// Last state played by PlayStateOnce; this sentinel matches no state, so the next play is
    /// allowed.
    /// </summary>
    private string currentState = "__uninitialized__";
    private float cooldown;
    private float attackUntil;
    /// <summary>
    /// Throttle time for SetVisualsVisible.
    /// </summary>
    private float nextVisibilityApply;

    public void Initialize(Transform hostScoutmaster, Animator sourceAnimatorValue, Renderer[] nativeRendererList, bool hideNative)
    {
        source = hostScoutmaster;
        sourceAnimator = sourceAnimatorValue;
        nativeRenderers = nativeRendererList;
        hideNativeSourceVisual = hideNative;
        visualAnimator = GetComponentInChildren<Animator>(true);
        visualRenderers = GetComponentsInChildren<Renderer>(true);
        lastPosition = transform.position;
    }

    private void LateUpdate()
    {
        // Losing the plugin or the source destroys the visual; OnDestroy then re-enables the
        // native renderers.
        if (Plugin.Instance == null || source == null)
        {
            Destroy(gameObject);
            return;
        }

        // If the host scoutmaster is deactivated, hide the visual with it.
        if (!source.gameObject || !source.gameObject.activeInHierarchy)
        {
            SetVisualsVisible(false);
            return;
        }

        transform.position = source.position + Vector3.up * Plugin.Instance.SlenderVisualYOffset.Value;
        transform.rotation = source.rotation * Quaternion.Euler(0f, Plugin.Instance.SlenderVisualYaw.Value, 0f);
        transform.localScale = Vector3.one * Plugin.Instance.SlenderVisualScale.Value;

        if (hideNativeSourceVisual)
        {
            // Re-hidden every frame in case something re-enables the native renderers.
            SetNativeVisualsHidden(true);
        }
        SetVisualsVisible(true);

        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        // Speed in m/s of the visual itself: 0.05 m in a 0.0167 s frame is about 3 m/s. The 0.0001
        // floor avoids dividing by zero.
        float speed = (transform.position - lastPosition).magnitude / dt;
        lastPosition = transform.position;

        // Animator parameters differ between builds; failures are ignored.
        SetFloat("Speed", speed);
        SetFloat("Horizontal", speed);
        SetFloat("Vertical", UnityEngine.Random.Range(-0.15f, 0.15f));
        SetBool("Moving", speed > 0.05f);

        cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);
        // When the attack window ends, currentState resets so the next TriggerAttack can play
        // Attack again.
        if (attackUntil > 0f && Time.time >= attackUntil)
        {
            attackUntil = 0f;
            currentState = "__uninitialized__";
        }
    }

    public void SetHuntAudio(bool hunting)
    {
        UpdateAudioState(hunting);
    }

    public void TriggerAttack(float seconds)
    {
        attackUntil = Time.time + Mathf.Max(0.1f, seconds);

        // Each pair sets the first trigger that exists, so animators using either name respond.
        if (!TrySetTrigger("Attack")) TrySetTrigger("Attack1");
        if (!TrySetTrigger("Slap")) TrySetTrigger("Hit");
        if (!TrySetTrigger("LowKick")) TrySetTrigger("Kick");
        PlayStateOnce("Attack");
    }

    private void OnDestroy()
    {
        SetNativeVisualsHidden(false);
        SetVisualsVisible(false);
    }

    private void SetVisualsVisible(bool visible)
    {
        // Applies at most every 0.1 s; a call inside that window is skipped whatever value it asks
        // for.
        if (nextVisibilityApply > Time.time) return;
        nextVisibilityApply = Time.time + 0.1f;

        foreach (Renderer renderer in visualRenderers)
        {
            if (renderer && renderer.enabled != visible) renderer.enabled = visible;
        }
    }

    private void SetNativeVisualsHidden(bool hidden)
    {
        foreach (Renderer renderer in nativeRenderers)
        {
            if (renderer) renderer.enabled = !hidden;
        }
    }

    private void SetFloat(string name, float value)
    {
        if (visualAnimator == null) return;
        try { visualAnimator.SetFloat(name, value); } catch { }
    }

    private void SetBool(string name, bool value)
    {
        if (visualAnimator == null) return;
        try { visualAnimator.SetBool(name, value); } catch { }
    }

    private bool TrySetTrigger(string name)
    {
        // Scans the parameter list first and returns whether a matching trigger was set.
        if (visualAnimator == null) return false;
        try
        {
            // SetTrigger does not throw for a missing parameter.
            foreach (AnimatorControllerParameter parameter in visualAnimator.parameters)
            {
                if (parameter.type != AnimatorControllerParameterType.Trigger || parameter.name != name) continue;
                visualAnimator.SetTrigger(name);
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    private void PlayStateOnce(string stateName)
    {
        // Skipped while the 0.05 s cooldown runs or when the same state is already current.
        if (visualAnimator == null || cooldown > 0f || currentState == stateName) return;
        try
        {
            visualAnimator.Play(stateName, 0, 0f);
            currentState = stateName;
            cooldown = 0.05f;
        }
        catch
        {
        }
    }
}
