/*
 * Keeps a list of scene components and, for each one, a profile of which fields and properties to
 * save, then saves and loads them under the selected profile through CoreSaveSystem. The
 * registration methods add components and toggles and raise ComponentListChanged; during play that
 * event starts a debounced warm-up of the reflection path cache. Save and Load first scan the
 * scene for IAutoSaveHook behaviours and register delegates for them. Save then gathers each
 * hook's JSON into _hookData before handing the lists over in RAM or disk mode. When a load
 * completes, the hook payloads are replayed, and a payload whose hook is not yet registered waits
 * for the next scan. A static set tracks enabled managers, and a second manager with the same GUID
 * in the same scene destroys itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace VallaNo.Runtime
{
    /// <summary>
    /// The negative DefaultExecutionOrder makes this manager's OnEnable and Start run ahead of
    /// scripts at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-800)]
    [ExecuteAfter(typeof(AutoSaveBootstrap))]
    public class AutoSaveComponents : MonoBehaviour, IProfileManager
    {
        [Header("Identity")]
        [Tooltip("Stable GUID for this manager (auto-generated & persisted)")]
        [SerializeField] private string _managerGuid;
        /// <summary>
        /// Start, Save, Load and RegisterComponentHooksOnce check this flag. Registration and
        /// toggle editing still work when it is false, and SelectProfileManaged or NextProfile
        /// still change the selected profile even though their Load call returns at once.
        /// </summary>
        [Tooltip("Master switch to skip all auto/manual Save/Load for this manager.")]
        public bool ManagerEnabled = true;
        [Tooltip("Manager NickName")]
        [SerializeField] public string ManagerName;

        [Header("Batch Apply")]
        [SerializeField] public ApplyBatchSettings batch = ApplyBatchSettings.Default;
        /// <summary>
        /// RetuneBatchNow falls back to this fraction and to runtimeTargetFps when its arguments
        /// are null.
        /// </summary>
        [SerializeField, Range(0.05f, 0.9f)]  // runtime auto-tune budget
        private float runtimeBudgetFraction = 0.25f;
        [SerializeField] private int runtimeTargetFps = 60;

        [Header("Editor Assist")]
        [Tooltip("Optional dependency links between members (for editor tooling).")]
        public List<DependencyLink> dependencies = new List<DependencyLink>();

        [SerializeField] 
        private bool _enableHookSystem = true;
        public bool EnableHookSystem => _enableHookSystem;

        [Tooltip("Debounce before prewarming reflection paths after list edits.")]
        [SerializeField] private float _prewarmDelaySeconds = 0.05f;
        
        [SerializeField] 
        private ManagerStats _stats;
        /// <summary>
        /// The handle is kept so that a newer change or OnDisable can stop a warm-up that is still
        /// waiting.
        /// </summary>
        private Coroutine _prewarmCo;
        
        [Tooltip("Components to be managed by AutoSave")]
        public List<Component> componentList = new List<Component>();

        [Tooltip("Per-component toggles for fields & properties")]
        public List<ComponentProfile> componentProfiles = new List<ComponentProfile>();
        public List<TrackedObject> objectRegistry = new List<TrackedObject>();

        [Tooltip("Optional: declarative hook assignments for editor UIs, etc.")]
        public List<ComponentHookAssignment> hookAssignments = new List<ComponentHookAssignment>();

        [Header("Hook Data")]
        [Tooltip("Serialized data payloads for all tracked hooks.")]
        [SerializeField] private List<HookDataEntry> _hookData = new List<HookDataEntry>();
        public List<HookDataEntry> HookData => _hookData;
        /// <summary>
        /// Payloads keyed by hook guid whose hook was not registered when replay ran.
        /// RegisterComponentHooksOnce applies each one as its hook appears and then removes it. A
        /// later payload for the same guid overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, string> _pendingHookLoads = new(StringComparer.Ordinal);
        /// <summary>
        /// These are the hook guids this manager registered, and CollectHookData saves only these.
        /// During play, OnDisable clears the set, and the next scan fills it again.
        /// </summary>
        private readonly HashSet<string> _hookGuidsRegistered = new();

        public int TrackedComponentCount => _stats.components;
        public int SavedFieldsCount      => _stats.savedFields;
        public int SavedPropertiesCount  => _stats.savedProperties;
        public int SavedPathsCount       => _stats.savedPathsTotal;

        [NonSerialized] private static readonly Dictionary<string, Type> s_TypeNameCache =
            new Dictionary<string, Type>(StringComparer.Ordinal);
        /// <summary>
        /// Only GenerateNewGuid and the reset below touch this set; GenerateNewGuid removes the
        /// GUID it replaces.
        /// </summary>
        static readonly HashSet<string> loadedGuids = new();
        /// <summary>
        /// This holds every enabled manager. OnEnable adds to it, and OnDisable or the duplicate
        /// check in OnEnable removes from it. CopyLiveManagers reads it and skips destroyed
        /// entries.
        /// </summary>
        private static readonly HashSet<AutoSaveComponents> s_Managers = new HashSet<AutoSaveComponents>();
        /// <summary>
        /// Unity calls an AfterSceneLoad RuntimeInitializeOnLoadMethod once per run, after the
        /// first scene has loaded, so the set starts each run empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ResetLoadedGuidsOnSceneLoad()
        {
            loadedGuids.Clear();
        }

        public string ManagerGuid
        {
            get
            {
                // The GUID is created on first read, so this property never returns an empty
                // string. Start reads it only to force creation.
                if (string.IsNullOrEmpty(_managerGuid))
                    _managerGuid = Guid.NewGuid().ToString();
                return _managerGuid;
            }
        }

        public void RetuneBatchNow(int? targetFps=null, float? budgetFraction=null)
        {
            // This gives the number of cached reflection paths that the saved roots match, summed
            // over live profiles, and is what the batch advisor sizes its batches from.
            int est = EstimateReflectionPaths_BurstAware(this);
            var s = BatchAdvisor.ComputeSuggestionForFps(
                estimatedPathCount: est,
                targetFps: targetFps ?? runtimeTargetFps,
                budgetFraction: budgetFraction ?? runtimeBudgetFraction,
                frameCount: -1
            );
            ApplyBatchSuggestion(s);
        }

        /// <summary>
        /// Only the six settings copied here change; any other fields of batch keep their values.
        /// </summary>
        private void ApplyBatchSuggestion(BatchAdvisor.Suggestion s)
        {
            // Write onto existing battery of knobs
            batch.msPerFrame    = s.msPerFrame;
            batch.autoBatch     = s.autoBatch;
            batch.targetFrames  = s.targetFrames;
            batch.minBatch      = s.minBatch;
            batch.maxBatch      = s.maxBatch;
            batch.fixedBatchSize= s.fixedBatchSize;
        }
        /// <summary>
        /// The explicit IProfileManager members forward to the public members, so tools working
        /// through the interface edit the same lists and toggles.
        /// </summary>
        List<Component>      IProfileManager.componentList    => componentList;
        List<ComponentProfile> IProfileManager.componentProfiles => componentProfiles;
        bool IProfileManager.GetFieldSaved(Component c, string n)    => GetFieldSaved(c, n);
        void IProfileManager.SetFieldSaved(Component c, string n, bool s) => SetFieldSaved(c, n, s);
        bool IProfileManager.GetPropertySaved(Component c, string n)       => GetPropertySaved(c, n);
        void IProfileManager.SetPropertySaved(Component c, string n, bool s) => SetPropertySaved(c, n, s);
        
        /// <summary>
        /// Registration methods raise this whenever the list or a profile binding changes. The
        /// manager subscribes itself in OnEnable so that changes trigger a path warm-up.
        /// </summary>
        public event System.Action<IReadOnlyList<Component>> ComponentListChanged;

        private void RaiseComponentListChanged()
        {
            // A handler exception is logged rather than rethrown, so the registration call that
            // raised the event still completes and returns its count.
            try { ComponentListChanged?.Invoke(componentList); }
            catch (Exception e) { ASLog.Warn("ComponentListChanged handler error: " + e.Message); }
        }
        
        private void OnEnable()
        {
            // Serialized data can leave these lists null. Unity's overloaded bool test on c also
            // treats destroyed components as missing, so stale references are dropped here.
            if (componentList == null) componentList = new();
            if (componentProfiles == null) componentProfiles = new();

            componentList.RemoveAll(c => !c);
            componentProfiles.RemoveAll(p => p == null);

            // The manager joins the set before the duplicate check, and the check skips this, so
            // only another live manager can count as a duplicate.
            s_Managers.Add(this);

            // A GUID is assigned before the comparison so that an unset field cannot slip past the
            // duplicate check.
            if (string.IsNullOrEmpty(_managerGuid))
                _managerGuid = Guid.NewGuid().ToString();

            // A duplicate is another live manager in the same scene with the same GUID, as happens
            // when a GameObject is copied with its serialized _managerGuid. Managers in different
            // scenes may share a GUID.
            var dup = s_Managers.FirstOrDefault(m =>
                m && m != this &&
                !string.IsNullOrEmpty(m._managerGuid) &&
                m._managerGuid == _managerGuid &&
                m.gameObject.scene == gameObject.scene);

            // The newer manager leaves the set and removes only its own component, and it returns
            // before subscribing to the prewarm handler.
            if (dup)
            {
                s_Managers.Remove(this);
                Destroy(this);
                return;
            }
            
            ComponentListChanged += OnComponentListChanged_Prewarm;
        }
        
        private void OnDisable()
        {
            // Teardown mirrors OnEnable: the prewarm handler is unhooked, any waiting warm-up is
            // stopped, and AsyncApplyRunner cancels work queued for this manager.
            ComponentListChanged -= OnComponentListChanged_Prewarm;
            if (_prewarmCo != null) { StopCoroutine(_prewarmCo); _prewarmCo = null; }
            AsyncApplyRunner.CancelFor(this);
            
            // The registered-guid set is cleared only in play mode, so the next enable rebuilds it
            // on its next scan. AutoSaveHookRegistry entries are left in place.
            if (Application.isPlaying)
            {
                SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
                SceneManager.sceneLoaded       -= HandleSceneLoaded;

                _hookGuidsRegistered.Clear();
            }
            
            s_Managers.Remove(this);
        }

        void Start()
        {
            // A disabled manager neither creates its GUID nor scans for hooks at start;
            // RegisterComponentHooksOnce would also return 0 for it.
            if (!ManagerEnabled) return;

            // Warm GUID only (no full reflection path prewarm here)
            _ = ManagerGuid;

            // Register/refresh Component<T> hooks if enabled
            if (EnableHookSystem)
                RegisterComponentHooksOnce(logSummary: false);
        }

        // --- Scene binding hooks ---

        private void HandleActiveSceneChanged(Scene prev, Scene next)
        {
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
        }
        
        void OnApplicationQuit()
        {
        }

        /// <summary>
        /// The GUID is looked up in GlobalReferenceLibrary and resolved as a GameObject.
        /// </summary>
        public static GameObject ResolvePrefabByGuid(string guid)
            => GlobalReferenceLibrary.Get<GameObject>(guid);
        
        private void OnComponentListChanged_Prewarm(IReadOnlyList<Component> list)
        {
            // In edit mode no coroutine is started, so list edits in the editor never warm the
            // cache.
            if (!Application.isPlaying) return;
            if (_prewarmCo != null) StopCoroutine(_prewarmCo);
            // Stopping the previous coroutine before starting a new one is what makes the delay a
            // debounce rather than a queue of warm-ups.
            _prewarmCo = StartCoroutine(PrewarmPathsNextFrame(list));
        }

        /// <summary>
        /// list is the live componentList object, so the warm-up sees the entries as they stand
        /// when the delay ends, not as they were when the change was raised.
        /// </summary>
        private IEnumerator PrewarmPathsNextFrame(IReadOnlyList<Component> list)
        {
            if (_prewarmDelaySeconds > 0f)
                yield return new WaitForSecondsRealtime(_prewarmDelaySeconds);

            // The elapsed time covers only ReflectionPathCache.Warm, not the waiting delay.
            var sw = Stopwatch.StartNew();
            ReflectionPathCache.Warm(list);
            sw.Stop();
            ASLog.Log($"Prewarmed {list?.Count ?? 0} components in {sw.ElapsedMilliseconds} ms");
        }

		private void SaveProfile()
		{
			// Save data goes under the currently selected profile key, paired with this manager's
			// GUID.
			string profile = ProfileStorage.Selected;
			var myGuid = this.ManagerGuid;

			// Snapshot hook data before save
			CollectHookData();

			// Hook data is collected before the switch, so it is refreshed even for a runtimeMode
			// value other than RamOnly or DiskOnly, which then saves nothing.
			switch (AutoSaveConfig.Instance.runtimeMode)
			{
				case AutoSaveConfig.RuntimeSaveLoadMode.RamOnly:
					// HookData.ToList() hands CoreSaveSystem a new list, so the next
					// CollectHookData, which clears _hookData, cannot empty what was passed here.
					CoreSaveSystem.SaveToRam(profile, myGuid, componentList, componentProfiles,
						HookData.ToList(), gameObject.scene);
					break;

				case AutoSaveConfig.RuntimeSaveLoadMode.DiskOnly:
					CoreSaveSystem.SaveToFile(profile, myGuid, componentList, componentProfiles,
						HookData.ToList(), gameObject.scene);
					break;
			}
		}

		/// <summary>
		/// The whole manager is passed to the loader. ApplyLoadedHookData runs from onCompleted so
		/// hooks are replayed only after the component load finishes. Any other runtimeMode loads
		/// nothing.
		/// </summary>
		private void LoadProfile()
		{
			string profile = ProfileStorage.Selected;
			var myGuid = this.ManagerGuid;

			switch (AutoSaveConfig.Instance.runtimeMode)
			{
				case AutoSaveConfig.RuntimeSaveLoadMode.RamOnly:
					CoreSaveSystem.LoadManagerByFields_FromRam(profile, this,
						onCompleted: m => ApplyLoadedHookData());
					break;

				case AutoSaveConfig.RuntimeSaveLoadMode.DiskOnly:
					CoreSaveSystem.LoadManagerByFields(profile, this,
						onCompleted: m => ApplyLoadedHookData());
					break;
			}
		}
        [ContextMenu("Save")]
        public void Save()
        {
            if (!ManagerEnabled) return;

            // Hooks are rescanned before every save and load, so hook objects created after Start
            // are registered before CollectHookData or replay runs.
            if (EnableHookSystem)
                RegisterComponentHooksOnce(logSummary: false);

            SaveProfile();
        }
        
        [ContextMenu("Load")]
        public void Load()
        {
            if (!ManagerEnabled) return;

            if (EnableHookSystem)
                RegisterComponentHooksOnce(logSummary: false);

            LoadProfile();
        }

        /// <summary>
        /// For each live profile, the names of saved fields and properties become a set of roots,
        /// and the count is the number of cached reflection paths of the component that match those
        /// roots. Removed profiles, destroyed components and profiles with nothing saved add
        /// nothing.
        /// </summary>
        private static int EstimateReflectionPaths_BurstAware(AutoSaveComponents m)
        {
            // keep existing behavior (uses cached paths, managed)
            if (m == null || m.componentProfiles == null) return 0;

            int total = 0;

            for (int ci = 0; ci < m.componentProfiles.Count; ci++)
            {
                var prof = m.componentProfiles[ci];
                if (prof == null || prof.isRemoved) continue;
                var comp = prof.component;
                if (!comp) continue;

                // The ordinal set collapses duplicates. For example, sharedMaterial and
                // sharedMaterials on a Renderer both become materials after normalization and
                // count once.
                var rootsSet = new HashSet<string>(StringComparer.Ordinal);
                // Only names that begin with m_ go through ReflectionPathUtility's conversion;
                // every other name is used as written.
                for (int i = 0; i < prof.fields.Count; i++) { var f = prof.fields[i]; if (f != null && f.isSaved) rootsSet.Add(NormNameCompat(f.fieldName)); }
                for (int i = 0; i < prof.properties.Count; i++) { var p = prof.properties[i]; if (p != null && p.isSaved) rootsSet.Add(NormNameCompat(p.propertyName)); }
                NormalizeRootsForCount(comp, rootsSet);
                if (rootsSet.Count == 0) continue;

                var allPaths = ReflectionPathCache.GetAllPaths(comp);
                if (allPaths == null || allPaths.Length == 0) continue;

                // At 32 roots or more the Burst pre-dedup is used, and smaller sets use the
                // managed one.
                var roots = (rootsSet.Count >= 32)
                    ? RootPreDedup.Burst(rootsSet)                // reuse burst-aware prededupe
                    : RootPreDedup.Managed(rootsSet);             // small sets: managed is faster

                total += PathCountBurst.CountMatches(allPaths, roots);
                continue;

                string NormNameCompat(string raw)
                {
                    // Null and empty names pass through unchanged.
                    if (string.IsNullOrEmpty(raw)) return raw;
                    if (!raw.StartsWith("m_", StringComparison.Ordinal)) return raw;
                    return ReflectionPathUtility.ConvertInternalNameToPropertyName(raw);
                }
                
                void NormalizeRootsForCount(Component o, HashSet<string> roots)
                {
                    // Destroyed components and empty root sets are left untouched.
                    if (!o || roots == null || roots.Count == 0) return;
    
                    // Renderers: save via `materials[...]`, so count `materials` instead of `material/sharedMaterial*`
                    if (o is Renderer)
                    {
                        if (roots.Remove("material")) roots.Add("materials");
                        if (roots.Remove("sharedMaterial")) roots.Add("materials");
                        if (roots.Remove("sharedMaterials")) roots.Add("materials");
                    }
    
                    // If only indexed roots are present, add base for deep-count parity
                    var extra = new List<string>();
                    foreach (var r in roots)
                    {
                        // b greater than zero requires text before the bracket, so a root such as
                        // materials[2] adds materials, while a root that starts with a bracket
                        // adds nothing.
                        int b = r.IndexOf('[');
                        if (b > 0)
                        {
                            var baseName = r.Substring(0, b); // e.g. materials, _materials, shape.enabled? (no), etc.
                            if (!roots.Contains(baseName)) extra.Add(baseName);
                        }
                    }
                    // The base names are collected first and added after the loop, because adding
                    // to a HashSet while enumerating it throws.
                    for (int i = 0; i < extra.Count; i++) roots.Add(extra[i]);
                }
            }

            return total;
        }

        /// <summary>
        /// The profile names are copied to an array, so callers can hold the result while profiles
        /// are created or deleted.
        /// </summary>
        public string[] ListProfilesManaged() => ProfileStorage.All.ToArray();

        public void SelectProfileManaged(string key, bool autoLoad = true)
        {
            // A blank key leaves the current selection as it is and skips the load.
            if (string.IsNullOrWhiteSpace(key)) return;
            ProfileStorage.SetSelected(key);
            if (autoLoad) Load();
        }

        public void CreateProfileAuto(string baseName = "Profile")
        {
            // A blank name falls back to "Profile". Save then writes to whatever
            // ProfileStorage.Selected is once the profile has been created.
            ProfileStorage.CreateNewProfile(string.IsNullOrWhiteSpace(baseName) ? "Profile" : baseName.Trim());
            Save();
        }

        public void CreateProfileWithName(string nameOrEmpty)
        {
            ProfileStorage.CreateNewProfileWithName(string.IsNullOrWhiteSpace(nameOrEmpty) ? "Profile" : nameOrEmpty.Trim());
            Save();
        }

        public void NextProfile()
        {
            // The current profile is matched case-insensitively. If it is not found, idx stays 0,
            // so the profile at index 1 is chosen.
            var all = ProfileStorage.All;
            if (all == null || all.Count == 0) return;
            string cur = ProfileStorage.Selected;
            int idx = 0;
            for (int i = 0; i < all.Count; i++)
                if (string.Equals(all[i], cur, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            // For example, with profiles A, B, C and the current one "c": idx is 2, and (2 + 1) %
            // 3 = 0 selects A. A single profile wraps to itself and is reloaded.
            ProfileStorage.SetSelected(all[(idx + 1) % all.Count]);
            Load();
        }

        public void PrevProfile()
        {
            var all = ProfileStorage.All;
            if (all == null || all.Count == 0) return;
            string cur = ProfileStorage.Selected;
            int idx = 0;
            for (int i = 0; i < all.Count; i++)
                if (string.Equals(all[i], cur, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            // Adding all.Count keeps the index non-negative: with idx 0 and three profiles, (0 - 1
            // + 3) % 3 = 2 selects the last profile.
            ProfileStorage.SetSelected(all[(idx - 1 + all.Count) % all.Count]);
            Load();
        }

        public void DeleteCurrentProfile()
        {
            // The load runs only when ProfileStorage reports that it deleted the selected profile.
            if (ProfileStorage.DeleteSelected()) Load();
        }

        public void DeleteAllProfilesManaged()
        {
            // After the reset, the selection is forced to "Default" and loaded, so the live
            // components take that profile's state.
            ProfilePipeline.ResetAllProfilesToDefault();
            ProfileStorage.SetSelected("Default");
            Load();
        }

        /// <summary>
        /// The result counts every component processed, not just new ones: a component that was
        /// already registered still counts 1 and has its default toggles set to true again.
        /// </summary>
        public int RegisterAllComponentsOn(UnityEngine.GameObject go, bool includeChildren = false, bool setTransformDestroyedToggle = true)
        {
            if (!go) return 0;

            int added = 0;

            void RegisterOne(UnityEngine.Component comp)
            {
                if (!comp) return;
                // The manager itself is skipped so that it never saves its own lists.
                if (comp is AutoSaveComponents) return; // don't self-register the manager
                RegisterComponent(comp);
                // Every registered component gets the __isDestroyed toggle; a Transform only when
                // setTransformDestroyedToggle is set.
                if (setTransformDestroyedToggle || !(comp is Transform))
                    SetPropertySaved(comp, "__isDestroyed", true);
                // A SkinnedMeshRenderer is a Renderer, so it gets the material toggles from this
                // switch and sharedMesh from the next one. That is why the two sets of cases sit
                // in separate switches.
                switch (comp)
                {
                    case Transform:
                        SetPropertySaved(comp, "position", true);
                        SetPropertySaved(comp, "rotation", true);
                        SetPropertySaved(comp, "localScale", true);
                        break;
                    case Renderer:
                        // The path estimate counts these two material toggles as one materials
                        // root.
                        SetPropertySaved(comp, "sharedMaterial", true); 
                        SetPropertySaved(comp, "sharedMaterials", true);
                        break;
                }

                switch (comp)
                {
                    case MeshFilter:
                        SetPropertySaved(comp, "sharedMesh", true);
                        break;
                    case SkinnedMeshRenderer:
                        SetPropertySaved(comp, "sharedMesh", true);
                        break;
                }

                added++;
            }

            if (!includeChildren)
            {
                var comps = go.GetComponents<UnityEngine.Component>();
                foreach (var c in comps) RegisterOne(c);
            }
            else
            {
                // Passing true includes inactive children. The result also includes go's own
                // Transform, so the root's components are registered too.
                var allT = go.GetComponentsInChildren<Transform>(true);
                foreach (var t in allT)
                {
                    var comps = t.GetComponents<UnityEngine.Component>();
                    foreach (var c in comps) RegisterOne(c);
                }
            }

            // The event is raised once more for the whole call, in addition to any raised by
            // RegisterComponent for each component.
            if (added > 0) RaiseComponentListChanged();
            return added;
        }
        
        /// <summary>
        /// Null or destroyed GameObjects in the sequence add 0 through RegisterAllComponentsOn.
        /// </summary>
        public int RegisterBatchOnGameObjects(IEnumerable<GameObject> gameObjects, bool includeChildren = false, bool setTransformDestroyedToggle = true)
        {
            int total = 0;
            if (gameObjects == null) return total;
            foreach (var go in gameObjects)
                total += RegisterAllComponentsOn(go, includeChildren, setTransformDestroyedToggle);
            return total;
        }

        /// <summary>
        /// This behaves the same as RegisterBatchOnGameObjects: a null sequence returns 0, and the
        /// per-object counts are summed.
        /// </summary>
        public int RegisterAllComponentsOn(IEnumerable<GameObject> gameObjects, bool includeChildren = false, bool setTransformDestroyedToggle = true)
        {
            int total = 0;
            if (gameObjects == null) return total;
            foreach (var go in gameObjects)
                total += RegisterAllComponentsOn(go, includeChildren, setTransformDestroyedToggle);
            return total;
        }

        /// <summary>
        /// Unlike the other overloads, this one includes children by default.
        /// </summary>
        public int RegisterAllOnSelf(bool includeChildren = true, bool setTransformDestroyedToggle = true)
            => RegisterAllComponentsOn(this.gameObject, includeChildren, setTransformDestroyedToggle);

        /// <summary>
        /// Each listed component's GameObject gets a UniqueId. Matching profiles then take that ID
        /// as their ownerGuid.
        /// </summary>
        private void StampAllIdsRuntime()
        {
            var seen = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (var c in componentList)
            {
                if (!c) continue;
                var go = c.gameObject;

                // Ensure UniqueId
                var uid = go.GetComponent<UniqueId>();
                if (!uid) uid = go.AddComponent<UniqueId>();
                // A missing ID, or an ID already seen on another GameObject in this pass, gets a
                // fresh GUID; components of one GameObject share its ID. After this pass the owners
                // have distinct IDs.
                if (string.IsNullOrEmpty(uid.Id) || (seen.TryGetValue(uid.Id, out var owner) && owner != go))
                    uid.ForceId(Guid.NewGuid().ToString());
                // For example, if two copied GameObjects both carry the ID X, the first one
                // visited keeps X and the second gets a fresh GUID before being recorded.
                seen[uid.Id] = go;

                // Profiles are matched by component reference. A component with no profile still
                // gets its ID stamped.
                var prof = componentProfiles.Find(p => p != null && p.component == c);
                if (prof != null) prof.ownerGuid = uid.Id;
            }
        }

        // Ensures profile that points to this component has a guid and ownerGuid stamped.
        public string EnsureGuid(Component comp) => RegisterComponent(comp)?.guid;  // alias to RegisterComponent

        public void RemoveComponent(Component comp)
        {
            // The profile is kept and only marked removed, so its toggles and guid come back if
            // the component is registered again.
            if (!comp) return;
            var prof = componentProfiles.FirstOrDefault(x => x.component == comp);
            if (prof != null) prof.isRemoved = true;
            if (componentList.Remove(comp)) RaiseComponentListChanged();
        }

        /// <summary>
        /// A profile is matched by component reference or, when a guid is given, by that guid, so a
        /// saved profile can be rebound to a new component instance. With overwriteRemoved false, a
        /// removed profile keeps its flag even though the component returns to the list.
        /// </summary>
        public ComponentProfile RegisterComponent(Component c, string guid = null, bool overwriteRemoved = true)
        {
            if (!c) return null;

            bool changed = false;

            if (!componentList.Contains(c))
            {
                componentList.Add(c);
                changed = true;
            }

            var prof = componentProfiles.FirstOrDefault(x => x.component == c || (!string.IsNullOrEmpty(guid) && x.guid == guid));
            if (prof == null)
            {
                prof = new ComponentProfile
                {
                    component = c,
                    guid = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid
                };
                componentProfiles.Add(prof);
                changed = true;
            }
            else
            {
                if (prof.component != c) { prof.component = c; changed = true; }
                if (string.IsNullOrEmpty(prof.guid))
                {
                    prof.guid = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid;
                    changed = true;
                }
                if (overwriteRemoved && prof.isRemoved) { prof.isRemoved = false; changed = true; }
            }

            // Every registered component's GameObject ends up with a non-empty UniqueId. The
            // profile's ownerGuid then follows that ID.
            var go = c.gameObject;
            var uid = go.GetComponent<UniqueId>();
            if (!uid) uid = go.AddComponent<UniqueId>();
            if (string.IsNullOrEmpty(uid.Id))
            {
                uid.ForceId(Guid.NewGuid().ToString());
                changed = true;
            }

            if (prof.ownerGuid != uid.Id)
            {
                prof.ownerGuid = uid.Id;
                changed = true;
            }

            // The event is raised only when something changed, so registering an already
            // up-to-date component again raises nothing.
            if (changed) RaiseComponentListChanged();
            return prof;
        }
        
        public int AddComponent(Component comp, bool overwriteRemoved = true)
        {
            int before = componentList.Count;
            var prof = RegisterComponent(comp, null, overwriteRemoved);
            // The result is 1 only when componentList grew. Reviving a removed profile for a
            // component that is still listed returns 0.
            return (prof != null && componentList.Count > before) ? 1 : 0;
        }

        public int AddAllComponentsFromGameObjects(IEnumerable<GameObject> gos, Func<Component, bool> predicate = null)
        {
            int added = 0;
            foreach (var go in gos)
            {
                if (!go) continue;
                // Only each GameObject's own components are read, not its children. The predicate,
                // when given, must return true for a component to be added.
                foreach (var c in go.GetComponents<Component>())
                {
                    if (!c) continue;
                    if (predicate != null && !predicate(c)) continue;
                    added += AddComponent(c);
                }
            }
            if (added > 0) RaiseComponentListChanged();
            return added;
        }

        public int AddComponentsByNameFilters(params string[] nameFilters)
        {
            if (nameFilters == null || nameFilters.Length == 0) return 0;
            // Matching is a case-insensitive substring test on the short type name, and it covers
            // every loaded component, inactive ones included. For example, "collider" matches
            // BoxCollider and SphereCollider.
            var filters = nameFilters.Select(f => f.ToLowerInvariant()).ToArray();
            int added = 0;
            var all = FindObjectsByType<Component>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var c in all)
            {
                if (!c) continue;
                string typeName = c.GetType().Name.ToLowerInvariant();
                if (!filters.Any(f => typeName.Contains(f))) continue;
                added += AddComponent(c);
            }
            if (added > 0) RaiseComponentListChanged();
            return added;
        }

        /// <summary>
        /// Even a read creates a profile: Get calls on an unregistered component add a profile
        /// without adding the component to componentList or setting its ownerGuid.
        /// </summary>
        private ComponentProfile GetOrCreateProfile(Component comp)
        {
            var prof = componentProfiles.FirstOrDefault(e => e.component == comp);
            if (prof == null)
            {
                prof = new ComponentProfile { component = comp, guid = Guid.NewGuid().ToString() };
                componentProfiles.Add(prof);
            }
            else if (string.IsNullOrEmpty(prof.guid))
            {
                prof.guid = Guid.NewGuid().ToString();
            }
            return prof;
        }

        /// <summary>
        /// The result is false when no toggle with that exact name exists. The lookup still creates
        /// a profile as a side effect.
        /// </summary>
        public bool GetFieldSaved(Component comp, string name)
            => GetOrCreateProfile(comp).fields.FirstOrDefault(f => f.fieldName == name)?.isSaved == true;

		public void SetFieldSaved(Component comp, string name, bool s = true)
		{
			var prof = GetOrCreateProfile(comp);
			FieldToggle ft = null;
			for (int i = 0; i < prof.fields.Count; i++)
				if (prof.fields[i].fieldName == name) { ft = prof.fields[i]; break; }

			// The first toggle with an exact name match is reused, so repeated calls update one
			// entry instead of adding copies.
			if (ft == null) { ft = new FieldToggle { fieldName = name }; prof.fields.Add(ft); }
			ft.isSaved = s;
			prof.Touch();
			// Keep a precomputed canonical key
			if (string.IsNullOrEmpty(ft.guid))
				ft.guid = CoreSaveSystem.FieldGuidUtility.GenerateGuid(comp,  name,  isProperty:false);
		}

        public void ToggleFieldSaved(Component comp, string fieldName, bool save) => SetFieldSaved(comp, fieldName, save);
        /// <summary>
        /// The flip reads the current toggle, so a missing toggle is created as saved.
        /// </summary>
        public void FlipFieldSaved(Component comp, string fieldName) => SetFieldSaved(comp, fieldName, !GetFieldSaved(comp, fieldName));

        public bool GetPropertySaved(Component comp,  string name)
            => GetOrCreateProfile(comp).properties.FirstOrDefault(p => p.propertyName == name)?.isSaved == true;

		public void SetPropertySaved(Component comp, string name, bool s = true)
		{
			var prof = GetOrCreateProfile(comp);
			PropertyToggle pt = null;
			for (int i = 0; i < prof.properties.Count; i++)
				if (prof.properties[i].propertyName == name) { pt = prof.properties[i]; break; }

			// As with fields, the first exact name match is reused. The guid is made only once, so
			// later toggles keep the same key.
			if (pt == null) { pt = new PropertyToggle { propertyName = name }; prof.properties.Add(pt); }
			pt.isSaved = s;
			// Precomputed canonical property path key
			if (string.IsNullOrEmpty(pt.guid))
				pt.guid = CoreSaveSystem.FieldGuidUtility.GenerateGuid(comp, name, isProperty:true);
			prof.Touch();
		}

        public void TogglePropertySaved(Component comp, string propName, bool save) => SetPropertySaved(comp, propName, save);
        public void FlipPropertySaved(Component comp,  string propName) => SetPropertySaved(comp, propName, !GetPropertySaved(comp, propName));
        
        public void ApplyLoadedHookData()
        {
            // Replay is skipped when hooks are disabled or when there is no data, for example when
            // the last collect found nothing.
            if (!EnableHookSystem) return;
            if (_hookData == null || _hookData.Count == 0) return;

            // The replay is handed to AutoSaveLoadPump.RunNextFrameEoF. The closure reads
            // _hookData when it runs, so a SetHookData call in between changes what gets replayed.
            AutoSaveLoadPump.RunNextFrameEoF(() =>
            {
                for (int i = 0; i < _hookData.Count; i++)
                {
                    var entry = _hookData[i];
                    // Entries without a hook guid cannot be matched to a hook, so they are
                    // skipped.
                    if (string.IsNullOrEmpty(entry.hookGuid)) continue;

                    if (AutoSaveHookRegistry.TryGetHook(entry.hookGuid, out var del))
                        TryApplyHookLoad(del, ctx: null, entry.jsonPayload);
                    else
                        _pendingHookLoads[entry.hookGuid] = entry.jsonPayload; // wait for lazy registration
                }
            });
        }

        /// <summary>
        /// A failing hook is logged and skipped, so one bad hook does not stop the replay of the
        /// rest.
        /// </summary>
        private static void TryApplyHookLoad(HookDelegates del, Component ctx, string json)
        {
            try { del.Load(ctx, json); }
            catch (Exception e) { ASLog.Warn("Hook load failed: " + e.Message); }
        }

        public void CollectHookData()
        {
            if (!EnableHookSystem) return;

            // The list is rebuilt on every save, so hooks that now return nothing lose their old
            // entry.
            _hookData.Clear();

            // Only guids registered by this manager are collected. A hook registered by another
            // manager is saved there, not here.
            foreach (var guid in _hookGuidsRegistered)
            {
                if (!AutoSaveHookRegistry.TryGetHook(guid, out var del)) continue;

                try
                {
                    var json = del.Save(null);
                    // Empty payloads and the literal "null" are left out, so those hooks get no
                    // load call on replay.
                    if (!string.IsNullOrEmpty(json) && json != "null")
                    {
                        _hookData.Add(new HookDataEntry
                        {
                            hookGuid = guid,
                            jsonPayload = json
                        });
                    }
                }
                catch (Exception e)
                {
                    ASLog.Warn($"Hook Save failed for GUID {guid}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Each call scans every MonoBehaviour, inactive ones included, and re-registers every
        /// IAutoSaveHook it finds. The returned count is hooks found, not hooks that are new.
        /// </summary>
        public int RegisterComponentHooksOnce(bool logSummary = true)
        {
            if (!ManagerEnabled || !EnableHookSystem) return 0;

            int count = 0;
            var seenGuids = new HashSet<string>(StringComparer.Ordinal);

            var allMBs = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            for (int i = 0; i < allMBs.Length; i++)
            {
                var mb = allMBs[i];
                if (!mb) continue;

                var instHook = (mb as IAutoSaveHook);
                if (instHook == null) continue;

                var go = mb.gameObject;
                if (!go) continue;

                // Stable ID
                var uid = go.GetComponent<UniqueId>();
                // A hook's guid depends on its GameObject's UniqueId, so an ID is created here if
                // missing, keeping the guid the same from one scan to the next.
                if (!uid || string.IsNullOrEmpty(uid.Id))
                {
                    if (!uid) uid = go.AddComponent<UniqueId>();
                    if (string.IsNullOrEmpty(uid.Id)) uid.ForceId(Guid.NewGuid().ToString());
                }

                // Two hooks of the same type on one GameObject get the same guid.
                var baseHookGuid = HookGuid(mb, uid);
                seenGuids.Add(baseHookGuid);

                // Register exactly once (idempotent if already present)
                var del = new HookDelegates(
                    ctx => instHook.OnSave(this),
                    (ctx, js) => instHook.OnLoad(this, js));

                AutoSaveHookRegistry.Register(baseHookGuid, del);
                count++;

                // Track GUIDs we’ve registered this session
                _hookGuidsRegistered.Add(baseHookGuid);

                // Flush pending payload (if data arrived before this component loaded)
                if (_pendingHookLoads.TryGetValue(baseHookGuid, out var pendingJson))
                {
                    // A payload that was parked during replay is applied the moment its hook is
                    // registered.
                    TryApplyHookLoad(del, ctx: null, pendingJson);
                    _pendingHookLoads.Remove(baseHookGuid);
                }

                // Register per-type hook helper once (non spammy)
                if (mb is IAutoSaveTypeHook typeHook && !AutoSaveHookRegistry.TypeHooks.Contains(typeHook))
                    AutoSaveHookRegistry.RegisterTypeHook(typeHook);
            }

            if (logSummary) ASLog.Log($"Component hook scan complete. +{count} registered/updated (runtime; no stale cleanup).");
            return count;
        }
        
        /// <summary>
        /// The check looks at the component's GameObject, so a hook on a sibling component counts.
        /// </summary>
        public bool HasHook(Component comp, Type hookType)
        {
            if (!comp || hookType == null) return false;
            return comp.gameObject.GetComponent(hookType) != null;
        }
        
        /// <summary>
        /// The list object is stored as given, so the next CollectHookData clears and refills that
        /// same object.
        /// </summary>
        public void SetHookData(List<HookDataEntry> data) => _hookData = data;

        public void AddHookToComponent(Component comp, Type hookType)
        {
            if (!comp || hookType == null) return;

            // An existing hook of that type is reused instead of adding a second one.
            var hook = comp.gameObject.GetComponent(hookType) ?? comp.gameObject.AddComponent(hookType);

            // Bind known convention "target"
            var field = hookType.GetField("target", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) return;

            object value;
            // If target's type is Transform or derives from it, it receives comp.transform, even
            // when comp is another kind of component. Otherwise comp is bound when its type fits,
            // and if neither fits target stays unset. For example, a target of type Component gets
            // comp itself.
            if (typeof(Transform).IsAssignableFrom(field.FieldType)) value = comp.transform;
            else if (field.FieldType.IsAssignableFrom(comp.GetType())) value = comp;
            else return;

            field.SetValue(hook, value);
        }

        public void RemoveHookToComponent(Component comp, Type hookType) => RemoveHookFromComponent(comp, hookType);

        /// <summary>
        /// The hook is removed from this manager's saved set and from the registry, then destroyed.
        /// Without a UniqueId it is only destroyed.
        /// </summary>
        public void RemoveHookFromComponent(Component comp, Type hookType)
        {
            if (!comp || hookType == null) return;
            var hook = comp.gameObject.GetComponent(hookType);
            if (!hook) return;
            // The hook leaves this manager's list and the registry, so it is neither saved nor
            // replayed.
            var uid = hook.GetComponent<UniqueId>();
            if (uid)
            {
                // The guid is built the same way as at registration, so the unregister call finds
                // the entry the scan added.
                var guid = HookGuid(hook, uid);
                _hookGuidsRegistered.Remove(guid);
                AutoSaveHookRegistry.Unregister(guid);
            }
            UnityEngine.Object.Destroy(hook);
        }

        /// <summary>The guid a hook is registered and saved under: its type and its object's UniqueId.</summary>
        static string HookGuid(Component hook, UniqueId uid)
            => CoreSaveSystem.FieldGuidUtility.StableGuidFromString(hook.GetType().FullName + ":" + uid.Id);
        
        /// <summary>
        /// The destination is cleared first. The order of the results follows set enumeration.
        /// </summary>
        public static void CopyLiveManagers(List<AutoSaveComponents> dst)
        {
            dst.Clear();
            foreach (var m in s_Managers)
                if (m) dst.Add(m);
        }

        public void GetGUID()
        {
            // This logs the raw field, so it shows an empty value if the GUID was never created.
            ASLog.Log("[AutoSaveManager] "+_managerGuid);
        }
        
        /// <summary>
        /// The names are joined from the root down, for example "Root/Child/Leaf"; a null or
        /// destroyed transform gives an empty string.
        /// </summary>
        private string GetHierarchyPath(Transform t)
        {
            if (!t) return string.Empty;
            var parts = new List<string>();
            while (t != null) { parts.Insert(0, t.name); t = t.parent; }
            return string.Join("/", parts);
        }
        public void GenerateNewGuid()
        {
            string old = _managerGuid, candidate;
            // New candidates are drawn until none matches the GUID of another live manager.
            do { candidate = Guid.NewGuid().ToString(); }
            while (s_Managers.Any(m => m && m != this && m._managerGuid == candidate));
            _managerGuid = candidate;
            // Only loadedGuids and ProfileStorage.SelectedManagerGuid are updated; data saved
            // under the old GUID is not touched here.
            if (!string.IsNullOrEmpty(old)) loadedGuids.Remove(old);
            ProfileStorage.SelectedManagerGuid = _managerGuid;
            ASLog.Log("Manager GUID regenerated: " + old + " → " + _managerGuid);
        }
    }
}
