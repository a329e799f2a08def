// Stand-in for the IDE's utility manager assembly (UtilityMng). The wizard plug-in imports its
// namespace and uses none of its types, so the stand-in only declares the namespace.
namespace UtilityMng
{
    internal static class NamespaceMarker
    {
    }
}
