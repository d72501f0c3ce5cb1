using UnityEngine;
using VallaNo.Runtime;

namespace VallaNo.Builtins
{
    public class AnimationCurveHook : MonoBehaviour, IAutoSaveHook
    {
        /// <summary>
        /// Only this field is swapped on load; objects holding the old curve instance keep the old
        /// keys.
        /// </summary>
        [SerializeField] private AnimationCurve curve; // reference to the curve you want to save/load

        public string OnSave(Component ctx)
        {
            // convert AnimationCurve to a serializable JSON string via SerializableCurve
            var s = new SerializableCurve(curve);
            return JsonUtility.ToJson(s);
        }
        public void OnLoad(Component ctx, string json)
        {
            // JsonUtility throws on malformed text; here that exception is not caught, so it
            // reaches the caller.
            var s = JsonUtility.FromJson<SerializableCurve>(json);
            var loaded = s?.ToAnimationCurve(); // SerializableCurve is the wrapper class
            if (loaded != null)
                curve = loaded; // replace the curve with the loaded one
        }
    }
}
