namespace VallaNo.Runtime
{
    /// <summary>Kind of work an apply job performs.</summary>
    internal enum JobKind : byte
    {
        /// <summary>
        /// Kind values are byte-sized and fixed numerically.
        /// </summary>
        PreSize = 0,
        Write = 1,
    }

    /// <summary>A single pending apply operation for a saved value.</summary>
    internal struct ApplyJob
    {
        public JobKind kind;
        /// <summary>
        /// Target identity, member name and payload; maxIndex is set for sizing work.
        /// </summary>
        public string guid;
        public string member;
        public int maxIndex;
        public string path;
        public string type;
        public string valueJson;
    }
}
