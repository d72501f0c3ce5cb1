using System;

namespace VallaNo.Runtime
{
    /// <summary>Serializes values of the types it handles in place of the reflection serializer.</summary>
    public interface IAutoSaveTypeHook
    {
        bool CanHandle(Type type);
        string Serialize(object value);
        object Deserialize(string json, Type type);
    }
}
