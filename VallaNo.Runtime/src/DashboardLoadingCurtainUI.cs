/*
 * Shows and hides a loading overlay whose label cycles trailing dots, driving a RectTransform and
 * a CanvasGroup from coroutines on unscaled time. Awake records the resting anchored position and
 * parks the panel invisible, non-blocking, shifted by inOffset and shrunk to startScale.
 * ShowLoading and Hide each stop whatever show or hide routine is held in _co and start their own,
 * so the latest call wins. Showing blocks input at once, starts the dot loop, then slides in,
 * fades up and gives a short scale bounce. Hiding stops the dots and input blocking, then animates
 * out from the current pose, so a Hide in the middle of a show does not jump.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;


/// <summary>
/// Loading curtain with a dashboard-style slide+fade+scale (no background image).
/// When visible, it can block clicks behind it.
/// Uses unscaled time so it works while paused.
///
/// Recommended layering: place this under a higher-priority Canvas (e.g. sortingOrder 30)
/// so it overlays the HUD (e.g. a toast dashboard canvas at sortingOrder≈10).
/// </summary>
public sealed class DashboardLoadingCurtainUI : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private RectTransform root;
    [SerializeField] private CanvasGroup group;
    [SerializeField] private TMP_Text label;

    [Header("Loading Text")]
    [SerializeField] private string baseText = "Loading";
    /// <summary>
    /// The inspector keeps at least 0.05 seconds between label updates.
    /// </summary>
    [SerializeField, Min(0.05f)] private float dotsStepSeconds = 0.25f;
    [SerializeField] private int maxDots = 3; // 3 => "Loading..."

    [Header("Dashboard Motion")]
    [SerializeField] private Vector2 inOffset = new Vector2(420f, 0f);
    [SerializeField] private Vector2 outOffset = new Vector2(0f, 40f);
    [SerializeField] private float startScale = 0.92f;
    [SerializeField] private float punchScale = 1.03f;

    [Header("Timing (Unscaled)")]
    [SerializeField] private float inDuration = 0.18f;
    [SerializeField] private float punchDuration = 0.10f;
    [SerializeField] private float outDuration = 0.22f;

    private Coroutine _co;
    private Coroutine _dotsCo;
    private Vector2 _basePos;
    /// <summary>
    /// DotsLoop polls this flag, so clearing it in HideRoutine ends the loop at its next step.
    /// </summary>
    private bool _shown;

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

        // Every offset is measured from this position, which is captured once, so moving the root
        // after Awake is not picked up.
        _basePos = root.anchoredPosition;

        // Start hidden + offset (non-interactive)
        group.alpha = 0f;
        group.blocksRaycasts = false;
        group.interactable = false;
        root.anchoredPosition = _basePos + inOffset;
        root.localScale = Vector3.one * startScale;

        _shown = false;
    }

    public void ShowLoading() => ShowLoading(baseText);

    public void ShowLoading(string text)
    {
        // Without all three references the call does nothing; Hide checks only root and group
        // because it never writes the label.
        if (root == null || group == null || label == null) return;

        gameObject.SetActive(true);

        // Null or empty text falls back to "Loading" and overwrites baseText, so the parameterless
        // overload later reuses the last text given.
        baseText = string.IsNullOrEmpty(text) ? "Loading" : text;

        // ShowRoutine always starts from alpha 0 at the inOffset position, so a Show that
        // interrupts a Hide snaps back to that start pose.
        if (_co != null) StopCoroutine(_co);
        _co = StartCoroutine(ShowRoutine());
    }

    public void Hide()
    {
        if (root == null || group == null) return;

        if (_co != null) StopCoroutine(_co);
        _co = StartCoroutine(HideRoutine());
    }

    private IEnumerator ShowRoutine()
    {
        _shown = true;

        // Blocking is switched on before the fade-in, so clicks behind are caught from the first
        // frame while the panel is still transparent.
        group.blocksRaycasts = true;
        group.interactable = true;

        StartDots();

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
        // The bounce splits punchDuration in two: with 0.10 s it eases out to punchScale 1.03 over
        // 0.05 s, then eases back to 1 over 0.05 s.
        yield return Animate(
            fromAlpha: 1f, toAlpha: 1f,
            fromPos: _basePos, toPos: _basePos,
            fromScale: punchScale, toScale: 1f,
            duration: punchDuration * 0.5f,
            ease: EaseInCubic
        );

        // The panel stays shown after this; only Hide takes it down.
        _co = null;
    }

    private IEnumerator HideRoutine()
    {
        _shown = false;

        StopDots();

        // Input passes through as soon as the hide starts, before the fade finishes.
        group.blocksRaycasts = false;
        group.interactable = false;

        // OUT (slide + fade); keep a slight scale-down for the dashboard feel
        yield return Animate(
            fromAlpha: group.alpha, toAlpha: 0f,
            fromPos: root.anchoredPosition, toPos: _basePos + outOffset,
            fromScale: root.localScale.x, toScale: 0.98f,
            duration: outDuration,
            ease: EaseInCubic
        );

        // Reset for reuse
        group.alpha = 0f;
        // Parks the panel at the entry pose so the next ShowRoutine starts from where it expects.
        root.anchoredPosition = _basePos + inOffset;
        root.localScale = Vector3.one * startScale;

        _co = null;
    }

    private void StartDots()
    {
        if (_dotsCo != null) StopCoroutine(_dotsCo);
        _dotsCo = StartCoroutine(DotsLoop());
    }

    private void StopDots()
    {
        if (_dotsCo != null)
        {
            StopCoroutine(_dotsCo);
            _dotsCo = null;
        }
    }

    private IEnumerator DotsLoop()
    {
        // Counts down from maxDots and wraps when it reaches 0; with maxDots 1 the label always
        // shows one dot, and with 0 or less Max(0, dots) keeps the suffix empty.
        int dots = maxDots;

        while (_shown)
        {
            // max=3: Loading... -> Loading.. -> Loading. -> Loading...
            string suffix = new string('.', Mathf.Max(0, dots));
            label.text = baseText + suffix;

            dots--;
            if (dots <= 0) dots = maxDots;

            // A realtime wait keeps the dots moving while Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(dotsStepSeconds);
        }
    }

    private IEnumerator Animate(
        float fromAlpha, float toAlpha,
        Vector2 fromPos, Vector2 toPos,
        float fromScale, float toScale,
        float duration,
        Func<float, float> ease)
    {
        // A zero or negative duration applies the end pose at once, without waiting a frame.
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
            // Clamping makes the frame that overshoots the duration land exactly on progress 1.
            float x = Mathf.Clamp01(t / duration);
            float e = ease != null ? ease(x) : x;

            // Alpha uses clamped Lerp, while position and scale use LerpUnclamped, so an ease past
            // 0..1 would move and scale beyond the targets but never push alpha out of range.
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
    /// At x = 0.5 EaseOutCubic gives 0.875 (fast start) and EaseInCubic gives 0.125 (slow start).
    /// </summary>
    private static float EaseOutCubic(float x) => 1f - Mathf.Pow(1f - x, 3f);
    private static float EaseInCubic(float x) => x * x * x;
}
