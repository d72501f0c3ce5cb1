/*
 * Forwards rule calls to an auto-save manager. Any call whose manager, component, path or hook
 * type is missing returns silently instead of reaching the manager.
 */
using UnityEngine;

namespace VallaNo.Runtime
{
    public sealed class AutoSaveRuleAdapter : IRuleTargetAdapter
    {
        private readonly AutoSaveComponents _manager;

        public AutoSaveRuleAdapter(AutoSaveComponents manager)
        {
            _manager = manager;
        }

        public void RegisterComponent(Component component)
        {
            // Unity's bool check on a Component treats a destroyed component as missing, not only
            // a null reference.
            if (!_manager || !component)
            {
                return;
            }

            _manager.RegisterComponent(component, null);
        }

        public void SetFieldSaved(Component component, string fieldPath, bool saved)
        {
            // A field path that is empty or only whitespace is ignored and never passed on.
            if (!_manager || !component || string.IsNullOrWhiteSpace(fieldPath))
            {
                return;
            }

            _manager.SetFieldSaved(component, fieldPath, saved);
        }

        public void SetPropertySaved(Component component, string propertyPath, bool saved)
        {
            if (!_manager || !component || string.IsNullOrWhiteSpace(propertyPath))
            {
                return;
            }

            _manager.SetPropertySaved(component, propertyPath, saved);
        }

        public void AddHook(Component component, System.Type hookType)
        {
            // Apart from null, the hook type is not checked here. Whether it suits the component
            // is left to the manager.
            if (!_manager || !component || hookType == null)
            {
                return;
            }

            _manager.AddHookToComponent(component, hookType);
        }
    }
}
