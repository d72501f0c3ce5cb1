/*
 * Converts save-file paths between full paths and paths relative to
 * Application.persistentDataPath, and checks whether such a file exists. Exists resolves through
 * ToFullPersistentPath, so it accepts either form.
 */
using System;
using System.IO;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class RuntimeFileRegistry
    {
        public static string ToRelativePersistentPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return null;
            // Normalizes the root to forward slashes with exactly one trailing slash, so both
            // "C:\Data\" and "C:/Data" become "C:/Data/".
            string root = Application.persistentDataPath.Replace("\\", "/").TrimEnd('/') + "/";
            string full = fullPath.Replace("\\", "/");
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return full.Substring(root.Length);
            // A path outside the root comes back with only its slashes converted.
            return full;
        }

        public static string ToFullPersistentPath(string relativeOrFullPath)
        {
            if (string.IsNullOrEmpty(relativeOrFullPath)) return null;
            // Rooted paths pass through unchanged.
            if (Path.IsPathRooted(relativeOrFullPath)) return relativeOrFullPath;
            return Path.Combine(Application.persistentDataPath, relativeOrFullPath);
        }

        public static bool Exists(string relativeOrFullPath)
        {
            var full = ToFullPersistentPath(relativeOrFullPath);
            return !string.IsNullOrEmpty(full) && File.Exists(full);
        }
    }
}
