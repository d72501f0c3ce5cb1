/*
 * Wraps a saved count in a class, so all reference holders share its updates.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using VallaNo.Runtime;

namespace VallaNo.Runtime
{
    internal sealed class SaveProgress { public int saved; }
}
