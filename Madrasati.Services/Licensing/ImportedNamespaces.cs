// AppAdminRecoveryService.cs imports this namespace without using a type from it; a namespace
// exists only while it holds a type, so it keeps one empty marker.

namespace Madrasati.Services.Platform
{
    internal static class NamespaceMarker;
}
