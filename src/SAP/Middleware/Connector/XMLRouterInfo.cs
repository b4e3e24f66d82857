/*
 * Holds one router, which other entries select by its UUID through their routerid.
 */
namespace SAP.Middleware.Connector
{
    internal class XMLRouterInfo
    {
        internal string Name;
        internal string Router;
        internal string UUID;
    }
}
