// Stand-in for the SIPSorcery library, which no registry serves: see README.md.
// The client's files import these namespaces but use nothing from them. A namespace only
// exists in an assembly through a type, so each holds one empty internal class.
namespace SIPSorcery.Media
{
    internal static class NamespaceAnchor
    {
    }
}

namespace SIPSorcery.SIP
{
    internal static class NamespaceAnchor
    {
    }
}

namespace SIPSorcery.SIP.App
{
    internal static class NamespaceAnchor
    {
    }
}
