// Stand-in for Silverlight namespaces the phone code imports without using a type from them.
namespace System.Windows.Ink
{
    internal static class NamespaceMarker { }
}

namespace System.Windows.Automation.Peers
{
    internal static class NamespaceMarker { }
}
