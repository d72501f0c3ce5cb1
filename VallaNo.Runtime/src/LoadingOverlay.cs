/*
 * Lets async code await a Unity AsyncOperation by checking isDone once per yield, with optional
 * cancellation, and supplies a default loading view. The view must be given a canvas and canvas
 * group through Bind, which builds a dimmed full-screen background with a centred percentage
 * label; Show, Hide and SetProgress then only change alpha, active state and label text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace VallaNo.Runtime
{
    /// <summary>Extension for awaiting an AsyncOperation without explicit delegates.</summary>
    public static class AsyncOperationAwait
    {
        /// <summary>
        /// Returns at once if the operation is already done, since cancellation is only checked
        /// between yields.
        /// </summary>
        public static async Task Await(this AsyncOperation op, CancellationToken token = default)
        {
            while (!op.isDone)
            {
                token.ThrowIfCancellationRequested();
                // Yields instead of blocking so the calling thread keeps running while the
                // operation progresses.
                await Task.Yield();
            }
        }
    }

    /// <summary>Default UnityEngine.UI implementation. Can be replaced by any UI stack.</summary>
    [DisallowMultipleComponent]
    public sealed class SMDefaultLoadingView : MonoBehaviour, ISMLoadingView
    {
        private Canvas _canvas;
        private CanvasGroup _cg;
        private Image _bg;
        private Text _label;

        public void Bind(Canvas canvas, CanvasGroup cg)
        {
            _canvas = canvas;
            _cg = cg;
            // BuildUi parents new objects under _canvas, so the canvas must be stored first; each
            // Bind call builds another background and label.
            BuildUi();
        }

        private void BuildUi()
        {
            // Full-screen dim background.
            _bg = new GameObject("BG", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            _bg.transform.SetParent(_canvas.transform, false);
            _bg.color = new Color(0f, 0f, 0f, 0.6f);
            // Lets pointer clicks pass through the dim layer.
            _bg.raycastTarget = false;
            var bgRt = (_bg.transform as RectTransform);
            // Anchors spanning 0 to 1 with zero offsets stretch the background over the whole
            // canvas.
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;

            // Label
            _label = new GameObject("Label", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            _label.transform.SetParent(_bg.transform, false);
            _label.text = "Loading… 0%";
            _label.alignment = TextAnchor.MiddleCenter;
            _label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _label.fontSize = 22;
            _label.color = new Color(0.9f, 0.95f, 1f, 0.95f);
            var lblRt = (_label.transform as RectTransform);
            lblRt.anchorMin = new Vector2(0.5f, 0.5f);
            lblRt.anchorMax = new Vector2(0.5f, 0.5f);
            lblRt.sizeDelta = new Vector2(400, 80f);
            lblRt.anchoredPosition = Vector2.zero;
        }

        public void Show()
        {
            if (_cg) _cg.alpha = 1f;
            gameObject.SetActive(true);
        }

        public void SetProgress(float value01)
        {
            if (_label)
            {
                // For example 0.456 becomes 46, 1.2 gives 120 and is clamped to 100, and negative
                // values show 0.
                int pct = Mathf.Clamp(Mathf.RoundToInt(value01 * 100f), 0, 100);
                _label.text = $"Loading… {pct}%";
            }
        }

        public void Hide()
        {
            if (_cg) _cg.alpha = 0f;
            gameObject.SetActive(false);
        }
    }
}
