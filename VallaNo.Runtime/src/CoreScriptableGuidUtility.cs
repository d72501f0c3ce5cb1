/*
 * Derives a GUID for a ScriptableObject from its type's full name joined by ':' to either its
 * ensured Id, for ScriptableWithId instances, or its object name; a null or destroyed object gives
 * null.
 */
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class CoreScriptableGuidUtility
    {
        public static string BuildRuntimeSoGuid(ScriptableObject so)
        {
            if (!so) return null;
            
            // For ScriptableWithId, include the ID to distinguish instances of the same type
            if (so is ScriptableWithId scriptableWithId)
            {
                scriptableWithId.EnsureId();
                return CoreSaveSystem.FieldGuidUtility.StableGuidFromString(
                    so.GetType().FullName + ":" + scriptableWithId.Id);
            }
            
            return CoreSaveSystem.FieldGuidUtility.StableGuidFromString(
                so.GetType().FullName + ":" + so.name);
        }
    }
}
