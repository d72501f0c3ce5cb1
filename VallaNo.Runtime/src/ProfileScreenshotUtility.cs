using System.Collections;
using System.IO;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Utility for capturing screenshots per profile.
    /// </summary>
    public static class ProfileScreenshotUtility
    {        
        /// <summary>
        /// Captures and saves a screenshot to the specified file path.
        /// </summary>
        public static IEnumerator CaptureToFileNextFrame(string path, int width = 512)
        {
            // Empty paths are ignored so callers can pass an unset screenshotPath.
            if (string.IsNullOrEmpty(path)) yield break;

            // Let the current frame render
            yield return new WaitForEndOfFrame();

            // Compute target size (keep aspect)
            var w = Screen.width;
            var h = Screen.height;
            // Only downscales to the given width; smaller screens and a width of 0 or less keep
            // native size. For example, 1920x1080 with width 512 gives 512x288.
            if (width > 0 && w > width)
            {
                var scale = (float)width / w;
                w = width;
                h = Mathf.RoundToInt(h * scale);
            }

            // Grab the full-screen image as a texture
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            // Reads from the active render target, which is the screen after WaitForEndOfFrame.
            shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
            shot.Apply(false, false);

            // If we need to resize (simple nearest/bilinear via RenderTexture)
            if (shot.width != w || shot.height != h)
            {
                var resized = ScaleBilinear(shot, w, h);
                // Each texture is destroyed after use so repeated saves do not leak GPU memory.
                Object.Destroy(shot);
                shot = resized;
            }

            var png = shot.EncodeToPNG();
            Object.Destroy(shot);

            // Ensure directory exists and write
            var dir = Path.GetDirectoryName(path);
            // The directory is created here as well, because the path may come from a folder that
            // has not been created yet.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, png);
        }

        private static Texture2D ScaleBilinear(Texture2D src, int w, int h)
        {
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, rt);
            // The previous active target is restored so other rendering is not left drawing into
            // the temporary texture.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var dst = new Texture2D(w, h, TextureFormat.RGB24, false);
            dst.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            dst.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return dst;
        }
    }
}
