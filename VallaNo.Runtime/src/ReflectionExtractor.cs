/*
 * Extract reads the value at each member path of target into a dictionary keyed by path, and Apply
 * writes each entry back through the same path utility, so one's output suits the other.
 */
using System.Collections.Generic;

namespace VallaNo.Runtime
{    public static class ReflectionExtractor
    {
        public static Dictionary<string, object> Extract(object target, List<string> paths)
        {
            var dict = new Dictionary<string, object>();

            foreach (var path in paths)
            {
                var value = ReflectionPathUtility.GetValueByPath(target, path);
                // Indexer assignment means a repeated path leaves one entry holding the last read.
                dict[path] = value;
            }

            return dict;
        }

        public static void Apply(object target, Dictionary<string, object> data)
        {
            foreach (var kv in data)
            {
                ReflectionPathUtility.SetValueByPath(target, kv.Key, kv.Value);
            }
        }       
    }
}
