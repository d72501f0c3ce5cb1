/*
 * Saves and restores a particle system's playback by putting its play state, elapsed time, loop
 * flag, simulation speed and random seed settings into a JSON snapshot. Restoring clears the
 * system and reapplies those settings and the seed. It then re-simulates from a fresh start up to
 * the saved time before pausing or playing. ParticleSystemStateHook passes its assigned system to
 * these two helpers, or the context component when none is set.
 */
using VallaNo.Runtime;
using UnityEngine;

namespace VallaNo.Builtins
{
    [System.Serializable]
    public sealed class ParticleSystemSnapshot
    {
        public enum PlayState { Stopped, Playing, Paused }

        public PlayState state;
        public float time;
        public bool loop;
        public float simSpeed;

        public bool useAutoRandomSeed;
        public uint randomSeed;
    }

    internal static class ParticleSystemSnapshotUtil
    {
        public static string Capture(ParticleSystem ps)
        {
            // The literal "null" stands for no system, and Apply treats it as nothing to restore.
            if (!ps) return "null";

            var main = ps.main;

            // Paused is tested first, so a paused system is never recorded as Playing.
            var st = ps.isPaused ? ParticleSystemSnapshot.PlayState.Paused
                : ps.isPlaying ? ParticleSystemSnapshot.PlayState.Playing
                : ParticleSystemSnapshot.PlayState.Stopped;

            var snap = new ParticleSystemSnapshot
            {
                state = st,
                time = st == ParticleSystemSnapshot.PlayState.Stopped ? 0f : ps.time,
                loop = main.loop,
                simSpeed = main.simulationSpeed,
                useAutoRandomSeed = ps.useAutoRandomSeed,
                randomSeed = ps.randomSeed
            };

            return JsonUtility.ToJson(snap);
        }

        public static void Apply(ParticleSystem ps, string json)
        {
            if (!ps) return;
            if (string.IsNullOrEmpty(json) || json == "null") return;

            var snap = JsonUtility.FromJson<ParticleSystemSnapshot>(json);
            if (snap == null) return;

            // Clearing first lets the re-simulation start from an empty system instead of adding
            // to live particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = snap.loop;
            main.simulationSpeed = snap.simSpeed;

            ps.useAutoRandomSeed = snap.useAutoRandomSeed;
            // The saved seed is written only when auto seeding is off, so that seed drives the
            // replay; with auto seeding on, the system's current seed is left in place.
            if (!snap.useAutoRandomSeed)
                ps.randomSeed = snap.randomSeed;

            switch (snap.state)
            {
                case ParticleSystemSnapshot.PlayState.Stopped:
                    break;

                case ParticleSystemSnapshot.PlayState.Paused:
                    // Restarts and fast-forwards child systems too, so a saved time of 3.5
                    // rebuilds the particles as they stand 3.5 seconds in before pausing.
                    ps.Simulate(snap.time, true, true, false);
                    ps.Pause(true);
                    break;

                case ParticleSystemSnapshot.PlayState.Playing:
                    ps.Simulate(snap.time, true, true, false);
                    ps.Play(true);
                    break;
            }
        }
    }

    [RequireComponent(typeof(ParticleSystem))]
    [DisallowMultipleComponent]
    public sealed class ParticleSystemStateHook : MonoBehaviour, IAutoSaveHook
    {
        [SerializeField] private ParticleSystem target;

        /// <summary>
        /// Fills target in the editor so the hook works without manual assignment.
        /// </summary>
        private void OnValidate()
        {
            if (!target) target = GetComponent<ParticleSystem>();
        }

        public string OnSave(Component ctx)
        {
            var t = target ? target : ctx as ParticleSystem;
            return ParticleSystemSnapshotUtil.Capture(t);
        }

        public void OnLoad(Component ctx, string json)
        {
            var t = target ? target : ctx as ParticleSystem;
            ParticleSystemSnapshotUtil.Apply(t, json);
        }
    }
}
