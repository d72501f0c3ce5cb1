// Stand-in for the Unity engine (not Unity): the project's files name this namespace but use none
// of its members; the one internal type only makes the namespace exist.
namespace UnityEngine.Rendering
{
    internal static class RenderingNamespace
    {
    }
}
