/*
 * A serializable snapshot of one manager's counts that computes nothing itself, so whoever fills
 * it must keep savedPathsTotal equal to savedFields plus savedProperties.
 */
using UnityEngine;

namespace VallaNo.Runtime
{
    [System.Serializable]
    public struct ManagerStats
    {
        [Tooltip("Number of components currently tracked by this manager.")]
        public int components;
        [Tooltip("Fields marked as Saved across all component profiles.")]
        public int savedFields;
        [Tooltip("Properties marked as Saved across all component profiles.")]
        public int savedProperties;
        [Tooltip("Total Saved paths = savedFields + savedProperties.")]
        public int savedPathsTotal;
    }
}
