using System;
using System.Collections.Generic;

namespace VallaNo.Runtime
{
    // The save container as JsonUtility reads and writes it:
    // ProfileSave -> SceneSave -> ManagerSave -> ObjectSave -> ComponentSave -> JsonMemberEntry.

    [Serializable]
    public class ProfileSave
    {
        public string lastSceneName;
        public List<SceneSave> scenes = new List<SceneSave>();
        // Legacy flat list of managers, from saves made before managers were kept per scene.
        public List<ManagerSave> managers = new List<ManagerSave>();
        public List<HookSave> globalHooks = new List<HookSave>();
    }

    /// <summary>
    /// Every class here needs [Serializable]: JsonUtility skips a nested field whose class lacks
    /// it, so that branch would silently vanish from the save.
    /// </summary>
    [Serializable]
    public class SceneSave
    {
        public string sceneName;
        public List<ManagerSave> managers = new List<ManagerSave>();
        public List<ScriptableSave> scriptables = new List<ScriptableSave>();
    }

    [Serializable]
    public class ManagerSave
    {
        public string managerGuid;
        public List<ObjectSave> objects = new List<ObjectSave>();
        public List<string> removedComponentGuids = new List<string>();
        public List<GenericSave> generics = new List<GenericSave>();
        public List<HookSave> hooks = new List<HookSave>();
    }

    [Serializable]
    public class ObjectSave
    {
        public string objectGuid;
        public string prefabGuid;
        public string hierarchyPath;
        public string parentGuid;
        public string name;
        // Below 0 means the sibling index was not saved.
        public int siblingIndex = -1;
        public List<ComponentSave> components = new List<ComponentSave>();
    }

    [Serializable]
    public class ComponentSave
    {
        // "<componentGuid>|<type's assembly-qualified name>"
        public string compKey;
        public string jsonData;
        /// <summary>
        /// Starts as an empty list so code building a ComponentSave can add entries without a null
        /// check.
        /// </summary>
        public JsonReflectionData reflectionData = new JsonReflectionData();
    }

    [Serializable]
    public class JsonReflectionData
    {
        public List<JsonMemberEntry> entries = new List<JsonMemberEntry>();
    }

    [Serializable]
    public class JsonMemberEntry
    {
        public string path;
        // Assembly-qualified name of the value's type.
        public string type;
        public string valueJson;
    }

    [Serializable]
    public class GenericSave
    {
        public string key;
        public string jsonData;
    }

    [Serializable]
    public class HookSave
    {
        public string guid;
        public string json;
    }

    [Serializable]
    public class ScriptableSave
    {
        public string guid;
        public string assetGuid;
        public string name;
        public string typeAqn;
        public JsonReflectionData reflectionData = new JsonReflectionData();
    }
}
