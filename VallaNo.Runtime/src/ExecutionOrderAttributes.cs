/*
 * Attributes that let a class declare, possibly several times, which types it must run before or
 * after; subclasses do not inherit them.
 */
using System;

namespace VallaNo.Runtime
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ExecuteBeforeAttribute : Attribute
    {
        public readonly Type Type;
        public ExecuteBeforeAttribute(Type type) { Type = type; }
    }
    
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ExecuteAfterAttribute : Attribute
    {
        public readonly Type Type;
        public ExecuteAfterAttribute(Type type) { Type = type; }
    }
}
