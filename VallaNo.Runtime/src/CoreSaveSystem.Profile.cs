/*
 * Maintains save profiles on disk and in RAM. It prunes stale component and field entries from a
 * manager's saved data, chooses the scene to resume, and switches the active profile. It also
 * builds and checks KeyM blobs that guard a profile's JSON text. Saved components live in
 * ProfileSave → ManagerSave → ObjectSave records, and each is keyed
 * "componentGuid|assemblyQualifiedTypeName"; the pruning and Transform lookups split that key on
 * '|'. KeyM must be configured from AutoSaveConfig before blobs are made or verified, and the KeyM
 * paths here call ConfigureKeyMIfNeeded or EnsureKeyMConfigured first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using UnityEngine.Events;
using Component = UnityEngine.Component;
using UnityJsonUtility = UnityEngine.JsonUtility;
using Type = System.Type;

namespace VallaNo.Runtime
{
    public static partial class CoreSaveSystem
    {
        /// <summary>
        /// Removes saved data that no longer matches the current profiles from one manager in the
        /// active scene, then writes the container back. Nothing is written when the container, the
        /// scene entry or the manager is missing. MigrateLegacyManagers runs on the loaded
        /// container before the scene lookup, so the lookup sees its result.
        /// </summary>
        public static void PruneObsoleteEntries(string profileName, string managerGuid, List<ComponentProfile> profiles)
        {
            var cfg = AutoSaveConfig.Instance;
            var c = LoadContainer(profileName, cfg);
            if (c == null) return;

            MigrateLegacyManagers(c, SceneManager.GetActiveScene().name);

            // The scene entry must match the active scene's name exactly; null entries in the list
            // are skipped.
            var scene = c.scenes?.FirstOrDefault(s => s != null && s.sceneName == SceneManager.GetActiveScene().name);
            if (scene?.managers == null) return;

            var m = scene.managers.FirstOrDefault(x => x != null && x.managerGuid == managerGuid);
            if (m == null) return;

            // Both stale-component passes match on the text before the first '|' of compKey, which
            // is the component guid. The object sweep just below must run after this pass so
            // objects emptied here are dropped too.
            var removed = new HashSet<string>(m.removedComponentGuids);
            foreach (var o in m.objects)
                o.components.RemoveAll(cs => removed.Contains(cs.compKey.Split('|')[0]));
            m.objects.RemoveAll(o => o.components.Count == 0);

            // Profiles flagged isRemoved are skipped here, so their stored components are dropped
            // only by the removedComponentGuids pass above.
            var activeRoots = profiles.Where(p => !p.isRemoved).ToList();

            foreach (var prof in activeRoots)
            {
                // An entry is kept when its path equals one of these roots or descends from it.
                // For example, root "stats" keeps "stats", "stats.hp" and "stats[0]" but drops
                // "statsExtra", because the prefix test needs a '.' or '[' right after the name.
                var roots = new HashSet<string>(
                    prof.fields.Where(f => f.isSaved).Select(f => ToPropertyName(f.fieldName))
                    .Concat(prof.properties.Where(t => t != null && t.isSaved).Select(t => ToPropertyName(t.propertyName)))
                );

                // The match is exact, assembly-qualified type name included, so a component stored
                // under a different type name is not found and its entries are left alone.
                var compKeyWanted = prof.guid + "|" + prof.component.GetType().AssemblyQualifiedName;

                foreach (var o in m.objects)
                {
                    // Only the first component state with this key in each object is pruned.
                    var found = o.components.FirstOrDefault(cs => cs.compKey == compKeyWanted);
                    if (found == null) continue;

                    // The three bookkeeping paths are never removed, so a component becomes empty
                    // only if it held none of them and has no saved member left.
                    found.reflectionData.entries.RemoveAll(e =>
                        e.path != "__hierarchyPath" && 
                        e.path != "__savedGUID" &&   
                        e.path != "__isDestroyed" &&
                        !roots.Any(r => e.path == r || e.path.StartsWith(r + ".") || e.path.StartsWith(r + "["))
                    );
                    
                    // A component left with no entries is removed. The sweep after the loop then
                    // removes any object that this emptied, before the container is written.
                    if (found.reflectionData.entries.Count == 0)
                        o.components.Remove(found);
                }
            }

            m.objects.RemoveAll(o => o.components.Count == 0);
            WriteContainer(profileName, c, cfg);
        }

        /// <summary>
        /// Walks up the parent chain, inserting each name at the front, so a Leaf under Child under
        /// Root gives "Root/Child/Leaf". A null transform gives an empty string. A '/' inside a
        /// name is not escaped.
        /// </summary>
        private static string GetHierarchyPath(Transform t)
        {
            if (t == null) return "";
            var path = new List<string>();
            while (t != null)
            {
                path.Insert(0, t.name);
                t = t.parent;
            }
            return string.Join("/", path);
        }

        /// <summary>
        /// Builds one JSON value: null becomes the literal null, strings and chars are quoted with
        /// their special characters escaped, bools and primitives are written directly, and any
        /// other type goes to ReflectionJsonUtility.
        /// </summary>
        private static string JsonFor(object val)
        {
            if (val == null) return "null";
            var t = val.GetType();

            if (t == typeof(string) || t == typeof(char))
            {
                var s = val.ToString();
                // Backslashes are doubled first. Doubling them after the other replacements would
                // also double the backslashes those replacements add, so a quote would come out as
                // \\" instead of \".
                s = s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                return "\"" + s + "\"";
            }

            // Primitives are formatted with the invariant culture, so 1.5f becomes "1.5" and never
            // "1,5"; a bool is the JSON literal. Everything else goes through reflection-based JSON.
            if (t == typeof(bool))
                return (bool)val ? "true" : "false";
            // char was already handled above, so this branch covers the numeric primitives.
            // decimal is not primitive and goes through reflection JSON.
            if (t.IsPrimitive)
                return Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
            return ReflectionJsonUtility.ToJsonReflection(val);
        }

        /// <summary>
        /// Loads the scene stored as lastSceneName in the selected profile's encrypted .bin file,
        /// using the base64 key and IV files saved beside it. All three files must exist. A read,
        /// base64, decrypt or JSON error is logged, and no scene is loaded.
        /// </summary>
        public static void ContinueLastSession()
        {
            var profile = ProfilePipeline.Selected;

            if (string.IsNullOrEmpty(profile))
            {
                return;
            }

            var binPath = ProfilePaths.File(profile, ".bin");
            var keyPath = ProfilePaths.File(profile, ".key");
            var ivPath = ProfilePaths.File(profile, ".iv");

            if (!File.Exists(binPath) || !File.Exists(keyPath) || !File.Exists(ivPath))
            {
                ASLog.Warn($"[Continue] No saved files found for profile: {profile}");
                return;
            }

            try
            {
                byte[] encryptedData = File.ReadAllBytes(binPath);
                byte[] key = Convert.FromBase64String(File.ReadAllText(keyPath));
                byte[] iv = Convert.FromBase64String(File.ReadAllText(ivPath));

                var json = BinaryEncryptionUtility.DecryptBinaryToJson(encryptedData, key, iv);
                var container = UnityJsonUtility.FromJson<ProfileSave>(json);

                if (container == null || string.IsNullOrEmpty(container.lastSceneName))
                {
                    ASLog.Warn("[Continue] Save file is missing scene name.");
                    return;
                }

                // SceneManager.LoadScene by name needs the scene to be in the build's scene list.
                SceneManager.LoadScene(container.lastSceneName);
            }
            catch (Exception ex)
            {
                ASLog.Error("[Continue] Failed to load scene from profile: " + ex.Message);
            }
        }
        

		/// <summary>
		/// Accepts true or false in any letter case, after trimming and removing one enclosing pair
		/// of double quotes; ' "TRUE" ' gives true. Any other text, including empty, returns false
		/// and sets b to false, so callers must read the return value to tell false apart from
		/// unparsable.
		/// </summary>
		static bool TryParseBoolFromValueJson(string s, out bool b)
		{
			b = false;
			if (string.IsNullOrWhiteSpace(s)) return false;
			s = s.Trim();
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
			if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) { b = true; return true; }
			if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) { b = false; return true; }
			return false;
		}

		/// <summary>
		/// Does what ContinueLastSession does, but reads the text through ReadSaveFile with the
		/// config instead of opening the .bin, .key and .iv files itself. An empty read or a
		/// missing scene name returns quietly; only malformed JSON is logged.
		/// </summary>
		public static void TryContinue()
		{
			string prof = ProfilePipeline.Selected;
			if (string.IsNullOrEmpty(prof)) return;
			var cfg = AutoSaveConfig.Instance;

			string json = ReadSaveFile(prof, cfg);
			if (string.IsNullOrEmpty(json)) return;

			ProfileSave container = null;
			try { container = UnityJsonUtility.FromJson<ProfileSave>(json); }
			catch (Exception e)
			{
				ASLog.Warn($"[TryContinue] Malformed save json for profile '{prof}': {e.Message}");
				return;
			}
			if (container == null || string.IsNullOrEmpty(container.lastSceneName)) return;

			// load ONLY the scene name, never the path
			SceneManager.LoadScene(container.lastSceneName);
		}

		/// <summary>
		/// An empty name is always ignored, even with filtering off. With filtering on, a name is
		/// ignored when it equals an entry of lastSceneIgnoreNames or contains an entry of
		/// lastSceneIgnoreContains, both without regard to case. For example, the contains entry
		/// "menu" ignores "MainMenu". Empty list entries are skipped, so they can never match every
		/// name.
		/// </summary>
		static bool IsIgnoredLastScene(string sceneName, AutoSaveConfig cfg)
		{
			if (string.IsNullOrEmpty(sceneName)) return true;

			if (cfg == null || !cfg.filterLastSceneName)
				return false;

			var list = cfg.lastSceneIgnoreNames;
			if (list != null)
			{
				for (int i = 0; i < list.Count; i++)
				{
					var n = list[i];
					if (!string.IsNullOrEmpty(n) &&
						string.Equals(sceneName, n, StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}

			var contains = cfg.lastSceneIgnoreContains;
			if (contains != null)
			{
				for (int i = 0; i < contains.Count; i++)
				{
					var s = contains[i];
					if (!string.IsNullOrEmpty(s) &&
						sceneName.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;
				}
			}

			return false;
		}

		static void UpdateLastSceneNameIfAllowed(ProfileSave container, string activeSceneName, AutoSaveConfig cfg)
		{
			if (container == null) return;

			// When the active scene is ignored, the previous lastSceneName is kept. The second
			// check below only applies when nothing was stored yet, and it uses the same ignore
			// test.
			if (!IsIgnoredLastScene(activeSceneName, cfg))
				container.lastSceneName = activeSceneName;

			if (string.IsNullOrEmpty(container.lastSceneName) &&
				!IsIgnoredLastScene(activeSceneName, cfg))
				container.lastSceneName = activeSceneName;
		}
        /// <summary>
        /// Makes the named profile the RAM session's active one and returns whether it ended up
        /// primed. If sanitizing leaves no name, DefaultProfileKey is used. A call made during
        /// another switch is refused. The finally block clears IsSwitching on every path,
        /// exceptions included, so a failed switch does not block later ones.
        /// </summary>
        public static bool ChangeProfile(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            name = ProfilePaths.SanitizeKey(name);
            if (string.IsNullOrWhiteSpace(name))
                name = DefaultProfileKey;

            if (RamSession.IsSwitching)
            {
                ASLog.Warn($"[CoreSaveSystem] ChangeProfile ignored (already switching). Target='{name}'");
                return false;
            }

            RamSession.IsSwitching = true;
            try
            {
                var previousProfile = SanProfile(RamSession.ActiveProfileKey);

                // The old and new keys are compared without regard to case. So switching to the
                // already-active profile takes this path: it clears that profile's cache and
                // primes without forcing a reload.
                if (RamSession.IsPrimed &&
                    !string.IsNullOrWhiteSpace(previousProfile) &&
                    string.Equals(previousProfile, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Same-profile switch: rebuild only this profile's snapshots.
                    ProfileCache.Clear(name);
                    if (!EnsureRamProfilePrimed(name, forceReload: false))
                    {
                        ASLog.Warn($"[CoreSaveSystem] ChangeProfile same-profile repair failed for '{name}'.");
                        return false;
                    }
                    return true;
                }

                // Flush old profile to disk, then purge it from RAM.
                if (RamSession.IsPrimed &&
                    !string.IsNullOrWhiteSpace(previousProfile) &&
                    HasRamProfile(previousProfile))
                {
                    // A failed flush is only logged and does not stop the switch. The RAM clear
                    // right after runs either way.
                    if (!FlushRamSecretToDisk(previousProfile, true))
                        ASLog.Warn($"[CoreSaveSystem] ChangeProfile: flush old RAM profile to disk failed for '{previousProfile}'. Continuing switch.");
                }

                // Session state is reset before priming. If priming fails below, no profile is
                // active and IsPrimed stays false.
                ClearAllHseRam();
                RamSession.ActiveProfileKey = null;
                RamSession.IsPrimed = false;

                if (!string.IsNullOrWhiteSpace(previousProfile))
                    ProfileCache.Clear(previousProfile);
                ProfileCache.Clear(name);

                if (!EnsureRamProfilePrimed(name, forceReload: true))
                {
                    ASLog.Error($"[CoreSaveSystem] ChangeProfile failed to prime RAM for '{name}'.");
                    return false;
                }

                ClearAllHseRamExcept(name);
                ASLog.Log("[CoreSaveSystem] Profile switched in RAM: '" + previousProfile + "' -> '" + name + "'");
                return true;
            }
            catch (Exception ex)
            {
                ASLog.Error($"[CoreSaveSystem] ChangeProfile('{name}') failed: {ex}");
                return false;
            }
            finally
            {
                RamSession.IsSwitching = false;
            }
        }

        /// <summary>
        /// Sanitizes the name with SanProfile and primes without forcing a reload. A failure is
        /// only logged, so callers cannot see it.
        /// </summary>
        static void PrimeRamForProfile(string profileName)
        {
            profileName = SanProfile(profileName);
            if (!EnsureRamProfilePrimed(profileName, forceReload: false))
                ASLog.Warn($"[PrimeRamForProfile] Failed to prime RAM for '{profileName}'.");
        }

        /// <summary>
        /// Deletes the file if it exists. Any error is logged as a warning and not thrown, so
        /// callers keep going.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { ASLog.Warn($"[CoreSaveSystem] Failed to delete '{path}': {ex.Message}"); }
        }
        
        /// <summary>
        /// Runs FlattenScenesIntoManagers on the loaded container, then searches the
        /// container-level managers list by guid. Returns false with mgr null when an argument is
        /// empty, there is no container or manager list, or no manager matches.
        /// </summary>
        public static bool TryLoadManagerBlob(string profileName, string managerGuid, out ManagerSave mgr)
        {
            mgr = null;
            if (string.IsNullOrEmpty(profileName) || string.IsNullOrEmpty(managerGuid)) return false;

            var cfg = AutoSaveConfig.Instance;
            var c = LoadContainer(profileName, cfg);
            if (c == null) return false;

            FlattenScenesIntoManagers(c);

            var managers = c.managers;
            if (managers == null) return false;

            mgr = managers.FirstOrDefault(m => m != null && m.managerGuid == managerGuid);
            return mgr != null;
        }
        
        
		/// <summary>
		/// The key is the SHA-256 of the configured secret or, when none is set, of the cloud
		/// project id, company name and product name joined by '|'. The salt is the SHA-256 of a
		/// fixed prefix plus Application.buildGUID, so it changes with the build GUID. Both are 32
		/// bytes.
		/// </summary>
		private static void DeriveKeySalt(AutoSaveConfig c, out byte[] key, out byte[] salt)
		{
			// A null string is hashed as empty.
			byte[] Sha256(string s)
			{
				using var sha = SHA256.Create();
				return sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
			}

			var psk = !string.IsNullOrEmpty(c.keyMProtectorSecret)
				? c.keyMProtectorSecret
				: Application.cloudProjectId + "|" + Application.companyName + "|" + Application.productName;

			key   = Sha256(psk);
			salt  = Sha256("AutoSave-KeyM|" + Application.buildGUID);
		}
		
		// KeyM is configured from the settings the first time a sidecar is made or checked in a
		// run, so a check before any save in a new session still has its key.
		internal static void ConfigureKeyMIfNeeded(AutoSaveConfig c)
		{
			if (KeyM.IsConfigured) return;
			DeriveKeySalt(c, out var key, out var salt);
			KeyM.ConfigureProtector(key, salt);
		}

		public static void SaveScriptables(params ScriptableObject[] items)
		{
			CoreScriptableIO.Save(items);
		}

		public static void LoadScriptables(params ScriptableObject[] items)
		{
			CoreScriptableIO.Load(items);
		}
		
		/// <summary>
		/// Returns what CoreKeyMGuard.VerifyAndMaybeBlock gives for the text read from disk, not
		/// the raw read.
		/// </summary>
		public static string ReadSaveFile_Public(string profile, AutoSaveConfig cfg)
		{
			var json = ReadSaveFile(profile, cfg);
			return CoreKeyMGuard.VerifyAndMaybeBlock(profile, json, cfg, "CoreSaveSystem.ReadSaveFile_Public");
		}

		public static void WriteContainer_Public(string profile, ProfileSave c, AutoSaveConfig cfg)
		{
			WriteContainer(profile, c, cfg);
		}
		/// <summary>
		/// Writes a KeyM blob for the JSON to the profile's .keym file. path is set before any
		/// check, so callers can report it even when this returns false. Each false return sets
		/// reasonOrError.
		/// </summary>
		internal static bool TryGenerateKeyMForProfile(string profile, string json, AutoSaveConfig cfg, out string path, out string reasonOrError)
		{
			path = SavePath(profile, ".keym");
			reasonOrError = null;

			if (cfg == null) { reasonOrError = "Config is null."; return false; }
			if (!cfg.keyMWriteOnSave) { reasonOrError = "keyMWriteOnSave=false (disabled in AutoSaveConfig asset)."; return false; }
			if (string.IsNullOrEmpty(json)) { reasonOrError = "No JSON payload available."; return false; }

			try
			{
				ConfigureKeyMIfNeeded(cfg);
			}
			catch (Exception ex)
			{
				reasonOrError = "KeyM protector config failed: " + ex.Message;
				return false;
			}

			// VerifyKeyMForRamLoad chooses the AAD with the same switch, so a blob written here is
			// checked against the same value. A null custom AAD becomes an empty string, not null.
			string aad = cfg.keyMAadSource switch
			{
				KeyMAadSource.BuildGUID => (string.IsNullOrEmpty(Application.buildGUID) ? null : Application.buildGUID),
				KeyMAadSource.Custom    => (cfg.keyMCustomAad ?? string.Empty),
				_                       => null
			};

			try
			{
				// The ratio is clamped to 0..1 and the per-line minimum to at least 0, so 1.7
				// becomes 1 and -3 becomes 0.
				float ratio   = Mathf.Clamp01(cfg.keyMSampleRatio);
				int minSamples = Mathf.Max(0, cfg.keyMMinSamplesPerLine);
				string blob   = KeyM.CreateEncryptedKey(json, ratio, minSamples, aad);

				var dir = Path.GetDirectoryName(path);
				if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
				File.WriteAllText(path, blob);

				// A missing file after a write that raised no error is still reported as a
				// failure.
				if (!File.Exists(path)) { reasonOrError = "Write succeeded but file not found afterward."; return false; }
				ASLog.Log("KeyM generated → " + path);
				return true;
			}
			catch (Exception ex)
			{
				reasonOrError = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// The attempt flag is set before any work, so after the first call every later call
		/// returns at once, even if that attempt threw or the config disabled it. The method finds
		/// KeyM by type name and leaves it alone when it reports IsConfigured. Otherwise it passes
		/// an AesProtector built from DeriveKey to a one-argument ConfigureProtector, or Protect
		/// and Unprotect delegates to a two-argument overload. Every failure, a missing overload
		/// included, is rethrown as InvalidOperationException.
		/// </summary>
		private static void EnsureKeyMConfigured(AutoSaveConfig cfg)
		{
			if (_keymConfiguredAttempted) return;
			_keymConfiguredAttempted = true;
			if (cfg == null || !cfg.keyMAutoConfigureProtector) return;

			try
			{
				var prot = new AesProtector(DeriveKey(cfg));
				// Type.GetType looks in Assembly-CSharp first. The bare name only resolves in the
				// calling assembly or the core library.
				var km = System.Type.GetType("KeyM, Assembly-CSharp") ?? System.Type.GetType("KeyM");
				if (km == null) throw new InvalidOperationException("KeyM type not found.");

				var prop = km.GetProperty("IsConfigured", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
				// If KeyM has a static bool IsConfigured that is already true, the existing
				// protector is kept.
				if (prop != null && prop.PropertyType == typeof(bool) && (bool)prop.GetValue(null, null))
					return;

				var configure = km.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
					.FirstOrDefault(x => x.Name == "ConfigureProtector" && x.GetParameters().Length == 1);
				if (configure != null) { configure.Invoke(null, new object[] { prot }); return; }

				configure = km.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
					.FirstOrDefault(x =>
						x.Name == "ConfigureProtector" && x.GetParameters().Length == 2 &&
						x.GetParameters()[0].ParameterType == typeof(Func<byte[], byte[]>) &&
						x.GetParameters()[1].ParameterType == typeof(Func<byte[], byte[]>));
				if (configure != null)
				{
					Func<byte[], byte[]> enc = prot.Protect;
					Func<byte[], byte[]> dec = prot.Unprotect;
					configure.Invoke(null, new object[] { enc, dec });
					return;
				}

				throw new MissingMethodException("No KeyM.ConfigureProtector(...) overload found.");
			}
			catch (Exception ex)
			{
				// Fail closed for integrity: if can't configure, throw
				throw new InvalidOperationException("KeyM auto-config failed: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Returns a 32-byte SHA-256 of the configured secret or, without one, of the project id,
		/// product name and company name joined by '|'.
		/// </summary>
		private static byte[] DeriveKey(AutoSaveConfig cfg)
		{
			var psk = cfg.keyMProtectorSecret;
			if (string.IsNullOrEmpty(psk))
			{
				psk = Application.cloudProjectId + "|" + Application.productName + "|" + Application.companyName;
				if (string.IsNullOrEmpty(psk)) psk = "AutoSave-DEV-DEFAULT";
			}
			using var sha = SHA256.Create();
			return sha.ComputeHash(Encoding.UTF8.GetBytes(psk));
		}
		
        public static void SaveToFile(List<Component> comps, List<ComponentProfile> profiles, List<HookDataEntry> hookData)
        {
            SaveToFile(ProfileStorage.Selected, ProfileStorage.SelectedManagerGuid, comps, profiles, hookData);
        }
        
        /// <summary>
        /// A null manager is ignored. By default, loading is skipped when the saved scene does not
        /// match.
        /// </summary>
        public static void ReloadManager(AutoSaveComponents mgr, bool skipIfSceneMismatch = true)
        {
            if (mgr == null) return;
            LoadManagerByFields(ProfileStorage.Selected, mgr, skipIfSceneMismatch);
        }
        
        public static void LoadFromFile(AutoSaveComponents mgr,
            List<Component> comps, List<ComponentProfile> profiles)
        {
            LoadManagerByFields(ProfileStorage.Selected, mgr, skipIfSceneMismatch: true);
        }
        
        /// <summary>
        /// Picks the AAD from the config: the build GUID, the custom string, or null. A null
        /// config, an empty build GUID or any other source gives null. A null custom string gives
        /// an empty string, which KeyM receives as a different value from null.
        /// </summary>
        internal static string ResolveKeyMAad(AutoSaveConfig c)
        {
            if (c == null) return null;
            string a;
            switch (c.keyMAadSource)
            {
                case KeyMAadSource.BuildGUID:
                    a = string.IsNullOrEmpty(Application.buildGUID) ? null : Application.buildGUID;
                    break;
                case KeyMAadSource.Custom:
                    a = c.keyMCustomAad ?? string.Empty;
                    break;
                default:
                    a = null;
                    break;
            }
            return a;
        }

        /// <summary>
        /// Reads a bool instance field by exact name, public or not, and falls back to a readable
        /// bool property. A field wins when both exist. A member of another type counts as absent.
        /// GetField and GetProperty do not return private members declared on base classes.
        /// </summary>
        internal static bool TryGetBoolMember(object o, string name, out bool v)
        {
            v = false;
            if (o == null || string.IsNullOrEmpty(name)) return false;
            var t = o.GetType();
            var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(bool))
            {
                v = (bool)f.GetValue(o);
                return true;
            }
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p != null && p.PropertyType == typeof(bool) && p.CanRead)
            {
                v = (bool)p.GetValue(o);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks on KeyM for the first listed name that is a static method returning string with
        /// (string, string) or (string) parameters, and calls it with the JSON and, for two
        /// parameters, the AAD. Returns false when the config is null, keyMVerifyOnLoad is off, no
        /// method fits, the result is empty, or anything throws.
        /// </summary>
        internal static bool TryCreateKeyMBlob(string plainJson, AutoSaveConfig c, out string keymBlob)
        {
            keymBlob = null;
            if (c == null) return false;
            if (!c.keyMVerifyOnLoad) return false;

            try
            {
                var aad = ResolveKeyMAad(c);
                var t = typeof(KeyM);

                string[] names = { "SignText", "Sign", "CreateText", "Create", "Build", "GenerateText", "Make" };
                for (int i = 0; i < names.Length; i++)
                {
                    var m = t.GetMethod(names[i], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m == null) continue;
                    if (m.ReturnType != typeof(string)) continue;

                    var ps = m.GetParameters();
                    if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string))
                    {
                        keymBlob = (string)m.Invoke(null, new object[] { plainJson, aad });
                        return !string.IsNullOrEmpty(keymBlob);
                    }
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                    {
                        keymBlob = (string)m.Invoke(null, new object[] { plainJson });
                        return !string.IsNullOrEmpty(keymBlob);
                    }
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resolves the assembly-qualified name and, if that fails, retries with the text before
        /// the first comma; "UnityEngine.Transform, UnityEngine.CoreModule" retries
        /// "UnityEngine.Transform". True for Transform, or for RectTransform and its subclasses.
        /// </summary>
        internal static bool IsTransformTypeName(string aqn)
        {
            if (string.IsNullOrEmpty(aqn)) return false;
            var t = Type.GetType(aqn, false);
            if (t == null)
            {
                var core = aqn.Split(',')[0].Trim();
                t = Type.GetType(core, false);
            }
            return t == typeof(Transform) || (t != null && typeof(RectTransform).IsAssignableFrom(t));
        }

        /// <summary>
        /// Returns the guid and type name of the first component whose compKey splits into at least
        /// two parts and names a Transform type. Parts after the second are ignored; null entries
        /// and empty keys are skipped.
        /// </summary>
        internal static (string compGuid, string aqn)? FindTransformComponentKey(ObjectSave o)
        {
            if (o?.components == null) return null;
            for (int i = 0; i < o.components.Count; i++)
            {
                var cs = o.components[i];
                if (cs == null || string.IsNullOrEmpty(cs.compKey)) continue;
                var parts = cs.compKey.Split('|');
                if (parts.Length < 2) continue;
                var compGuid = parts[0];
                var aqn = parts[1];
                if (IsTransformTypeName(aqn)) return (compGuid, aqn);
            }
            return null;
        }

        /// <summary>
        /// The three RAM keys share the prefix HSE/Profile/&lt;sanitized name&gt;/ and differ only
        /// in the last segment. ClearRamSnapshot removes exactly these three.
        /// </summary>
        internal static string RamPayloadKey(string p)
        {
            return "HSE/Profile/" + ProfilePaths.SanitizeKey(p) + "/ProfilePayload";
        }

        internal static string RamKeyMKey(string p)
        {
            return "HSE/Profile/" + ProfilePaths.SanitizeKey(p) + "/ProfileKeyM";
        }

        internal static string RamJsonKey(string p)
        {
            return "HSE/Profile/" + ProfilePaths.SanitizeKey(p) + "/ProfileJson";
        }
        
        /// <summary>
        /// Does the same lookup as TryGetBoolMember: a bool field first, then a readable bool
        /// property.
        /// </summary>
        internal static bool TryReadBoolMember(object o, string name, out bool v)
        {
            v = false;
            if (o == null || string.IsNullOrEmpty(name)) return false;
            var t = o.GetType();
            var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(bool)) { v = (bool)f.GetValue(o); return true; }
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p != null && p.PropertyType == typeof(bool) && p.CanRead) { v = (bool)p.GetValue(o); return true; }
            return false;
        }

        /// <summary>
        /// Reads a bool member named useEncryption, then UseEncryption. With neither member, or a
        /// null config, encryption counts as off.
        /// </summary>
        internal static bool IsEncryptionEnabled(AutoSaveConfig c)
        {
            if (c == null) return false;
            if (TryReadBoolMember(c, "useEncryption", out var b)) return b;
            if (TryReadBoolMember(c, "UseEncryption", out b)) return b;
            return false;
        }
        
        /// <summary>
        /// With encryption on, uses the first listed utility type that resolves and the first
        /// listed method on it that returns string. That method must take (string, a type the
        /// config is an instance of) or (string). The payload comes back unchanged when encryption
        /// is off, nothing fits, or any step throws.
        /// </summary>
        internal static string DecryptPayloadIfEnabled(string payload, AutoSaveConfig c)
        {
            try
            {
                if (!IsEncryptionEnabled(c)) return payload;

                var types = new[]
                {
                    "VallaNo.Runtime.BinaryEncryptionUtility", "BinaryEncryptionUtility",
                    "VallaNo.Runtime.EncryptionUtility", "EncryptionUtility"
                };

                Type t = null;
                for (int i = 0; i < types.Length && t == null; i++) t = Type.GetType(types[i], false);
                if (t == null) return payload;

                var names = new[] { "DecryptFromBase64", "DecryptString", "DecryptText", "Decrypt" };

                for (int i = 0; i < names.Length; i++)
                {
                    var m = t.GetMethod(names[i], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m == null) continue;
                    if (m.ReturnType != typeof(string)) continue;

                    var ps = m.GetParameters();

                    // IsInstanceOfType accepts AutoSaveConfig or any base type or interface of it
                    // as the second parameter. A null config fails this test and falls through to
                    // the one-argument form.
                    if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType.IsInstanceOfType(c))
                        return (string)m.Invoke(null, new object[] { payload, c });

                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                        return (string)m.Invoke(null, new object[] { payload });
                }

                return payload;
            }
            catch { return payload; }
        }

        /// <summary>
        /// The return value says whether the RAM load may proceed. verified is set just before KeyM
        /// is configured and the check runs, so true means a check was started, not that it passed.
        /// </summary>
        internal static bool VerifyKeyMForRamLoad(string plainJson, AutoSaveConfig c, string keymBlob, out bool verified)
        {
            verified = false;
            // A missing config or verification turned off count as a pass, and verified stays
            // false in those cases. So does an empty blob, unless the settings sign every save:
            // then it cannot show the text authentic and fails as a mismatch does.
            if (c == null) return true;
            if (!c.keyMVerifyOnLoad) return true;             
            if (string.IsNullOrEmpty(keymBlob)) return !c.keyMWriteOnSave || !c.keyMFailBlocksLoad; 
            try
            {
                string aad = c.keyMAadSource switch
                {
                    KeyMAadSource.BuildGUID => (string.IsNullOrEmpty(Application.buildGUID) ? null : Application.buildGUID),
                    KeyMAadSource.Custom    => (c.keyMCustomAad ?? string.Empty),
                    _                       => null
                };

                verified = true;
                ConfigureKeyMIfNeeded(c);
                // When the check fails, KeyM reports a bad line and index through the out values.
                // The load continues only when keyMFailBlocksLoad is off; a thrown error is
                // handled by the same rule.
                if (!KeyM.VerifyText(plainJson, keymBlob, aad, out int badLine, out int badIdx))
                {
                    ASLog.Warn($"[RAM Load] KeyM verification FAILED (line {badLine}, index {badIdx}).");
                    return !c.keyMFailBlocksLoad; 
                }
                return true;
            }
            catch (Exception ex)
            {
                ASLog.Warn("[RAM Load] KeyM verify error: " + ex.Message + (c.keyMFailBlocksLoad ? " (blocking load)." : " (continuing)."));
                return !c.keyMFailBlocksLoad;
            }
        }

        /// <summary>
        /// Removes the profile's three RAM entries and leaves files on disk alone. p is sanitized
        /// here and again inside each key builder. Every exception is swallowed, so a failure
        /// partway can leave some entries in place, and then no warning is logged.
        /// </summary>
        internal static void ClearRamSnapshot(string p)
        {
            try
            {
                p = ProfilePaths.SanitizeKey(p);
                global::RamVault.Json.Remove(RamPayloadKey(p));
                global::RamVault.Json.Remove(RamKeyMKey(p));
                global::RamVault.Json.Remove(RamJsonKey(p));
                ASLog.Warn($"[RAM Load] Cleared RAM snapshot for '{p}' (disk not touched).");
            }
            catch { }
        }
    }
}
