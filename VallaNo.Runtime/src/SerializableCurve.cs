/*
 * Converts an AnimationCurve into a plain serializable form and back. It keeps each key's time,
 * value and tangents, plus the two wrap modes stored as ints.
 */
using System;
using UnityEngine;

namespace VallaNo.Runtime
{
[Serializable]
public class SerializableCurve
{
    public KeyframeData[] keys;
    /// <summary>
    /// Stored as an int and cast back to WrapMode in ToAnimationCurve, so any value written here
    /// must be a valid WrapMode.
    /// </summary>
    public int preWrapMode;   // store as int to come back as WrapMode
    public int postWrapMode;
    
    // parameterless ctor: helps when serializers construct then populate
    public SerializableCurve() { keys = Array.Empty<KeyframeData>(); preWrapMode = (int)WrapMode.Default; postWrapMode = (int)WrapMode.Default; } // default pre/post = Default (0)

    public SerializableCurve(AnimationCurve curve)
    {
        // Copies keys one at a time in the curve's own order, so ToAnimationCurve rebuilds them in
        // that same order.
        keys = new KeyframeData[curve.length];
        for (int i = 0; i < curve.length; i++)
            keys[i] = new KeyframeData(curve.keys[i]);

        preWrapMode  = (int)curve.preWrapMode;  // explicit pin
        postWrapMode = (int)curve.postWrapMode; // explicit pin
    }

    public AnimationCurve ToAnimationCurve()
    {
        Keyframe[] ks = new Keyframe[keys.Length];
        for (int i = 0; i < keys.Length; i++)
            ks[i] = keys[i].ToKeyframe();

        return new AnimationCurve(ks)
        {
            preWrapMode  = (WrapMode)preWrapMode,
            postWrapMode = (WrapMode)postWrapMode
        };
    }
    
    [Serializable]
    public struct KeyframeData
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public KeyframeData(Keyframe k)
        {
            time = k.time;
            value = k.value;
            inTangent = k.inTangent;
            outTangent = k.outTangent;
        }

        /// <summary>
        /// Only these four fields make up the rebuilt key; every other Keyframe setting takes the
        /// constructor's defaults.
        /// </summary>
        public Keyframe ToKeyframe()
        {
            // Using 4-arg: (time, value, inTangent, outTangent)
            return new Keyframe(time, value, inTangent, outTangent);
        }
    }
}
}
