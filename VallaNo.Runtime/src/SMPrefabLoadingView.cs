/*
 * Implements a loading view that fades a CanvasGroup in on Show and out on Hide, deactivating the
 * GameObject once the fade-out ends. It also shows clamped progress on an optional Slider. Only
 * one fade coroutine is kept running at a time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace VallaNo.Runtime
{
    [DisallowMultipleComponent]
    public sealed class SMPrefabLoadingView : MonoBehaviour, ISMLoadingView
    {
        [Header("Wire these from your prefab")]
        [SerializeField] private CanvasGroup canvasGroup; // alpha 0..1
        [SerializeField] private Slider progressBar;      // 0..1

        [Header("FX")]
        [SerializeField] private float fadeIn = 0.15f;
        [SerializeField] private float fadeOut = 0.20f;

        private Coroutine fadeCo;

        private void Reset()
        {
            // Unity calls this in the editor when the component is added or reset, picking the
            // first matching component on this object or its children.
            canvasGroup = GetComponentInChildren<CanvasGroup>();
            progressBar = GetComponentInChildren<Slider>();
        }

        public void Show()
        {
            gameObject.SetActive(true);
            // Stopping the running fade keeps Show and Hide from fighting, and the new fade starts
            // from whatever alpha the interrupted one reached.
            if (fadeCo != null) StopCoroutine(fadeCo);
            fadeCo = StartCoroutine(FadeTo(1f, fadeIn));
        }

        public void SetProgress(float value)
        {
            if (progressBar) progressBar.value = Mathf.Clamp01(value);
        }

        public void Hide()
        {
            if (fadeCo != null) StopCoroutine(fadeCo);
            fadeCo = StartCoroutine(FadeAndDisable());
        }

        private IEnumerator FadeTo(float target, float time)
        {
            // Without a CanvasGroup nothing fades, but FadeAndDisable still deactivates the object
            // straight after.
            if (!canvasGroup) yield break;
            float start = canvasGroup.alpha;
            float t = 0f;
            // A time of zero or less skips the loop and snaps alpha to the target. With fadeIn at
            // 0.15 and 60 frames per second, the loop runs about nine frames.
            while (t < time)
            {
                // Unscaled time keeps the fade moving while Time.timeScale is zero.
                t += Time.unscaledDeltaTime;
                canvasGroup.alpha = Mathf.Lerp(start, target, t / time);
                yield return null;
            }
            canvasGroup.alpha = target;
        }

        private IEnumerator FadeAndDisable()
        {
            yield return FadeTo(0f, fadeOut);
            gameObject.SetActive(false); // removes panel while staying in loading scene
        }
    }
}
