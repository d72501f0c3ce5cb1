/*
 * Declares six interfaces that act as contracts between parts of the save code: saving and loading
 * by profile name, with encrypted variants; key wrapping; marking per-component fields and
 * properties as saved; registering rule targets and hooks; a loading view; and save units that
 * exchange values by key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    public interface ICoreSaveSystem
    {
        void Save(string profileName);
        void Load(string profileName);
        /// <summary>
        /// The key and IV are passed as raw byte arrays, and the interface sets no length or format
        /// for them.
        /// </summary>
        void SaveEncrypted(string profileName, byte[] key, byte[] iv);
        void LoadEncrypted(string profileName, byte[] key, byte[] iv);
    }

    public interface IKeyProtector
    {
        byte[] Protect(byte[] plaintextKey);
        byte[] Unprotect(byte[] protectedKey);
    }

    public interface IProfileManager
    {
        List<Component> componentList { get; }
        List<ComponentProfile> componentProfiles { get; }
        bool GetFieldSaved(Component comp, string name);
        void SetFieldSaved(Component comp, string name, bool saved);
        bool GetPropertySaved(Component comp, string name);
        void SetPropertySaved(Component comp, string name, bool saved);
        void RemoveComponent(Component comp);
        void Save();
        void Load();
    }

    public interface IRuleTargetAdapter
    {
        void RegisterComponent(Component component);
        void SetFieldSaved(Component component, string fieldPath, bool saved);
        void SetPropertySaved(Component component, string propertyPath, bool saved);
        void AddHook(Component component, System.Type hookType);
    }

    public interface ISMLoadingView
    {
        void Show();
        void SetProgress(float value01);
        void Hide();
    }

    public interface ISaveUnit
    {
        string Key { get; }
        /// <summary>
        /// Values are keyed by string and boxed as object, so ApplyValues receives the same
        /// dictionary shape that GetValues returns.
        /// </summary>
        Dictionary<string, object> GetValues();
        void ApplyValues(Dictionary<string, object> data);
    }
}
