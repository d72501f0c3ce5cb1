/*
 * Gives static access to Steam Cloud file storage: checking whether it is enabled, writing,
 * reading, checking existence, deleting and listing files. Each operation first tries the
 * DynamicSteamRemoteStorage wrapper. On a missing wrapper or an exception it falls back to a
 * SteamRemoteStorage type found by reflection, and WriteFile also falls back when the wrapper
 * reports failure. The reflection MethodInfos are resolved once into static fields by
 * EnsureReflectionFallbackInitialized, which every fallback path calls first. WriteFile may later
 * swap the cached write method for an overload it found by scanning. TryListRemoteFiles depends on
 * IsEnabled and resolves its own methods, and TestRoundtripWrite chains WriteFile and ReadFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

namespace VallaNo.Runtime
{
    public static class SteamCloudUtility
    {
        // small cached reflection metadata (only used if wrapper missing)
        private static Type s_steamRemoteStorageType;
        /// <summary>
        /// Resolved only for the exact (string, byte[], int) signature; WriteFile can replace it
        /// with a scanned overload that takes IntPtr or uint.
        /// </summary>
        private static MethodInfo s_fileWriteMethod;
        private static MethodInfo s_fileReadMethod;
        private static MethodInfo s_fileExistsMethod;
        private static MethodInfo s_fileDeleteMethod;
        private static MethodInfo s_getFileSizeMethod;
        /// <summary>
        /// Holds either the getter of a bool Initialized property or a bool IsInitialized method;
        /// while null, IsEnabled skips the initialization check.
        /// </summary>
        private static MethodInfo s_isApiInitializedMethod;
        private static bool s_reflectionChecked = false;

        // probe filename used for safe capability probing on some Steam clients
        private const string _probeTestFile = "__autosave_probe_test.bin";

        // Initialize reflection metadata if wrapper missing
        private static void EnsureReflectionFallbackInitialized()
        {
            if (s_reflectionChecked) return;
            // The flag is set before the lookup, so a lookup that throws or finds nothing is never
            // retried; fields filled before a throw keep their values.
            s_reflectionChecked = true;

            // The three type names are tried in order and the first non-null result wins; with
            // throwOnError false a missing type gives null rather than an exception.
            try
            {
                // Try common runtime types that might expose SteamRemoteStorage methods.
                s_steamRemoteStorageType =
                    Type.GetType("Steamworks.SteamRemoteStorage, Steamworks.NET", throwOnError: false) ??
                    Type.GetType("SteamRemoteStorage, Assembly-CSharp", throwOnError: false) ??
                    Type.GetType("Steamworks.SteamRemoteStorage", throwOnError: false);

                if (s_steamRemoteStorageType != null)
                {
                    // NonPublic is included, so private or internal statics are found too;
                    // TryListRemoteFiles searches Public members only.
                    const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

                    // GetMethod with explicit parameter types matches only that exact overload, so
                    // a FileWrite taking IntPtr or uint leaves this null.
                    s_fileWriteMethod = s_steamRemoteStorageType.GetMethod(
                        "FileWrite",
                        flags,
                        null,
                        new Type[] { typeof(string), typeof(byte[]), typeof(int) },
                        null);

                    s_fileReadMethod = s_steamRemoteStorageType.GetMethod(
                        "FileRead",
                        flags,
                        null,
                        new Type[] { typeof(string), typeof(byte[]), typeof(int) },
                        null);

                    // FileExists, FileDelete and GetFileSize are each looked up with a single
                    // string parameter; any of them may stay null independently.
                    s_fileExistsMethod = s_steamRemoteStorageType.GetMethod(
                        "FileExists",
                        flags,
                        null,
                        new Type[] { typeof(string) },
                        null);

                    s_fileDeleteMethod = s_steamRemoteStorageType.GetMethod(
                        "FileDelete",
                        flags,
                        null,
                        new Type[] { typeof(string) },
                        null);

                    s_getFileSizeMethod = s_steamRemoteStorageType.GetMethod(
                        "GetFileSize",
                        flags,
                        null,
                        new Type[] { typeof(string) },
                        null);

                    // SteamManager.IsInitialized as quick reflection probe
                    var smType = Type.GetType("SteamManager, Assembly-CSharp", throwOnError: false)
                              ?? Type.GetType("SteamManager", throwOnError: false);
                    // The SteamManager lookup runs only when the storage type was found, and a
                    // bool Initialized property is preferred over an IsInitialized method.
                    if (smType != null)
                    {
                        var pi = smType.GetProperty("Initialized", flags);
                        if (pi != null && pi.PropertyType == typeof(bool))
                        {
                            // GetGetMethod() without arguments returns only a public getter, so a
                            // property with a non-public getter leaves the field null and the
                            // method branch is not tried.
                            s_isApiInitializedMethod = pi.GetGetMethod();
                        }
                        else
                        {
                            // try static method IsInitialized(), returning bool
                            var mi = smType.GetMethod("IsInitialized", flags);
                            if (mi != null && mi.ReturnType == typeof(bool))
                            {
                                s_isApiInitializedMethod = mi;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; any fields resolved before the exception stay in
                // use.
                ASLog.Warn("[SteamCloudUtility] Reflection init failure: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true if Steam Cloud is enabled (app + account), via the strongly-typed
        /// DynamicSteamRemoteStorage wrapper (preferred path in the new Steamworks.NET API)
        /// with a reflection fallback (for older clients) only if the wrapper is absent or faults.
        /// </summary>
        public static bool IsEnabled()
        {
            // 1) Preferred modern typed API via dynamic proxy
            try
            {
                // Both flags must be true; for example app true and account false returns false,
                // and no reflection check runs.
                if (DynamicSteamRemoteStorage.Available)
                {
                    bool appEnabled = DynamicSteamRemoteStorage.IsCloudEnabledForApp();
                    bool accountEnabled = DynamicSteamRemoteStorage.IsCloudEnabledForAccount();

                    // If wrapper responds, use its opinion only (prevents blind "true" positives).
                    return appEnabled && accountEnabled;
                }
            }
            catch (Exception ex)
            {
                // An exception from the wrapper, including one from Available itself, sends the
                // check to the reflection path.
                ASLog.Warn($"[SteamCloud] Dynamic wrapper threw during IsEnabled(): {ex}");
            }

            // 2) FALLBACK: quick reflection probe (only if wrapper not available)
            EnsureReflectionFallbackInitialized();
            // Without the reflection type there is nothing to probe, so the cloud counts as
            // disabled.
            if (s_steamRemoteStorageType == null)
                return false;

            // If SteamManager exposes initialized flag, ensure it is initialized first.
            if (s_isApiInitializedMethod != null)
            {
                try
                {
                    // Invoke with null target and no arguments suits the static getter or
                    // parameterless method; a non-bool result is ignored and the checks go on.
                    var initObj = s_isApiInitializedMethod.Invoke(null, null);
                    if (initObj is bool initBool)
                    {
                        ASLog.Log($"[SteamCloud] Reflection SteamManager initialized: {initBool}");
                        if (!initBool) return false;
                    }
                }
                catch (Exception ex)
                {
                    ASLog.Warn($"[SteamCloud] SteamManager check threw: {ex}");
                    return false;
                }
            }

            // If we can at least get file size for a test filename without exception -> API exists and is responsive.
            try
            {
                // When GetFileSize was not resolved, the probe is skipped and the method still
                // reaches the true result below.
                if (s_getFileSizeMethod != null)
                {
                    // Calling GetFileSize for a filename that doesn't exist should return 0 or -1 but not throw.
                    var size = s_getFileSizeMethod.Invoke(null, new object[] { "__autosave_probe__" });
                    // The returned size is only logged; only an exception changes the outcome.
                    ASLog.Log($"[SteamCloud] Reflection GetFileSize probe returned: {size ?? "<null>"}");
                }
            }
            catch (TargetInvocationException tie)
            {
                // TargetInvocationException wraps what the invoked method threw, so the inner
                // message is the useful one.
                ASLog.Warn("[SteamCloud] SteamRemoteStorage probe failed: " + (tie.InnerException?.Message ?? tie.Message));
                return false;
            }
            catch (Exception ex)
            {
                ASLog.Warn($"[SteamCloud] GetFileSize probe error: {ex}");
                return false;
            }

            // If we reached here, we detected a responsive API but can't determine app/account flags via reflection.
            ASLog.Log("[SteamCloud] Reflection fallback appears present and API responsive; assuming enabled (app/account check not available).");
            // Reached only with a found storage type, a passed or absent init check and a
            // non-throwing or absent size probe.
            return true;
        }

        // ---------------------------
        // Write file to Steam Cloud
        // ---------------------------
        // Handles FileWrite overloads that accept IntPtr and byte[], prefers the typed wrapper first,
        // and does a probe-write before the big write to detect partial failures early.
        public static bool WriteFile(string filename, byte[] data)
        {
            ASLog.Log($"[SteamCloudUtility] WriteFile ENTRY filename='{filename}', dataLength={(data?.Length ?? 0)}");
            if (string.IsNullOrEmpty(filename))
            {
                ASLog.Error("[SteamCloud] WriteFile called with null/empty filename.");
                return false;
            }
            // Null data becomes an empty array, so a zero-byte file is written rather than the
            // call being refused.
            if (data == null)
                data = Array.Empty<byte>();

            ASLog.Log($"[SteamCloud] WriteFile requested: '{filename}', {data.Length} bytes.");

            // 1) PREFERRED: dynamic wrapper (typed managed call). This avoids ambiguous overload selection.
            try
            {
                if (DynamicSteamRemoteStorage.Available)
                {
                    // The app and account flags are only logged here; a false value does not stop
                    // the write.
                    bool appEnabled = SafeBoolCall(() => DynamicSteamRemoteStorage.IsCloudEnabledForApp());
                    bool accountEnabled = SafeBoolCall(() => DynamicSteamRemoteStorage.IsCloudEnabledForAccount());
                    ASLog.Log($"[SteamCloud] Dynamic wrapper available. AppCloud={appEnabled}, AccountCloud={accountEnabled}");

                    // quick existing size logging before write (informational)
                    try
                    {
                        // Existence and size are read only for the log; a failure here does not
                        // affect the write.
                        bool existed = SafeBoolCall(() => DynamicSteamRemoteStorage.FileExists(filename));
                        int existingSize = existed ? SafeIntCall(() => DynamicSteamRemoteStorage.GetFileSize(filename)) : -1;
                        ASLog.Log($"[SteamCloud] Dynamic check: exists={existed}, existingSize={existingSize}");
                    }
                    catch (Exception ex) { ASLog.Warn($"[SteamCloud] Dynamic pre-check exception: {ex.Message}"); }

                    // Probe write: write a single byte to a temporary name to detect immediate partial failure patterns.
                    // The probe goes to a fixed throwaway name, so a probe that succeeds while the
                    // real write fails still leaves that file in cloud storage.
                    byte[] probePayload = new byte[] { 0x42 }; // simple 1-byte marker
                    bool probeSucceeded = SafeBoolCall(() => DynamicSteamRemoteStorage.FileWrite(_probeTestFile, probePayload, probePayload.Length));
                    ASLog.Log($"[SteamCloud] Dynamic probe write '{_probeTestFile}' => {probeSucceeded}");

                    // If probe fails, don't attempt big write via dynamic wrapper (we'll try reflection/local fallback later).
                    if (!probeSucceeded)
                    {
                        ASLog.Warn("[SteamCloud] Probe write failed via dynamic wrapper. Skipping big write attempt via dynamic wrapper.");
                        // proceed to reflection fallback below
                    }
                    else
                    {
                        // Attempt big write (cached dynamic wrapper path)
                        bool ok = SafeBoolCall(() => DynamicSteamRemoteStorage.FileWrite(filename, data, data.Length));
                        ASLog.Log($"[SteamCloud] Dynamic wrapper FileWrite returned: {ok}");

                        // Only a true result returns; false drops to the reflection path, which
                        // writes the same data again through another route.
                        if (ok)
                        {
                            return true;
                        }
                        // else fallthrough to reflection fallback below
                        ASLog.Warn($"[SteamCloud] Dynamic FileWrite reported failure for '{filename}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Calls outside SafeBoolCall, such as the Available check, land here and also lead
                // to the reflection path.
                ASLog.Warn($"[SteamCloud] Dynamic FileWrite threw: {ex}");
            }

            // 2) FALLBACK: run reflection resolution + overload iteration if dynamic failed or reported false
            EnsureReflectionFallbackInitialized();
            if (s_steamRemoteStorageType == null)
            {
                ASLog.Warn("[SteamCloud] Reflection fallback not available (SteamRemoteStorage type missing).");
                return false;
            }

            // Prefer to resolve and invoke a byte[] overload explicitly for interop with new API
            if (s_fileWriteMethod != null)
            {
                try
                {
                    // The cached method has the exact (string, byte[], int) shape, so the
                    // arguments match its parameters as given.
                    var raw = s_fileWriteMethod.Invoke(null, new object[] { filename, data, data.Length });
                    ASLog.Log($"[SteamCloud] Reflection FileWrite (cached) raw return={raw ?? "<null>"}");
                    if (raw is bool b) return b;
                    if (raw is int i) return i > 0;
                    // Invoke returns null for a void method, so void counts as success; any other
                    // return type falls through to the overload scan.
                    if (s_fileWriteMethod.ReturnType == typeof(void)) return true;
                }
                catch (TargetInvocationException tie)
                {
                    // A failure here is logged and the overload scan below still runs.
                    ASLog.Error("[SteamCloud] Reflection FileWrite (cached) failed: " + (tie.InnerException?.Message ?? tie.Message));
                }
                catch (Exception ex)
                {
                    ASLog.Warn($"[SteamCloud] Reflection FileWrite (cached) exception: {ex}");
                }
            }

            // --- Best-effort automatic overload resolution (prefer byte[] overload first, then IntPtr overload) ---
            try
            {
                // The scan lists every static FileWrite again, including the cached one, so that
                // overload can be invoked a second time.
                var candidates = s_steamRemoteStorageType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                // Set by any successful probe and never reset, so after one probe succeeds each
                // later matching overload goes to the real write even when its own probe fails.
                bool triedSomething = false;

                // prefer overload where the second parameter is byte[]
                foreach (var m in candidates)
                {
                    // The name is matched ignoring case, unlike the exact-name lookups in the
                    // reflection setup.
                    if (!string.Equals(m.Name, "FileWrite", StringComparison.OrdinalIgnoreCase)) continue;
                    var ps = m.GetParameters();
                    try
                    {
                        // Four shapes are accepted: a string name, then byte[] or IntPtr data,
                        // then an int or uint length.
                        if (ps.Length == 3 && ps[0].ParameterType == typeof(string) && (ps[1].ParameterType == typeof(byte[]) || ps[1].ParameterType == typeof(IntPtr)) && (ps[2].ParameterType == typeof(int) || ps[2].ParameterType == typeof(uint)))
                        {
                            // Quick probe attempt for this overload (write a single byte using the same overload)
                            if (ps[1].ParameterType == typeof(byte[]))
                            {
                                byte[] probe = new byte[] { 0x42 };
                                // Convert.ChangeType boxes the length as the parameter's own type,
                                // for example 1 as 1u for a uint parameter, so the argument
                                // matches that parameter exactly.
                                var probeRes = m.Invoke(null, new object[] { _probeTestFile, probe, Convert.ChangeType(probe.Length, ps[2].ParameterType) });
                                // A probe passes on a true bool, a positive int or a void return;
                                // any other result leaves it failed.
                                bool probeOk = (probeRes is bool pb && pb) || (probeRes is int pi && pi > 0) || (m.ReturnType == typeof(void));
                                if (probeOk)
                                {
                                    triedSomething = true;
                                }
                            }
                            else // IntPtr overload
                            {
                                // One unmanaged byte holds the marker and is freed in finally,
                                // even when the invoke throws.
                                IntPtr probePtr = IntPtr.Zero;
                                try
                                {
                                    probePtr = Marshal.AllocHGlobal(1);
                                    Marshal.WriteByte(probePtr, 0, 0x42);
                                    var probeRes = m.Invoke(null, new object[] { _probeTestFile, probePtr, 1 });
                                    bool probeOk = (probeRes is bool pb && pb) || (probeRes is int pi && pi > 0) || (m.ReturnType == typeof(void));
                                    if (probeOk) triedSomething = true;
                                }
                                finally
                                {
                                    if (probePtr != IntPtr.Zero) Marshal.FreeHGlobal(probePtr);
                                }
                            }

                            if (triedSomething)
                            {
                                if (ps[1].ParameterType == typeof(byte[]))
                                {
                                    // The length is converted to the overload's int or uint type,
                                    // as in the probe.
                                    var outArgs = new object[] { filename, data, Convert.ChangeType(data.Length, ps[2].ParameterType) };
                                    var outRes = m.Invoke(null, outArgs);
                                    ASLog.Log($"[SteamCloud] Reflection FileWrite({m}) returned raw={outRes ?? "<null>"}");
                                    // The cache is updated before the result is checked, so later
                                    // calls try this overload first through the cached path.
                                    s_fileWriteMethod = m;
                                    if (outRes is bool bb) return bb;
                                    if (outRes is int ii) return ii > 0;
                                    if (m.ReturnType == typeof(void)) return true;
                                }
                                else // IntPtr overload; marshal managed byte[] into unmanaged memory
                                {
                                    IntPtr unmanaged = IntPtr.Zero;
                                    try
                                    {
                                        // The managed data is copied into unmanaged memory that
                                        // lives only for this call and is freed in finally.
                                        unmanaged = Marshal.AllocHGlobal(data.Length);
                                        Marshal.Copy(data, 0, unmanaged, data.Length);
                                        var outArgs = new object[] { filename, unmanaged, data.Length };
                                        var outRes = m.Invoke(null, outArgs);
                                        ASLog.Log($"[SteamCloud] Reflection FileWrite(IntPtr) returned raw={outRes ?? "<null>"}");
                                        s_fileWriteMethod = m;
                                        if (outRes is bool bb) return bb;
                                        if (outRes is int ii) return ii > 0;
                                        if (m.ReturnType == typeof(void)) return true;
                                    }
                                    finally
                                    {
                                        if (unmanaged != IntPtr.Zero) Marshal.FreeHGlobal(unmanaged);
                                    }
                                }
                            }
                        }
                    }
                    catch (TargetInvocationException tie)
                    {
                        // A failure on one overload is logged, and the loop goes on to the next
                        // candidate.
                        ASLog.Error($"[SteamCloud] Reflection write overload {m} invocation failed: {tie.InnerException?.Message ?? tie.Message}");
                    }
                    catch (Exception ex)
                    {
                        ASLog.Warn($"[SteamCloud] Reflection write overload {m} exception: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                ASLog.Error("[SteamCloud] Reflection write scanning failed: " + ex.Message);
            }

            // If we reach here, no reflection overload succeeded.
            ASLog.Warn("[SteamCloud] No usable FileWrite overload succeeded. Final fallback: write to local disk will proceed by caller.");
            // Also reached when no overload matched or every probe failed; the caller gets false
            // with no exception.
            return false;
        }

        // Try to list remote files via GetFileCount (or the FileCount property) and GetFileNameAndSize.
        public static bool TryListRemoteFiles(out List<string> fileNames)
        {
            // Scan all loaded assemblies for a type by fully-qualified name
            Type FindType(string fullName)
            {
                // Unlike Type.GetType, this searches every loaded assembly by namespace-qualified
                // name, and the first match in assembly order wins.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                return null;
            }

            // On the early false returns the list stays null; with a count of zero or only empty
            // names it is an empty list and the result is false.
            fileNames = null;

            try
            {
                // The IsEnabled gate may itself run the wrapper checks and the reflection setup.
                if (!IsEnabled()) return false;

                var storageType = FindType("Steamworks.SteamRemoteStorage") ?? FindType("SteamRemoteStorage");
                if (storageType == null) return false;

                // count can be method or property getter
                int count = 0;
                // GetFileCount is preferred when it returns int; otherwise a public static int
                // FileCount property is used, and with neither the listing fails.
                var getFileCountMethod = storageType.GetMethod("GetFileCount", BindingFlags.Static | BindingFlags.Public);
                if (getFileCountMethod != null && getFileCountMethod.ReturnType == typeof(int))
                {
                    count = (int)getFileCountMethod.Invoke(null, null);
                }
                else
                {
                    var prop = storageType.GetProperty("FileCount", BindingFlags.Static | BindingFlags.Public);
                    if (prop != null && prop.PropertyType == typeof(int))
                    {
                        count = (int)prop.GetValue(null);
                    }
                    else
                    {
                        return false;
                    }
                }

                // GetFileNameAndSize is picked by shape: an int index, then a by-ref size
                // parameter, and it must return string.
                var getFileNameAndSize = storageType.GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "GetFileNameAndSize") return false;
                        var ps = m.GetParameters();
                        return ps.Length == 2 && ps[0].ParameterType == typeof(int) && ps[1].ParameterType.IsByRef;
                    });
                if (getFileNameAndSize == null || getFileNameAndSize.ReturnType != typeof(string)) return false;

                fileNames = new List<string>(Math.Max(0, count));
                for (int i = 0; i < count; i++)
                {
                    // The boxed 0 fills the by-ref size slot; Invoke writes the size back into
                    // this array, but it is not read.
                    var parameters = new object[] { i, 0 };
                    var name = (string)getFileNameAndSize.Invoke(null, parameters);
                    // Empty names are dropped, so the list can be shorter than the count.
                    if (!string.IsNullOrEmpty(name)) fileNames.Add(name);
                }

                return fileNames.Count > 0;
            }
            catch
            {
                // Any exception, such as a failed cast of the count or a name, makes the whole
                // listing fail with a null list.
                fileNames = null;
                return false;
            }
        }

        /// <summary>
        /// Attempts a small roundtrip write + read to the configured SteamRemoteStorage implementation.
        /// Returns true if write succeed and read returns expected content (best-effort diagnostics).
        /// </summary>
        public static bool TestRoundtripWrite()
        {
            try
            {
                // This name has no extension, so it is a different cloud file from the one
                // WriteFile uses for probing; the test does not delete it afterwards.
                var testName = "__autosave_probe_test";
                // The timestamp makes each payload unique, and the read must match it, so a
                // leftover file from an earlier run does not pass.
                var testPayload = System.Text.Encoding.UTF8.GetBytes($"autosave-test-{DateTime.UtcNow:o}");
                ASLog.Log($"[SteamCloudUtility] TestRoundtripWrite: attempting WriteFile('{testName}') bytes={testPayload.Length}");
                var writeOk = WriteFile(testName, testPayload);
                ASLog.Log($"[SteamCloudUtility] TestRoundtripWrite Write returned: {writeOk}");
                if (!writeOk) return false;
                // ReadFile picks its own route, so the read may use the wrapper while the write
                // went through reflection, or the reverse.
                var read = ReadFile(testName);
                ASLog.Log($"[SteamCloudUtility] TestRoundtripWrite Read returned byteCount={(read == null ? -1 : read.Length)}");
                if (read == null) return false;
                // The decoded text is used only for the log line.
                var s = System.Text.Encoding.UTF8.GetString(read);
                ASLog.Log($"[SteamCloudUtility] TestRoundtripWrite content: '{s}'");
                // False also results when the read comes back truncated.
                return read.SequenceEqual(testPayload);
            }
            catch (Exception ex)
            {
                ASLog.Error($"[SteamCloudUtility] TestRoundtripWrite exception: {ex}");
                return false;
            }
        }

        // ---------------------------
        // Read file from Steam Cloud
        // ---------------------------
        public static byte[] ReadFile(string filename)
        {
            // A null or empty name returns null without touching either backend.
            if (string.IsNullOrEmpty(filename)) return null;

            try
            {
                // Preferred: wrapper
                if (DynamicSteamRemoteStorage.Available)
                {
                    // A missing file gives null, while an existing empty file gives an empty
                    // array, so callers can tell the two apart.
                    bool exists = DynamicSteamRemoteStorage.FileExists(filename);
                    if (!exists)
                    {
                        ASLog.Log($"[SteamCloud] File '{filename}' not found (dynamic).");
                        return null;
                    }

                    int size = DynamicSteamRemoteStorage.GetFileSize(filename);
                    // A size of zero gives an empty array instead of null; a failed size call
                    // throws into the catch below and falls back to reflection.
                    if (size <= 0)
                        return new byte[0];

                    var buf = new byte[size];
                    // With size 100, a read of 60 bytes returns a 60-byte copy with a warning,
                    // while 0 or an exception from FileRead returns null.
                    int readBytes = SafeIntCall(() => DynamicSteamRemoteStorage.FileRead(filename, buf, size));
                    if (readBytes <= 0 && size > 0)
                    {
                        ASLog.Error($"[SteamCloud] Dynamic FileRead returned 0 bytes for '{filename}', expected {size}.");
                        return null;
                    }

                    if (readBytes < size)
                    {
                        var trimmed = new byte[readBytes];
                        Buffer.BlockCopy(buf, 0, trimmed, 0, readBytes);
                        ASLog.Warn($"[SteamCloud] Dynamic FileRead truncated {filename} ({readBytes}/{size}).");
                        return trimmed;
                    }

                    return buf;
                }
            }
            catch (Exception ex)
            {
                // Any wrapper exception, including a failed existence or size call, sends the read
                // to the reflection path.
                ASLog.Warn("[SteamCloud] Dynamic ReadFile exception: " + ex.Message);
                // fall through to reflection
            }

            // Fallback: reflection
            EnsureReflectionFallbackInitialized();

            if (s_steamRemoteStorageType == null)
            {
                ASLog.Warn("[SteamCloud] SteamRemoteStorage not available for ReadFile fallback.");
                return null;
            }

            try
            {
                // The existence check runs only when that method was resolved, and only a bool
                // false stops the read.
                if (s_fileExistsMethod != null)
                {
                    var existsObj = s_fileExistsMethod.Invoke(null, new object[] { filename });
                    if (existsObj is bool existsB && !existsB)
                    {
                        ASLog.Log($"[SteamCloud] File '{filename}' does not exist (reflection).");
                        return null;
                    }
                }

                // Size stays 0 when GetFileSize is missing or returns a non-int, and an existing
                // file is then returned as an empty array.
                int size = 0;
                if (s_getFileSizeMethod != null)
                {
                    var sizeObj = s_getFileSizeMethod.Invoke(null, new object[] { filename });
                    if (sizeObj is int sizeInt)
                        size = sizeInt;
                }

                // Only zero is handled here; a negative size reaches the allocation below, which
                // throws, and the catch turns that into a null result.
                if (size == 0)
                    return new byte[0];

                byte[] buffer = new byte[size];

                if (s_fileReadMethod != null)
                {
                    // The cached FileRead has the exact (string, byte[], int) shape; it fills
                    // buffer and returns the byte count.
                    var readObj = s_fileReadMethod.Invoke(null, new object[] { filename, buffer, size });
                    if (readObj is int readInt)
                    {
                        if (readInt <= 0 && size > 0)
                        {
                            ASLog.Error($"[SteamCloud] Reflection FileRead returned 0 for '{filename}'.");
                            return null;
                        }

                        if (readInt < size)
                        {
                            var copy = new byte[readInt];
                            Buffer.BlockCopy(buffer, 0, copy, 0, readInt);
                            ASLog.Warn($"[SteamCloud] Reflection FileRead truncated {filename} ({readInt}/{size}).");
                            return copy;
                        }

                        return buffer;
                    }

                    // A non-int result cannot show how much was read, so the whole buffer is
                    // returned as sized.
                    return buffer;
                }
                else
                {
                    ASLog.Warn("[SteamCloud] No reflection FileRead method found.");
                    return null;
                }
            }
            catch (TargetInvocationException tie)
            {
                ASLog.Error($"[SteamCloud] Reflection ReadFile error: " + (tie.InnerException?.Message ?? tie.Message));
                return null;
            }
            catch (Exception ex)
            {
                ASLog.Error($"[SteamCloud] Reflection ReadFile failed: {ex.Message}");
                return null;
            }
        }

        public static bool FileExists(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;

            try
            {
                // The wrapper's answer is returned as given, false included; only an exception
                // reaches the reflection path.
                if (DynamicSteamRemoteStorage.Available)
                {
                    return DynamicSteamRemoteStorage.FileExists(filename);
                }
            }
            catch (Exception ex)
            {
                ASLog.Warn("[SteamCloud] Dynamic FileExists exception: " + ex.Message);
            }

            EnsureReflectionFallbackInitialized();
            // A missing method, a non-bool result or an exception all give false, so an unknown
            // state reads as absent.
            if (s_fileExistsMethod != null)
            {
                try
                {
                    var r = s_fileExistsMethod.Invoke(null, new object[] { filename });
                    if (r is bool b) return b;
                }
                catch { }
            }
            return false;
        }

        public static bool DeleteFile(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;

            try
            {
                if (DynamicSteamRemoteStorage.Available)
                {
                    // A file that does not exist counts as already deleted and returns true.
                    if (!DynamicSteamRemoteStorage.FileExists(filename))
                        return true;
                    return DynamicSteamRemoteStorage.FileDelete(filename);
                }
            }
            catch (Exception ex)
            {
                ASLog.Warn("[SteamCloud] Dynamic FileDelete exception: " + ex.Message);
            }

            EnsureReflectionFallbackInitialized();
            if (s_fileDeleteMethod != null)
            {
                try
                {
                    // The existence check is optional: when FileExists was not resolved, existsObj
                    // is null and the delete is attempted anyway.
                    var existsObj = s_fileExistsMethod?.Invoke(null, new object[] { filename });
                    if (existsObj is bool existsB && !existsB) return true;

                    var resultObj = s_fileDeleteMethod.Invoke(null, new object[] { filename });
                    if (resultObj is bool resB) return resB;
                    // A non-bool result counts as success when not null, and so does a void
                    // method, whose Invoke gives null.
                    return resultObj != null || s_fileDeleteMethod.ReturnType == typeof(void);
                }
                catch (Exception ex)
                {
                    ASLog.Error($"[SteamCloud] Reflection FileDelete failed: {ex.Message}");
                    return false;
                }
            }
            else
            {
                ASLog.Warn("[SteamCloud] No FileDelete implementation found.");
                return false;
            }
        }

        // Small helpers to safely call wrapper functions used above
        private static bool SafeBoolCall(Func<bool> f)
        {
            // Exceptions become false, so a throwing wrapper call reads the same as a refused one.
            try { return f(); }
            catch { return false; }
        }
        private static int SafeIntCall(Func<int> f)
        {
            // Exceptions become 0, which ReadFile treats as a failed read.
            try { return f(); }
            catch { return 0; }
        }
    }
}
