using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>Loads a JSON payload into a component.</summary>
    public delegate void AutoLoadDelegate(Component ctx, string js);

    /// <summary>Produces a JSON payload from a component.</summary>
    public delegate string AutoSaveDelegate(Component ctx);

    /// <summary>
    /// Phase in which a save unit runs, ordinal values fixed.
    /// </summary>
    public enum AutoSaveUnitPhase
    {
        Normal = 0,
        Finalize = 1,
    }

    /// <summary>
    /// Which kind of object a save unit covers.
    /// </summary>
    public enum AutoSaveUnitType
    {
        Manager = 0,
        ScriptableObjectManager = 1,
        RuntimeScriptableHandle = 2,
    }
}
