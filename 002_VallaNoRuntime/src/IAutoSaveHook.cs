using UnityEngine;

namespace VallaNo.Runtime
{
    // A component that saves and restores its own state as a JSON payload.
    public interface IAutoSaveHook
    {
        string OnSave(Component ctx);
        void OnLoad(Component ctx, string json);
    }
}
