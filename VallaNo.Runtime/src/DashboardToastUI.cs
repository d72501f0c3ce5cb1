/*
 * Plays a one-shot toast: it sets the label, slides in from inOffset while fading up and growing
 * from startScale, bounces, holds at full opacity, then slides toward outOffset and parks at the
 * hidden start pose. Each Show stops any running sequence and restarts from the beginning with the
 * new message, so rapid calls restart the animation rather than queuing it. The toast never blocks
 * input, and every phase uses the same unscaled-time Animate step.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;


/// <summary>
/// Minimal "Game Saved" toast with a fast, dashboard-style slide+fade+punch.
/// Uses unscaled time so it works while paused.
/// </summary>
public sealed class DashboardToastUI : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private RectTransform root;
    [SerializeField] private CanvasGroup group;
    [SerializeField] private TMP_Text label;

    [Header("Text")]
    [SerializeField] private string savedText = "Game Saved";

    [Header("Dashboard Motion")]
    [Tooltip("Where the toast starts from (relative to its base position). Example: (420, 0) = from right.")]
    [SerializeField] private Vector2 inOffset = new Vector2(420f, 0f);

    [Tooltip("Where the toast exits to (relative to its base position). Example: (0, 40) = up.")]
    [SerializeField] private Vector2 outOffset = new Vector2(0f, 40f);

    [SerializeField] private float startScale = 0.92f;
    [SerializeField] private float punchScale = 1.03f;

    [Header("Timing (Unscaled)")]
    [SerializeField] private float inDuration = 0.18f;
    [SerializeField] private float punchDuration = 0.10f;
    /// <summary>
    /// With the defaults the toast is on screen for about 0.18 + 0.10 + 1.10 + 0.22 = 1.60 seconds
    /// of real time.
    /// </summary>
    [SerializeField] private float holdDuration = 1.10f;
    [SerializeField] private float outDuration = 0.22f;

    private Coroutine _co;
    private Vector2 _basePos;

    private void Reset()
    {
        root = GetComponent<RectTransform>();
        group = GetComponent<CanvasGroup>();
        if (group == null) group = gameObject.AddComponent<CanvasGroup>();
        label = GetComponentInChildren<TMP_Text>(true);
    }

    private void Awake()
    {
        if (root == null) root = (RectTransform)transform;
        if (group == null)
        {
            group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
        }
        if (label == null) label = GetComponentInChildren<TMP_Text>(true);

        // All offsets are measured from this position, captured once at Awake.
        _basePos = root.anchoredPosition;

        // Start hidden + offset
        group.alpha = 0f;
        group.blocksRaycasts = false;
        group.interactable = false;
        root.anchoredPosition = _basePos + inOffset;
        root.localScale = Vector3.one * startScale;
    }

    public void ShowSaved()
    {
        Show(savedText);
    }

    public void Show(string message)
    {
        // A missing reference turns the call into a no-op.
        if (root == null || group == null || label == null) return;

        // Make it visible immediately (so CanvasGroup alpha etc. works)
        gameObject.SetActive(true);

        label.text = message;

        // A Show during the hold or exit interrupts it, and the new run jumps to alpha 0 at the
        // inOffset pose.
        if (_co != null) StopCoroutine(_co);
        _co = StartCoroutine(Run());
    }

    private IEnumerator Run()
    {
        // Set again on every run so the toast never catches clicks, even if these flags were
        // changed elsewhere.
        group.blocksRaycasts = false;
        group.interactable = false;

        // IN (slide + fade + scale)
        yield return Animate(
            fromAlpha: 0f, toAlpha: 1f,
            fromPos: _basePos + inOffset, toPos: _basePos,
            fromScale: startScale, toScale: 1f,
            duration: inDuration,
            ease: EaseOutCubic
        );

        // PUNCH (tiny scale bounce)
        yield return Animate(
            fromAlpha: 1f, toAlpha: 1f,
            fromPos: _basePos, toPos: _basePos,
            fromScale: 1f, toScale: punchScale,
            duration: punchDuration * 0.5f,
            ease: EaseOutCubic
        );
        // The punch uses half of punchDuration to grow and half to settle back to scale 1.
        yield return Animate(
            fromAlpha: 1f, toAlpha: 1f,
            fromPos: _basePos, toPos: _basePos,
            fromScale: punchScale, toScale: 1f,
            duration: punchDuration * 0.5f,
            ease: EaseInCubic
        );

        // HOLD
        yield return new WaitForSecondsRealtime(holdDuration);

        // OUT
        yield return Animate(
            fromAlpha: 1f, toAlpha: 0f,
            fromPos: _basePos, toPos: _basePos + outOffset,
            fromScale: 1f, toScale: 0.98f,
            duration: outDuration,
            ease: EaseInCubic
        );

        // Reset for reuse
        group.alpha = 0f;
        // Parks the toast off to the side, small and transparent, matching the pose the next Run
        // starts from.
        root.anchoredPosition = _basePos + inOffset;
        root.localScale = Vector3.one * startScale;

        _co = null;
    }

    private IEnumerator Animate(
        float fromAlpha, float toAlpha,
        Vector2 fromPos, Vector2 toPos,
        float fromScale, float toScale,
        float duration,
        Func<float, float> ease)
    {
        // A zero or negative duration jumps to the end pose without waiting a frame.
        if (duration <= 0f)
        {
            group.alpha = toAlpha;
            root.anchoredPosition = toPos;
            root.localScale = Vector3.one * toScale;
            yield break;
        }

        float t = 0f;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            // Unscaled delta keeps the toast moving while the game is paused, and the clamp pins
            // the final frame at progress 1.
            float x = Mathf.Clamp01(t / duration);
            float e = ease != null ? ease(x) : x;

            // Alpha stays within its range through clamped Lerp, while position and scale may
            // follow any overshoot of the ease.
            group.alpha = Mathf.Lerp(fromAlpha, toAlpha, e);
            root.anchoredPosition = Vector2.LerpUnclamped(fromPos, toPos, e);
            float s = Mathf.LerpUnclamped(fromScale, toScale, e);
            root.localScale = Vector3.one * s;

            yield return null;
        }

        group.alpha = toAlpha;
        root.anchoredPosition = toPos;
        root.localScale = Vector3.one * toScale;
    }

    /// <summary>
    /// EaseOutCubic(0.5) is 0.875 and EaseInCubic(0.5) is 0.125.
    /// </summary>
    private static float EaseOutCubic(float x) => 1f - Mathf.Pow(1f - x, 3f);
    private static float EaseInCubic(float x) => x * x * x;
}
