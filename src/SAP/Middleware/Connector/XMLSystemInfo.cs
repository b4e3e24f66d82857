/*
 * Holds one service's attributes as strings; without Mode "1", Server names a logon group, and
 * MSId and RouterId refer to other entries by UUID.
 */
namespace SAP.Middleware.Connector
{
    internal class XMLSystemInfo
    {
        internal string Name;
        internal string Mode;
        internal string Server;
        internal string MSId;
        internal string RouterId;
        internal string Codepage;
        internal string SncName;
        internal string SncChoice;
        internal string SncNoSSO;
        internal string UUID;
    }
}
