/*
 * Serializable record holding a save unit's type and phase, plus the component manager,
 * scriptable-object manager and runtime handle it refers to.
 */
using System;
using UnityEngine;

namespace VallaNo.Runtime
{
    [Serializable]
    public sealed class AutoSaveQueueItem
    {
        public AutoSaveUnitType type;
        public AutoSaveUnitPhase phase;
        public AutoSaveComponents manager;
        public ScriptableObjectManager soManager;
        public RuntimeScriptableHandle runtimeHandle;
    }
}
