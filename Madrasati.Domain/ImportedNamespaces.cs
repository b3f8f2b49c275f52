// Services files import these namespaces without using a type from them; a namespace exists only
// while it holds a type, so each keeps one empty marker.

namespace Madrasati.Domain.Constants
{
    internal static class NamespaceMarker;
}

namespace Madrasati.Domain.Localization
{
    internal static class NamespaceMarker;
}

namespace Madrasati.Domain.Roles
{
    internal static class NamespaceMarker;
}

namespace Madrasati.Domain.Licensing.Entities
{
    internal static class NamespaceMarker;
}

namespace Madrasati.Domain.Models
{
    internal static class NamespaceMarker;
}
