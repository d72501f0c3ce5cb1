/*
 * Holds the Inspector-editable budget for applying values over several frames. It combines a
 * per-frame millisecond target with either auto-sized batches, bounded by minBatch and maxBatch
 * and aimed at targetFrames, or one fixed batch size.
 */
using System;
using UnityEngine;

namespace VallaNo.Runtime
{
    [Serializable]
    public struct ApplyBatchSettings
    {
        [Header("Budget")]
        [Tooltip("Target max milliseconds to spend per frame applying values.")]
        [Min(0.5f)] public float msPerFrame;

        [Header("Batching")]
        [Tooltip("If true, compute batches automatically based on total jobs + targetFrames.")]
        public bool autoBatch;

        [Tooltip("Try to finish in roughly this many frames when autoBatch is ON.")]
        [Min(1)] public int targetFrames;

        [Tooltip("Minimum jobs to apply per frame (autoBatch).")]
        [Min(1)] public int minBatch;

        [Tooltip("Maximum jobs to apply per frame (autoBatch).")]
        [Min(1)] public int maxBatch;

        [Tooltip("When autoBatch is OFF, use this fixed batch size.")]
        [Min(1)] public int fixedBatchSize;

        [Header("Debug")]
        public bool logTimings;

        /// <summary>
        /// A default-constructed struct has every number at zero, below the Min limits, which the
        /// Inspector enforces only on edited fields. This preset gives 6 ms, auto batching over 10
        /// frames within 32 to 1024 jobs, and 128 for fixed mode.
        /// </summary>
        public static ApplyBatchSettings Default => new ApplyBatchSettings
        {
            msPerFrame = 6f,
            autoBatch = true,
            targetFrames = 10,
            minBatch = 32,
            maxBatch = 1024,
            fixedBatchSize = 128,
            logTimings = false
        };
    }
}
