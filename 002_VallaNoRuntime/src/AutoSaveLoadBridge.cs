namespace VallaNo.Runtime
{
    // Hands the scene to load across the loading scene: Set before the loading scene opens,
    // Consume once it runs.
    public static class AutoSaveLoadBridge
    {
        private static string s_PendingScene;

        public static void Set(string sceneName)
        {
            s_PendingScene = sceneName;
        }

        // Returns the pending scene (null when none) and clears it.
        public static string Consume()
        {
            var scene = s_PendingScene;
            s_PendingScene = null;
            return scene;
        }
    }
}
