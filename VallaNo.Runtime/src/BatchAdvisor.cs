using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Suggests batch settings for the async apply: how many paths fit in a share of one frame at
    /// a target frame rate.
    /// </summary>
    public static class BatchAdvisor
    {
        /// <summary>Rough cost of applying one reflected path, in milliseconds.</summary>
        private const float MsPerPath = 0.02f;

        public struct Suggestion
        {
            public float msPerFrame;
            public bool autoBatch;
            public int targetFrames;
            public int minBatch;
            public int maxBatch;
            public int fixedBatchSize;
        }

        /// <summary>
        /// The frame budget is (1000 / targetFps) * budgetFraction ms, at least 0.5 ms. At 60 fps
        /// and 0.25 that is about 4.2 ms, which fits 208 paths. The paths take as few frames as the
        /// budget allows; frameCount is not read (the one caller passes -1).
        /// </summary>
        public static Suggestion ComputeSuggestionForFps(int estimatedPathCount, int targetFps, float budgetFraction, int frameCount)
        {
            float msPerFrame = Mathf.Max(0.5f, 1000f / Mathf.Max(1, targetFps) * Mathf.Clamp01(budgetFraction));
            int fit = Mathf.Max(1, Mathf.FloorToInt(msPerFrame / MsPerPath));
            int paths = Mathf.Max(0, estimatedPathCount);
            int frames = Mathf.Max(1, Mathf.CeilToInt(paths / (float)fit));
            int batch = Mathf.Clamp(Mathf.CeilToInt(paths / (float)frames), 1, fit);

            return new Suggestion
            {
                msPerFrame = msPerFrame,
                autoBatch = true,
                targetFrames = frames,
                minBatch = 1,
                maxBatch = fit,
                fixedBatchSize = batch,
            };
        }
    }
}
