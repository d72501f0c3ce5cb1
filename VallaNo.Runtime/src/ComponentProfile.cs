using System;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    // The lists an AutoSaveComponents manager keeps serialized: which members of each component
    // are saved, and the editor-side records beside them.

    [Serializable]
    public class ComponentProfile
    {
        public Component component;
        public string guid;
        public bool isRemoved;
        public string ownerGuid;
        public string typeAqn;
        public string hierarchyPath;
        public string lastKnownParentGuid;
        public int lastKnownSiblingIndex;
        // Public and initialised: AutoEnableTogglesFromSave reaches these lists by reflection.
        public List<FieldToggle> fields = new List<FieldToggle>();
        public List<PropertyToggle> properties = new List<PropertyToggle>();

        // Called after a change: fills the lists and the type and path backups if they are
        // missing. Backups already set are kept, as RegisterPath keeps them.
        public void Touch()
        {
            fields ??= new List<FieldToggle>();
            properties ??= new List<PropertyToggle>();
            if (!component) return;
            if (string.IsNullOrEmpty(typeAqn)) typeAqn = component.GetType().AssemblyQualifiedName;
            if (string.IsNullOrEmpty(hierarchyPath)) hierarchyPath = ReflectionPathUtility.GetHierarchyPath(component.transform);
        }
    }

    [Serializable]
    public class FieldToggle
    {
        public string fieldName;
        public bool isSaved;
        public string guid;
    }

    [Serializable]
    public class PropertyToggle
    {
        public string propertyName;
        public bool isSaved;
        public string guid;
    }

    [Serializable]
    public class TrackedObject
    {
    }

    [Serializable]
    public class DependencyLink
    {
    }

    [Serializable]
    public class ComponentHookAssignment
    {
    }
}
