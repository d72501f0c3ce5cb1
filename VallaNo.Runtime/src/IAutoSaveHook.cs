using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>A component that saves and restores its own state as a JSON payload.</summary>
    public interface IAutoSaveHook
    {
        string OnSave(Component ctx);
        void OnLoad(Component ctx, string json);
    }
}
