/*
 * Runs a counter that advances only between StartCounter and StopCounter calls, and shows its
 * value on a TMP label. In the Seconds, UnscaledSeconds and Frames modes, Update adds to the
 * stored value. In the wall-clock mode, a System.Diagnostics.Stopwatch measures elapsed time, and
 * that time is added to startValue when read. GetCurrentValue is the single read point for Value,
 * the events and the label. A coroutine started in OnEnable rewrites the label at a real-time
 * rate, and application pause and focus callbacks can halt and resume the stopwatch.
 */
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Counter that only runs when told to (seconds, unscaled seconds, frames or a wall-clock
    /// stopwatch) and shows its value on a TMP label at a throttled rate.
    /// </summary>
    [AddComponentMenu("Tools/Counter/Call-Controlled Counter (TMP, Wall-Clock Safe)")]
    public class CallControlledCounter : MonoBehaviour
    {
        public enum Mode
        {
            Seconds = 0,
            UnscaledSeconds = 1,
            Frames = 2,
            /// <summary>
            /// In this mode the value field is never advanced: Update skips it and the result is
            /// read from _sw instead.
            /// </summary>
            StopwatchWallClock = 3,
        }

        public enum LabelFormat
        {
            RawNumber = 0,
            Integer = 1,
            Time_mm_ss = 2,
            Time_mm_ss_ff = 3,
            Custom = 4,
        }

        [System.Serializable]
        public class FloatEvent : UnityEvent<float> { }

        [Header("Mode")]
        [SerializeField] private Mode mode = Mode.StopwatchWallClock;

        [Header("Behavior")]
        [SerializeField] private bool startOnEnable;
        [SerializeField] private float startValue;
        /// <summary>
        /// StartCounter uses this flag in every mode, but OnEnable checks it only in stopwatch
        /// mode.
        /// </summary>
        [SerializeField] private bool autoResetOnStart = true;

        [Header("TMP Output")]
        [SerializeField] private TMP_Text label;
        [Tooltip("Update the label this many times per second (UI only). 0 = every frame.")]
        [SerializeField, Min(0f)] private float labelUpdateHz = 20f;

        [Header("Pause/Focus Policy (Stopwatch mode)")]
        [SerializeField] private bool countWhileAppPaused = true;
        [SerializeField] private bool countWhileUnfocused = true;

        [SerializeField] private LabelFormat format = LabelFormat.Time_mm_ss_ff;
        [SerializeField] private string customFormat = "0.00";
        [SerializeField] private string prefix = "";
        [SerializeField] private string suffix = "";

        [Header("State (read-only)")]
        [SerializeField] private bool running;
        /// <summary>
        /// Only meaningful outside stopwatch mode; GetCurrentValue ignores it when the stopwatch is
        /// used.
        /// </summary>
        [SerializeField] private float value;

        [Header("Events")]
        public UnityEvent onStarted;
        public UnityEvent onStopped;
        public UnityEvent onReset;
        public FloatEvent onValueChanged;

        /// <summary>
        /// Created only in stopwatch mode, either here in OnEnable or in StartCounter; while it is
        /// null, GetCurrentValue reports just startValue.
        /// </summary>
        private System.Diagnostics.Stopwatch _sw;
        private Coroutine _labelCoroutine;

        public bool Running => running;
        public float Value => GetCurrentValue();
        public int IntValue => Mathf.RoundToInt(Value);

        private void OnEnable()
        {
            // The Unity bool test also treats a destroyed label as missing; the search includes
            // inactive children.
            if (!label)
                label = GetComponentInChildren<TMP_Text>(true);

            if (mode == Mode.StopwatchWallClock && _sw == null)
                _sw = new System.Diagnostics.Stopwatch();

            // Non-stopwatch modes always reload startValue on enable, clamped to at least 0,
            // whatever autoResetOnStart says. A running stopwatch restarts from zero and keeps
            // ticking, as in ResetCounter.
            if (mode == Mode.StopwatchWallClock)
            {
                if (autoResetOnStart)
                {
                    if (running) _sw.Restart();
                    else _sw.Reset();
                }
            }
            else
            {
                value = Mathf.Max(startValue, 0f);
            }

            RefreshLabel();
            // The null check inside StartLabelUpdater keeps repeated enables from stacking loops,
            // and OnDisable clears the handle so the next enable starts a fresh loop.
            StartLabelUpdater();

            if (startOnEnable)
                StartCounter();
        }

        private void OnDisable()
        {
            StopLabelUpdater();
        }

        private void Update()
        {
            if (running)
            {
                switch (mode)
                {
                    case Mode.Seconds:
                        value += Time.deltaTime;
                        break;
                    case Mode.UnscaledSeconds:
                        value += Time.unscaledDeltaTime;
                        break;
                    case Mode.Frames:
                        value++;
                        break;
                }
            }
            // Fires every frame, even while stopped, so listeners should expect repeated equal
            // values.
            onValueChanged?.Invoke(GetCurrentValue());
        }

        public void StartCounter()
        {
            if (mode == Mode.StopwatchWallClock)
            {
                if (_sw == null) _sw = new System.Diagnostics.Stopwatch();
                // With the reset flag on, a second StartCounter while running restarts the
                // stopwatch from zero. With it off, Start on a running stopwatch changes nothing
                // and the count continues.
                if (autoResetOnStart) _sw.Reset();
                _sw.Start();
            }
            else if (autoResetOnStart)
            {
                // This reload is not clamped, unlike the one in OnEnable, and it also runs when
                // the counter is already running.
                value = startValue;
            }

            // Events and the immediate label refresh happen only on an actual state change, so
            // duplicate calls stay silent.
            if (!running)
            {
                running = true;
                onStarted?.Invoke();
                RefreshLabel();
            }
        }

        public void StopCounter()
        {
            // The stopwatch is stopped even if running is already false, for example after a focus
            // callback restarted it.
            if (mode == Mode.StopwatchWallClock)
                _sw?.Stop();

            if (running)
            {
                running = false;
                onStopped?.Invoke();
                RefreshLabel();
            }
        }

        public void ToggleCounter()
        {
            if (running) StopCounter();
            else StartCounter();
        }

        public void ResetCounter()
        {
            if (mode == Mode.StopwatchWallClock)
            {
                // A running stopwatch restarts from zero and keeps ticking; a stopped one is
                // zeroed and stays stopped. Either way the shown value becomes startValue.
                if (running) _sw?.Restart();
                else _sw?.Reset();
            }
            else
            {
                value = startValue;
            }

            onReset?.Invoke();
            onValueChanged?.Invoke(GetCurrentValue());
            RefreshLabel();
        }

        public void SetStartValue(float v)
        {
            // Other modes pick this up only on the next reset or start. In stopwatch mode it
            // shifts the shown value at once, because it is added on every read.
            startValue = v;
        }

        public void SetValue(float v)
        {
            // The stopwatch value is derived from elapsed time, so there is no stored value to
            // overwrite.
            if (mode == Mode.StopwatchWallClock)
            {
                Debug.LogWarning("[CallControlledCounter] SetValue has no effect in Stopwatch mode.");
                return;
            }
            value = v;
            onValueChanged?.Invoke(GetCurrentValue());
            RefreshLabel();
        }

        public void SetLabel(TMP_Text t)
        {
            label = t;
            RefreshLabel();
        }

        private void OnApplicationPause(bool paused)
        {
            if (mode != Mode.StopwatchWallClock || _sw == null) return;

            // Returning here skips the resume branch. If counting is allowed, the stopwatch was
            // never stopped, and the resume branch only restarts it when running is still set.
            if (paused && !countWhileAppPaused && _sw.IsRunning)
            {
                _sw.Stop();
                return;
            }
            if (!paused && running && !_sw.IsRunning)
                _sw.Start();
        }

        private void OnApplicationFocus(bool focus)
        {
            if (mode != Mode.StopwatchWallClock || _sw == null) return;

            if (!focus && !countWhileUnfocused && _sw.IsRunning)
            {
                _sw.Stop();
                return;
            }
            if (focus && running && !_sw.IsRunning)
                _sw.Start();
        }

        private void StartLabelUpdater()
        {
            if (_labelCoroutine == null)
                _labelCoroutine = StartCoroutine(LabelUpdateLoop());
        }

        private void StopLabelUpdater()
        {
            if (_labelCoroutine != null)
            {
                StopCoroutine(_labelCoroutine);
                _labelCoroutine = null;
            }
        }

        private IEnumerator LabelUpdateLoop()
        {
            while (true)
            {
                // While no label is assigned, the loop polls every frame, so a label given later
                // through SetLabel is picked up without restarting the coroutine.
                if (label != null)
                {
                    RefreshLabel();
                    if (labelUpdateHz <= 0f)
                        yield return null;
                    else
                        yield return new WaitForSecondsRealtime(1f / labelUpdateHz);
                }
                else
                {
                    yield return null;
                }
            }
        }

        private float GetCurrentValue()
        {
            if (mode == Mode.StopwatchWallClock)
            {
                // Example: startValue 5 with 2.5 s elapsed gives 7.5.
                double elapsed = _sw != null ? _sw.Elapsed.TotalSeconds : 0d;
                return (float)(startValue + elapsed);
            }
            return value;
        }

        public void RefreshLabel()
        {
            if (!label) return;
            float v = GetCurrentValue();
            label.text = prefix + FormatValue(v) + suffix;
        }

        private string FormatValue(float v)
        {
            switch (format)
            {
                case LabelFormat.Integer:
                    // Mathf.RoundToInt sends halves to the even integer, so 2.5 shows as 2.
                    return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
                case LabelFormat.Time_mm_ss:
                {
                    // Example: 125.7 floors to 125, which gives 2 minutes and 5 seconds, shown as
                    // "02:05". Minutes are not capped, so long runs show more than two digits.
                    int totalSeconds = Mathf.FloorToInt(v);
                    int minutes = totalSeconds / 60;
                    int seconds = totalSeconds % 60;
                    return string.Format("{0:00}:{1:00}", minutes, seconds);
                }
                case LabelFormat.Time_mm_ss_ff:
                {
                    // Example: 75.456 becomes 7545 hundredths, which gives 1 minute, 75 % 60 = 15
                    // seconds and 45 hundredths, shown as "01:15.45".
                    int hundredths = Mathf.FloorToInt(v * 100f);
                    int minutes = hundredths / 6000;
                    int seconds = hundredths / 100 % 60;
                    int fraction = hundredths % 100;
                    return string.Format("{0:00}:{1:00}.{2:00}", minutes, seconds, fraction);
                }
                case LabelFormat.Custom:
                    // An empty custom format falls back to the same two-decimal pattern as
                    // RawNumber.
                    return v.ToString(string.IsNullOrEmpty(customFormat) ? "0.00" : customFormat, CultureInfo.InvariantCulture);
                case LabelFormat.RawNumber:
                default:
                    return v.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }
    }
}
