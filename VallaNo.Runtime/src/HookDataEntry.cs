/*
 * A serializable pair linking a hook's GUID to its JSON payload, with inspector tooltips.
 */
using UnityEngine;

namespace VallaNo.Runtime
{
    [System.Serializable]
    public struct HookDataEntry
    {
        [Tooltip("The stable GUID of the hook (InstanceID or stable hash)")]
        public string hookGuid;
        [Tooltip("The JSON payload for the hook")]
        public string jsonPayload;
    }
}
