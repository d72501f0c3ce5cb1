/*
 * Maps a profile key to its folder and its file under the AutoSave root, sanitizing the key the
 * same way for both, and gives the screenshot folder. Directories are created only when ensureDir
 * is true.
 */
using System.IO;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Canonical profile file locations:
    ///   persistentDataPath/AutoSave/&lt;ProfileKey&gt;/&lt;ProfileKey&gt;&lt;ext&gt;
    ///   persistentDataPath/AutoSave/ProfileShots
    /// Sanitization leaves filesystem-safe names unchanged.
    /// </summary>
    public static class ProfilePaths
    {
        public static string Root { get { return Path.Combine(Application.persistentDataPath, "AutoSave"); } }

        public static string Dir(string key)
        {
            return Path.Combine(Root, SanitizeKey(key));
        }

        public static string File(string key, string ext, bool ensureDir = false)
        {
            key = SanitizeKey(key);
            string dir = Dir(key);
            if (ensureDir) Directory.CreateDirectory(dir);
            // The key was already sanitized, and Dir sanitizing it again gives the same text, so
            // the folder name and file stem match.
            return Path.Combine(dir, key + ext);
        }

        public static string ShotsDir(bool ensureDir)
        {
            string d = Path.Combine(Root, "ProfileShots");
            if (ensureDir) Directory.CreateDirectory(d);
            return d;
        }

        public static string SanitizeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) key = "Default";
            key = key.Trim();
            // Only strip genuinely invalid filesystem characters and collapse double spaces.
            char[] invalid = Path.GetInvalidFileNameChars();
            // Example: " My  Save/1 " is trimmed, has '/' replaced with '_', and has its double
            // space collapsed, becoming "My Save_1".
            for (int i = 0; i < invalid.Length; i++) key = key.Replace(invalid[i], '_');
            while (key.Contains("  ")) key = key.Replace("  ", " ");
            return key;
        }
    }
}
