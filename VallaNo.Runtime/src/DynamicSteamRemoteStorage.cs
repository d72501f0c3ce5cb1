/*
 * Calls Steamworks.NET's SteamRemoteStorage through reflection, so the code builds and runs
 * whether or not that library is present. The static constructor searches several assemblies for
 * the type and caches its public static methods once. Each wrapper invokes its cached method and
 * returns a neutral value (0, false or an empty string) when that method was not found. FileWrite
 * goes further: if the cached call fails or is missing, it scans every FileWrite overload and
 * tries a managed byte[] form and an IntPtr form. It caches the first overload that invokes
 * without throwing for later calls.
 */
#nullable enable

using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VallaNo.Runtime
{
    public static class DynamicSteamRemoteStorage
    {
        /// <summary>
        /// Null when no candidate assembly holds the type. The method fields below are assigned
        /// only when it is found, so in that case they all stay null.
        /// </summary>
        private static readonly Type? remoteStorageType;

        // Cached MethodInfo (resolved lazily)
        private static MethodInfo? mi_GetFileCount;
        private static MethodInfo? mi_GetFileNameAndSize;
        private static MethodInfo? mi_GetFileName;
        private static MethodInfo? mi_GetFileSize;
        private static MethodInfo? mi_FileRead;
        private static MethodInfo? mi_FileWrite;
        private static MethodInfo? mi_FileExists;
        private static MethodInfo? mi_FileDelete;
        private static MethodInfo? mi_IsCloudEnabledForApp;
        private static MethodInfo? mi_IsCloudEnabledForAccount;

        static DynamicSteamRemoteStorage()
        {
            // Tried in order: the Steamworks.NET package assembly, the plain Steamworks.NET
            // assembly, Unity's default game and editor script assemblies, and finally the bare
            // name. Type.GetType resolves the bare name only in the calling assembly or the core
            // library, and returns null rather than throwing on a miss.
            remoteStorageType = Type.GetType("Steamworks.SteamRemoteStorage, com.rlabrecque.steamworks.net")
                                ?? Type.GetType("Steamworks.SteamRemoteStorage, Steamworks.NET")
                                ?? Type.GetType("Steamworks.SteamRemoteStorage, Assembly-CSharp")
                                ?? Type.GetType("Steamworks.SteamRemoteStorage, Assembly-CSharp-Editor")
                                ?? Type.GetType("Steamworks.SteamRemoteStorage");

            if (remoteStorageType != null)
            {
                mi_GetFileCount = remoteStorageType.GetMethod("GetFileCount", BindingFlags.Public | BindingFlags.Static);
                mi_GetFileNameAndSize = remoteStorageType.GetMethod("GetFileNameAndSize", BindingFlags.Public | BindingFlags.Static);
                mi_GetFileName = remoteStorageType.GetMethod("GetFileName", BindingFlags.Public | BindingFlags.Static);
                mi_GetFileSize = remoteStorageType.GetMethod("GetFileSize", BindingFlags.Public | BindingFlags.Static);
                mi_FileRead = remoteStorageType.GetMethod("FileRead", BindingFlags.Public | BindingFlags.Static);
                mi_FileWrite = remoteStorageType.GetMethod("FileWrite", BindingFlags.Public | BindingFlags.Static);
                mi_FileExists = remoteStorageType.GetMethod("FileExists", BindingFlags.Public | BindingFlags.Static);
                mi_FileDelete = remoteStorageType.GetMethod("FileDelete", BindingFlags.Public | BindingFlags.Static);

                // The two IsCloudEnabled wrappers return false both when cloud storage is off and
                // when the method is missing, so callers cannot tell these cases apart.
                mi_IsCloudEnabledForApp = remoteStorageType.GetMethod("IsCloudEnabledForApp", BindingFlags.Public | BindingFlags.Static);
                mi_IsCloudEnabledForAccount = remoteStorageType.GetMethod("IsCloudEnabledForAccount", BindingFlags.Public | BindingFlags.Static);
            }
        }

        /// <summary>
        /// True as soon as the type is found, even if some methods were not.
        /// </summary>
        public static bool Available => remoteStorageType != null;

        public static int GetFileCount()
        {
            if (mi_GetFileCount == null) return 0;
            // The result is unboxed to int. A missing method reads as zero files.
            return (int)mi_GetFileCount.Invoke(null, null)!;
        }

        public static string GetFileNameAndSize(int index, out int size)
        {
            size = 0;
            if (mi_GetFileNameAndSize != null)
            {
                // Steam SDK signature: string GetFileNameAndSize(int index, out int size)
                var args = new object[] { index, size };
                // Reflection writes out-parameter results back into the args array, so after
                // Invoke args[1] holds the size. The 0 put there beforehand is only the boxed
                // starting value.
                var result = mi_GetFileNameAndSize.Invoke(null, args);

                // The size is copied out only if the slot holds an int. Otherwise size keeps 0.
                if (args.Length >= 2 && args[1] is int s)
                    size = s;

                // A null or non-string result becomes an empty string.
                return result as string ?? string.Empty;
            }

            // Compatibility fallback (name only)
            if (mi_GetFileName != null)
            {
                // Name-only path, used when GetFileNameAndSize is absent.
                var nameOnly = mi_GetFileName.Invoke(null, new object[] { index }) as string ?? string.Empty;
                // no out size existed in some SDKs? Then we keep size=0
                return nameOnly;
            }

            // Also the result for every index when the type was not found.
            return string.Empty;
        }

        public static bool FileExists(string filename)
        {
            if (mi_FileExists == null) return false;
            // False both for a missing file and for a missing method.
            return (bool)mi_FileExists.Invoke(null, new object[] { filename })!;
        }

        public static int GetFileSize(string filename)
        {
            if (mi_GetFileSize == null) return 0;
            // Returns 0 both for an empty file and for a missing method.
            return (int)mi_GetFileSize.Invoke(null, new object[] { filename })!;
        }

        public static int FileRead(string filename, byte[] buffer, int bufSize)
        {
            if (mi_FileRead == null) return 0;
            // The array reference itself is passed, so bytes the call writes land in the caller's
            // buffer.
            var res = mi_FileRead.Invoke(null, new object[] { filename, buffer, bufSize });
            // Returns the byte count the call reports, or 0 when the method is missing or the
            // result isn't an int.
            return res is int i ? i : 0;
        }

        /// <summary>
        /// Returns false for a null or empty filename without any reflection call. A null data
        /// array becomes an empty one, while size is passed on unchanged.
        /// </summary>
        public static bool FileWrite(string filename, byte[] data, int size)
        {
            // defensive: sanitize inputs
            if (string.IsNullOrEmpty(filename))
            {
                ASLog.Error("[DynamicSteamRemoteStorage] FileWrite called with null/empty filename.");
                return false;
            }
            if (data == null) data = Array.Empty<byte>();

            // If we already resolved and cached a method, reuse it first
            if (mi_FileWrite != null)
            {
                try
                {
                    // Result mapping, shared with the overload branches below: a null result from
                    // a void method counts as success, a null result otherwise as failure, a bool
                    // is returned as is, and an int counts as success when nonzero. Any other type
                    // counts as success. Example: int 0 gives false, int 1 gives true.
                    var raw = mi_FileWrite.Invoke(null, new object[] { filename, data, size });
                    if (raw == null)
                    {
                        // void method returns null invoke -> treat as success if return type is void
                        if (mi_FileWrite.ReturnType == typeof(void))
                        {
                            ASLog.Log("[DynamicSteamRemoteStorage] FileWrite invoked (cached) and returned null (void) — assuming success.");
                            return true;
                        }
                        else
                        {
                            ASLog.Log("[DynamicSteamRemoteStorage] FileWrite (cached) returned null. Interpreting as failure by default.");
                            return false;
                        }
                    }

                    // Log raw type & value for debugging
                    ASLog.Log($"[DynamicSteamRemoteStorage] FileWrite (cached) returned type={raw.GetType().FullName} value={raw}");

                    if (raw is bool ok) return ok;
                    if (raw is int code) return code != 0;

                    // Unexpected return type: assume success
                    return true;
                }
                catch (TargetInvocationException tie)
                {
                    // An exception thrown inside the Steam call arrives wrapped in
                    // TargetInvocationException. Its inner message is logged, and control falls
                    // through to the overload scan instead of returning.
                    ASLog.Error("[DynamicSteamRemoteStorage] FileWrite (cached) TargetInvocationException: " + (tie.InnerException?.Message ?? tie.Message));
                    // continue to fallback attempts
                }
                catch (Exception ex)
                {
                    // Other failures also fall through to the scan, such as an ArgumentException
                    // when the arguments don't fit the cached signature.
                    ASLog.Warn($"[DynamicSteamRemoteStorage] FileWrite (cached) reflection exception: {ex}");
                    // continue to fallback attempts
                }
            }
            else
            {
                // Without a cached method the scan below is the only attempt.
                ASLog.Warn("[DynamicSteamRemoteStorage] FileWrite method info is null (method not found via reflection). Attempting to discover alternative overloads...");
            }

            // If cached method failed (or wasn't present), attempt to discover by name and try:
            // 1) managed byte[] overload
            // 2) pointer/IntPtr overload (allocate HGlobal and pass pointer)
            try
            {
                // Re-scan for FileWrite overloads (fresh list)
                var candidates = remoteStorageType
                    ?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                // When the type was never found, the null-conditional leaves candidates null and
                // this returns false.
                if (candidates == null || candidates.Length == 0)
                {
                    ASLog.Warn("[DynamicSteamRemoteStorage] No static methods found on remoteStorageType to attempt FileWrite.");
                    return false;
                }

                // Overloads are tried in the order GetMethods returns them, which reflection
                // doesn't fix. The first one that invokes without throwing ends the method, even
                // if it reports false.
                foreach (var mi in candidates)
                {
                    // Matches the name ignoring case, across public and non-public static methods.
                    if (!string.Equals(mi.Name, "FileWrite", StringComparison.OrdinalIgnoreCase)) continue;

                    var ps = mi.GetParameters();
                    // ManagedByte[] expected: (string, byte[], int/uint)
                    if (ps.Length == 3
                        && ps[0].ParameterType == typeof(string)
                        && ps[1].ParameterType == typeof(byte[]))
                    {
                        // check third param type: int or uint
                        if (ps[2].ParameterType == typeof(int) || ps[2].ParameterType == typeof(uint))
                        {
                            // Convert.ChangeType boxes size as the parameter's exact type, because
                            // Invoke does not convert int to uint by itself. A negative size makes
                            // that conversion throw OverflowException, which the catches below
                            // turn into trying the next overload.
                            try
                            {
                                // match types for invocation
                                var args = new object[] { filename, data, Convert.ChangeType(size, ps[2].ParameterType) };
                                var raw = mi.Invoke(null, args);
                                ASLog.Log($"[DynamicSteamRemoteStorage] FileWrite({mi}) returned raw={raw ?? "<null>"}");
                                // Cached before the result is examined, so later calls try this
                                // overload first even if it just returned false.
                                mi_FileWrite = mi; // cache for later

                                if (raw == null)
                                {
                                    // void -> assume success
                                    if (mi.ReturnType == typeof(void)) return true;
                                    return false;
                                }

                                if (raw is bool ok) return ok;
                                if (raw is int code) return code != 0;

                                return true;
                            }
                            catch (TargetInvocationException tie)
                            {
                                ASLog.Error($"[DynamicSteamRemoteStorage] FileWrite overload {mi} invocation failed: {(tie.InnerException?.Message ?? tie.Message)}");
                                // try next candidate
                                continue;
                            }
                            catch (Exception ex)
                            {
                                ASLog.Warn($"[DynamicSteamRemoteStorage] FileWrite overload {mi} exception: {ex.Message}");
                                continue;
                            }
                        }
                    }

                    // IntPtr overload: (string, IntPtr, int)
                    if (ps.Length == 3
                        && ps[0].ParameterType == typeof(string)
                        && ps[1].ParameterType == typeof(IntPtr)
                        && ps[2].ParameterType == typeof(int))
                    {
                        // The IntPtr form needs unmanaged memory. size bytes are allocated, the
                        // data is copied in, and the finally frees the block on every exit,
                        // including the returns inside try. Only an int third parameter is
                        // accepted here.
                        IntPtr ptr = IntPtr.Zero;
                        try
                        {
                            // allocate unmanaged buffer, copy data into it
                            ptr = Marshal.AllocHGlobal(size);
                            // If data shorter than size, copy only data.Length (rest will be whatever unmanaged memory has)
                            Marshal.Copy(data, 0, ptr, Math.Min(size, data.Length));
                            var args = new object[] { filename, ptr, size };
                            var raw = mi.Invoke(null, args);
                            ASLog.Log($"[DynamicSteamRemoteStorage] FileWrite(IntPtr) invoked, raw return={raw ?? "<null>"}");
                            // Cached like the byte[] overload. Later calls pass the managed array
                            // to the cached method first and fall back to this scan if that
                            // throws.
                            mi_FileWrite = mi; // cache

                            if (raw == null)
                            {
                                if (mi.ReturnType == typeof(void)) return true;
                                return false;
                            }

                            if (raw is bool ok) return ok;
                            if (raw is int code) return code != 0;

                            return true;
                        }
                        catch (TargetInvocationException tie)
                        {
                            // These catches have no continue, but after the finally frees the
                            // buffer the loop moves on to the next candidate all the same.
                            ASLog.Error("[DynamicSteamRemoteStorage] FileWrite(IntPtr) invocation failed: " + (tie.InnerException?.Message ?? tie.Message));
                            // try next candidate
                        }
                        catch (Exception ex)
                        {
                            ASLog.Warn("[DynamicSteamRemoteStorage] FileWrite(IntPtr) exception: " + ex.Message);
                        }
                        finally
                        {
                            if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions raised outside the per-overload try blocks. The method then
                // returns false below.
                ASLog.Error($"[DynamicSteamRemoteStorage] Scanning FileWrite overloads exception: {ex}");
            }

            // Reached when no method name matched, none had a usable signature, or every
            // invocation threw.
            ASLog.Warn("[DynamicSteamRemoteStorage] All FileWrite attempts failed or no suitable overload found.");
            return false;
        }


        public static bool FileDelete(string filename)
        {
            if (mi_FileDelete == null) return false;
            var res = mi_FileDelete.Invoke(null, new object[] { filename });
            // True only when the method exists and returns a bool true.
            return res is bool b && b;
        }

        public static bool IsCloudEnabledForApp()
        {
            if (mi_IsCloudEnabledForApp == null) return false;
            var res = mi_IsCloudEnabledForApp.Invoke(null, null);
            return res is bool b && b;
        }

        public static bool IsCloudEnabledForAccount()
        {
            if (mi_IsCloudEnabledForAccount == null) return false;
            var res = mi_IsCloudEnabledForAccount.Invoke(null, null);
            return res is bool b && b;
        }
    }
}
