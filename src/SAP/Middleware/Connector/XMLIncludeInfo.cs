/*
 * Holds one include's url and index; loading reads includes in index order, not document order.
 */
namespace SAP.Middleware.Connector
{
    internal class XMLIncludeInfo
    {
        internal string url;
        internal int index;
    }
}
