/*
 * Holds the built-in save hooks. GradientHook saves and loads its own Gradient field through
 * SerializableGradient, while TypeHook_Color and TypeHook_Int32 convert values of one exact type
 * to and from strings. Each type hook registers one instance with AutoSaveHookRegistry at
 * subsystem registration.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Builtins
{
    /// <summary>
    /// Both methods ignore ctx and work only on the serialized target field; a load whose
    /// conversion gives null leaves target unchanged.
    /// </summary>
    public class GradientHook : MonoBehaviour, Runtime.IAutoSaveHook
    {
        [SerializeField] private Gradient target;

        public string OnSave(Component ctx)
        {
            var s = new VallaNo.Runtime.SerializableGradient(target);
            return JsonUtility.ToJson(s);
        }

        public void OnLoad(Component ctx, string json)
        {
            var s = JsonUtility.FromJson<VallaNo.Runtime.SerializableGradient>(json);
            var g = s?.ToGradient();
            if (g != null) target = g;
        }
    }

    public sealed class TypeHook_Color : Runtime.IAutoSaveTypeHook
    {
        /// <summary>
        /// Matches only the exact Color type, so other color types are not handled by this hook.
        /// </summary>
        public bool CanHandle(Type type) => type == typeof(UnityEngine.Color);

        public string Serialize(object value)
        {
            // A null value gives "{}", which Deserialize hands to JsonUtility rather than mapping
            // back to null.
            return value == null ? "{}" : UnityEngine.JsonUtility.ToJson(value);
        }

        public object Deserialize(string json, Type type)
        {
            return string.IsNullOrEmpty(json) ? null : UnityEngine.JsonUtility.FromJson(json, type);
        }

        public IEnumerable<string> ExtraUsings => Array.Empty<string>();

        /// <summary>
        /// The exact-type check keeps out a second instance if registration runs again while the
        /// registry still holds one.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reg()
        {
            if (!VallaNo.Runtime.AutoSaveHookRegistry.TypeHooks.Any(h => h.GetType() == typeof(TypeHook_Color)))
                VallaNo.Runtime.AutoSaveHookRegistry.RegisterTypeHook(new TypeHook_Color());
        }
    }

    public sealed class TypeHook_Int32 : Runtime.IAutoSaveTypeHook
    {
        public bool CanHandle(Type type) => type == typeof(System.Int32);

        public string Serialize(object value)
        {
            // JsonUtility writes no bare number, so the integer is written as its own text.
            return value == null ? "{}" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: the text "42" parses to 42, and text that is not an integer falls through to
        /// JsonUtility.FromJson.
        /// </summary>
        public object Deserialize(string json, Type type)
        {
            // Empty or null JSON gives null rather than a default value; the "{}" of a null value
            // still goes to JsonUtility.
            return string.IsNullOrEmpty(json) ? null : int.TryParse(json, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i) ? i : UnityEngine.JsonUtility.FromJson(json, type);
        }

        public IEnumerable<string> ExtraUsings => Array.Empty<string>();

        /// <summary>
        /// Registers the same way as the Color hook, skipping registration when an instance of this
        /// exact type is already present.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reg()
        {
            if (!VallaNo.Runtime.AutoSaveHookRegistry.TypeHooks.Any(h => h.GetType() == typeof(TypeHook_Int32)))
                VallaNo.Runtime.AutoSaveHookRegistry.RegisterTypeHook(new TypeHook_Int32());
        }
    }
}
