/*
 * Converts a Gradient into plain arrays of color keys and alpha keys plus its mode as an int, and
 * rebuilds an equal Gradient from them. Each nested struct converts one key, and colors are kept
 * as four float channels.
 */
using System;
using UnityEngine;

namespace VallaNo.Runtime
{
[Serializable]
public class SerializableGradient
{
    public GradientColorKeyData[] colorKeys;
    public GradientAlphaKeyData[] alphaKeys;
    public int mode; // GradientMode enum as int

    public SerializableGradient() { colorKeys = new GradientColorKeyData[0]; alphaKeys = new GradientAlphaKeyData[0]; mode = (int)GradientMode.Blend; } // (default) Blend (0)

    public SerializableGradient(Gradient grad)
    {
        // convert Gradient to arrays
        GradientColorKey[] colors = grad.colorKeys;
        GradientAlphaKey[] alphas = grad.alphaKeys;

        colorKeys = new GradientColorKeyData[colors.Length];
        for (int i = 0; i < colors.Length; i++)
            colorKeys[i] = new GradientColorKeyData(colors[i]);

        alphaKeys = new GradientAlphaKeyData[alphas.Length];
        for (int i = 0; i < alphas.Length; i++)
            alphaKeys[i] = new GradientAlphaKeyData(alphas[i]);

        // Mode is stored separately because the key arrays alone do not say whether colors blend
        // or step.
        mode = (int)grad.mode;     // explicit pin: Gradient.mode round-trip (blend vs fixed)
    }

    public Gradient ToGradient()
    {
        Gradient g = new Gradient();
        GradientColorKey[] ck = new GradientColorKey[colorKeys.Length];
        for (int i = 0; i < colorKeys.Length; i++)
            ck[i] = colorKeys[i].ToKey();

        GradientAlphaKey[] ak = new GradientAlphaKey[alphaKeys.Length];
        for (int i = 0; i < alphaKeys.Length; i++)
            ak[i] = alphaKeys[i].ToKey();

        // Both key arrays are set in one call, and mode is assigned after SetKeys.
        g.SetKeys(ck, ak);
        g.mode = (GradientMode)mode;  // explicit pin
        return g;
    }

    [Serializable]
    public struct GradientColorKeyData
    {
        public float time;
        public float r, g, b, a; // store color channels

        public GradientColorKeyData(GradientColorKey k)
        {
            time = k.time;
            // Channels are stored as separate floats so the struct holds only primitive fields.
            r = k.color.r; g = k.color.g; b = k.color.b; a = k.color.a;
        }

        public GradientColorKey ToKey()
        {
            return new GradientColorKey(new Color(r, g, b, a), time);
        }
    }

    [Serializable]
    public struct GradientAlphaKeyData
    {
        public float time;
        public float alpha;

        public GradientAlphaKeyData(GradientAlphaKey k)
        {
            time = k.time;
            alpha = k.alpha;
        }

        public GradientAlphaKey ToKey()
        {
            return new GradientAlphaKey(alpha, time);
        }
    }
}
}
