/*
 * Holds one message server, which services reference by its UUID through their msid attribute.
 */
namespace SAP.Middleware.Connector
{
    internal class XMLServerInfo
    {
        internal string Name;
        internal string Host;
        internal string Port;
        internal string RouterId;
        internal string UUID;
    }
}
