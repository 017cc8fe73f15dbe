// Namespaces that some files import without using a type from them.
namespace Elvelix.Model
{
    internal static class NamespaceMarker { }
}

namespace Elvelix.Interfaces
{
    internal static class NamespaceMarker { }
}

namespace Elvelix.ColorSchemes
{
    internal static class NamespaceMarker { }
}
