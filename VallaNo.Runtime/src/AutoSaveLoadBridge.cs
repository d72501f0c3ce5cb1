namespace VallaNo.Runtime
{
    /// <summary>
    /// Hands the scene to load across the loading scene: Set before the loading scene opens,
    /// Consume once it runs.
    /// </summary>
    public static class AutoSaveLoadBridge
    {
        private static string s_PendingScene;

        public static void Set(string sceneName)
        {
            s_PendingScene = sceneName;
        }

        /// <summary>Returns the pending scene (null when none) and clears it.</summary>
        public static string Consume()
        {
            var scene = s_PendingScene;
            s_PendingScene = null;
            return scene;
        }
    }
}
