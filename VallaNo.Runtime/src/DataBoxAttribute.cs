using System;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Place this on any nested class you want treated as a data box (GUID + label + data).
    /// This marker only relates to serialisation and deserialisation, or classes added to UI interface overriding the Defaults
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DataBoxAttribute : Attribute
    {
        public DataBoxAttribute() { }
    }
}
