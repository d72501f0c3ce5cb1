/*
 * Binds lazily, through reflection, to two static methods on CoreSaveSystem: one that reads a
 * profile's save as a string and one that writes a whole ProfileSave container. It then calls them
 * for the rest of the program. EnsureBound runs before each facade call and caches the MethodInfo
 * pair. FindBest picks candidates by name, return type and parameter list, so only the configured
 * names with a matching shape can bind. Exceptions thrown inside the core reach callers without
 * the reflection wrapper.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VallaNo.Runtime
{
    internal static class CoreSaveBridge
    {
        // Cache the binder result (or retains null when unavailable)
        private static MethodInfo _miReadSaveFile;
        /// <summary>
        /// Both cached methods must be non-null before either facade call proceeds; a partial bind
        /// counts as a failure.
        /// </summary>
        private static MethodInfo _miWriteContainer;
        /// <summary>
        /// Set on the first bind attempt, so a failed bind is never retried for the rest of the
        /// process.
        /// </summary>
        private static bool _triedBind;
        private static bool _boundToPublic;

        // === Configure these to match your core method shapes ===
        private const string PublicReadName = "ReadSaveFile_Public";
        private const string PublicWriteName = "WriteContainer_Public";

        private const string PrivateReadName = "ReadSaveFile";
        private const string PrivateWriteName = "WriteContainer";

        // Flags to support internal/protected/any accessibility
        private const BindingFlags StaticAnyMethods =
            BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Returns true straight away once both methods are cached. Otherwise it makes the single
        /// lookup pass.
        /// </summary>
        private static bool EnsureBound()
        {
            if (_miReadSaveFile != null && _miWriteContainer != null)
                return true;

            if (_triedBind)
                return false; // don’t retry every call if binding failed

            _triedBind = true;

            var hostType = typeof(CoreSaveSystem);

            // Prefer explicit *_Public if present
            _miReadSaveFile = FindBest(hostType, PublicReadName, typeof(string),
                                       expectedParams: new[] { typeof(string), typeof(AutoSaveConfig) });
            _miWriteContainer = FindBest(hostType, PublicWriteName, typeof(void),
                                         expectedParams: new[] { typeof(string), typeof(ProfileSave), typeof(AutoSaveConfig) });
            // Set only when both *_Public methods were found.
            _boundToPublic = _miReadSaveFile != null && _miWriteContainer != null;

            // Only the method still missing is looked up under its private name. A found *_Public
            // read can therefore pair with a private write.
            if (!_boundToPublic)
            {
                // Fall back to private versions (any accessibility incl. internal/protected)
                if (_miReadSaveFile == null)
                    _miReadSaveFile = FindBest(hostType, PrivateReadName, typeof(string),
                                               expectedParams: new[] { typeof(string), typeof(AutoSaveConfig) });

                if (_miWriteContainer == null)
                    _miWriteContainer = FindBest(hostType, PrivateWriteName, typeof(void),
                                                 expectedParams: new[] { typeof(string), typeof(ProfileSave), typeof(AutoSaveConfig) });
            }

            // Fails when either lookup found nothing, and the facades turn that into
            // MissingMethodException.
            return _miReadSaveFile != null && _miWriteContainer != null;
        }

        // -------- PUBLIC BRIDGE FACADE --------

        public static string ReadSaveFile(string profile, AutoSaveConfig cfg)
        {
            if (!EnsureBound())
                throw new MissingMethodException("Could not bind CoreSaveSystem.ReadSaveFile(_Public) or WriteContainer(_Public). " +
                                                 "Check method names/signatures and access flags.");

            // Invoke wraps the core's exception in TargetInvocationException, so the inner one is
            // rethrown. The wrapper itself is thrown only if it has no inner exception.
            try { return (string)_miReadSaveFile.Invoke(null, new object[] { profile, cfg }); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        /// <summary>
        /// Writes the FULL ProfileSave container through the centralized core.
        /// This preserves all scenes/managers that FIS is not actively operating on.
        /// </summary>
        public static void WriteContainer(string profile, ProfileSave container, AutoSaveConfig cfg)
        {
            if (!EnsureBound())
                throw new MissingMethodException("Could not bind CoreSaveSystem.ReadSaveFile(_Public) or WriteContainer(_Public). " +
                                                 "Check method names/signatures and access flags.");

            try { _miWriteContainer.Invoke(null, new object[] { profile, container, cfg }); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        // -------- BINDING HELPERS --------

        private static MethodInfo FindBest(Type host, string name, Type returnType, params Type[] expectedParams)
        {
            // When several overloads fit, the first one GetMethods returns wins. Null means no
            // fit.
            return host.GetMethods(StaticAnyMethods)
                .Where(m => m.Name == name && ReturnTypeOk(returnType, m.ReturnType) && ParamsOk(expectedParams, m))
                .FirstOrDefault();
        }

        private static bool ReturnTypeOk(Type expected, Type actualRet)
        {
            // Void needs an exact void return. Any other expected type accepts a return assignable
            // to it.
            if (expected == typeof(void)) return actualRet == typeof(void);
            return expected.IsAssignableFrom(actualRet);
        }

        private static bool ParamsOk(Type[] expected, MethodInfo m)
        {
            var ps = m.GetParameters();
            // The count must match exactly, so an overload with an extra optional parameter is
            // rejected.
            if (ps.Length != expected.Length) return false;
            for (int i = 0; i < ps.Length; i++)
                if (!TypeCompatible(expected[i], ps[i].ParameterType)) return false;
            return true;
        }

        /// <summary>
        /// Accepts either direction of assignability. For example, an expected string matches a
        /// parameter declared as object.
        /// </summary>
        internal static bool TypeCompatible(Type expected, Type actual)
        {
            return expected.IsAssignableFrom(actual) || actual.IsAssignableFrom(expected);
        }
    }
}
