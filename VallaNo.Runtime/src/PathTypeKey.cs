/*
 * Pairs a path string with a type string as an immutable key whose equality and hash both depend
 * on the two values, so it can index hashed collections.
 */
using System;

namespace VallaNo.Runtime
{
    internal readonly struct PathTypeKey : IEquatable<PathTypeKey>
    {
        public readonly string path;

        public readonly string type;

        public PathTypeKey(string path, string type)
        {
            this.path = path;
            this.type = type;
        }

        public bool Equals(PathTypeKey other)
        {
            // Comparison is ordinal and case-sensitive, and two null fields count as equal.
            return string.Equals(this.path, other.path, StringComparison.Ordinal) && string.Equals(this.type, other.type, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is PathTypeKey other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            // Null fields hash as zero; scaling the path hash by 397 before XOR makes swapped path
            // and type values generally hash differently.
            return ((((this.path != null) ? this.path.GetHashCode() : 0) * 397) ^ ((this.type != null) ? this.type.GetHashCode() : 0));
        }
    }
}
